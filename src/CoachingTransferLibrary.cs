/*
 * Loads packs of precomputed transfer cues from an indexed, gzip-compressed binary catalog, taken
 * from an embedded resource or a caller's stream. It then picks the best cue in a time window and
 * writes the explanation and practice text for a cross-chart suggestion. Read locates an entry by
 * key and parses its JSON, and ReadOptional adds a CatalogHash comparison and turns read failures
 * into null. Find scans the pack's Points for one profile and window through
 * CoachingTransferCue.Unpack and Within, and Explain compares source and target cues to fill
 * Reason, Shared and Practice.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InFalsusPractice
{
    public static class CoachingTransferLibrary
    {
        /// <summary>
        /// Manifest resource that Read opens when no stream is supplied.
        /// </summary>
        public const string Resource = "InFalsusPractice.TransferCues.v1";

        /// <summary>
        /// SHA-256 of the whole stream from offset 0 as uppercase hex, restoring the caller's
        /// position afterwards, so the stream must be seekable.
        /// </summary>
        public static string Hash(Stream stream)
        {
            long p = stream.Position; stream.Position = 0;
            using var sha = SHA256.Create();
            var hash = Convert.ToHexString(sha.ComputeHash(stream));
            stream.Position = p;
            return hash;
        }

        // Missing or stale packs, and unreadable ones, yield null.
        public static JsonDocument ReadOptional(string key, string catalogHash, Stream supplied = null)
        {
            JsonDocument doc = null;
            try
            {
                doc = Read(key, supplied);
                if (doc == null) return null;
                // A missing CatalogHash throws KeyNotFoundException, caught below, and a different
                // hash marks the pack as stale.
                if (doc.RootElement.GetProperty("CatalogHash").GetString() != catalogHash)
                { doc.Dispose(); return null; }
                return doc;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                or InvalidOperationException or ArgumentException or FormatException or OverflowException
                or System.Collections.Generic.KeyNotFoundException)
            { doc?.Dispose(); return null; }
        }

        /// <summary>
        /// Layout: 8-byte ASCII magic, Int32 entry count 1 to 2000, then per entry an Int32 key
        /// length 1 to 256, the UTF-8 key, and the Int64 offset and Int32 length of a gzip blob.
        /// Entries are checked in order until the key matches, and later ones are not read.
        /// </summary>
        public static JsonDocument Read(string key, Stream supplied = null)
        {
            using Stream disposable = supplied == null ? typeof(CoachingTransferLibrary).Assembly.GetManifestResourceStream(Resource) : null;
            // Only the embedded resource is disposed here. A supplied stream stays open, since
            // disposable is null and the BinaryReader is built with leaveOpen.
            var stream = supplied ?? disposable;
            if (stream == null) return null;
            stream.Position = 0;
            using var r = new BinaryReader(stream, Encoding.UTF8, true);
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "IFPCUE01") throw new InvalidDataException("Transfer catalog");
            int count = r.ReadInt32(); if (count is < 1 or > 2000) throw new InvalidDataException("Transfer entries");
            for (int i = 0; i < count; i++)
            {
                int keyLength = r.ReadInt32(); if (keyLength is < 1 or > 256) throw new InvalidDataException("Transfer key");
                string name = Encoding.UTF8.GetString(r.ReadBytes(keyLength));
                long pos = r.ReadInt64(); int length = r.ReadInt32();
                // The blob must start at or after the header bytes read so far and fit inside the
                // stream, so length 100 in a 1000-byte stream needs pos at most 900.
                if (length is < 1 or > 1000000 || pos < stream.Position || pos > stream.Length - length)
                    throw new InvalidDataException("Transfer range");
                if (name != key) continue;
                stream.Position = pos;
                using var raw = new MemoryStream(r.ReadBytes(length), false);
                using var gzip = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress);
                using var reader = new StreamReader(gzip);
                // The buffer is one char past the 65536-char limit, so filling it completely means
                // the text is too long.
                var chars = new char[65537]; int at = 0, read;
                while (at < chars.Length && (read = reader.Read(chars, at, chars.Length - at)) > 0) at += read;
                if (at == chars.Length) throw new InvalidDataException("Transfer size");
                // Only the first entry whose key matches is parsed.
                return JsonDocument.Parse(new string(chars, 0, at));
            }
            // A missing key gives null, the same as a missing resource.
            return null;
        }

        public static CoachingTransferCue Find(JsonElement data, double start, double end, string profile, int sourceRelation)
        {
            if (profile == null || !data.TryGetProperty("Points", out var points)) return null;
            CoachingTransferCue found = null;
            // Window in milliseconds, inclusive at both ends.
            int lo = (int)Math.Round(start * 1000), hi = (int)Math.Round(end * 1000);
            var profiles = data.GetProperty("Profiles");
            foreach (var point in points.EnumerateArray())
            {
                // point[0] is an index into Profiles, and point[1] is the cue Time.
                int profileIndex = point[0].GetInt32();
                if (profileIndex < 0 || profileIndex >= profiles.GetArrayLength()) throw new InvalidDataException("Transfer profile");
                if (profiles[profileIndex].GetString() != profile) continue;
                int time = point[1].GetInt32(); if (time < lo || time > hi) continue;
                // Within drops neighbours outside the window. With lo 1000 and hi 3000 the middle
                // is 2000, so among cues of equal match status one at 1900 beats one at 2300, and
                // ties keep the earlier point.
                var cue = CoachingTransferCue.Unpack(point, 1).Within(lo, hi);
                // Prefer the source's relation, then the cue nearest the middle.
                if (found == null || (cue.Relation == sourceRelation && found.Relation != sourceRelation) ||
                    (cue.Relation == sourceRelation) == (found.Relation == sourceRelation)
                    && Math.Abs(cue.Time - (lo + hi) * .5) < Math.Abs(found.Time - (lo + hi) * .5))
                    found = cue;
            }
            return found;
        }
        /// <summary>
        /// Malformed pack data yields null instead of an exception.
        /// </summary>
        public static CoachingTransferCue FindOptional(JsonElement data, double start, double end, string profile, int sourceRelation)
        { try { return Find(data, start, end, profile, sourceRelation); } catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or ArgumentException or FormatException or OverflowException or System.Collections.Generic.KeyNotFoundException) { return null; } }

        public static void Explain(CoachingCrossChart target, CoachingPatternDetail source, CoachingTransferCue sourceCue, CoachingTransferCue targetCue, bool mirrored, bool orientationKnown)
        {
            // Only mistakes within 0.5 ms of the focus time, each labelled with grade and early or
            // late.
            var nearby = source.Mistakes.Where(m => Math.Abs(m.Start - source.FocusTime) < .0005)
                .Select(m => m.Position + " " + (m.Grade == CoachingGrade.SmallExact ? "小E" :
                m.Grade == CoachingGrade.Near ? "Near" : "Break") + (m.TimingDirection < 0 ? "偏早" : m.TimingDirection > 0 ? "偏晚" : ""));
            // Times print as mm:ss.ff with the start clamped to 0. The range is added only when
            // the focus end is more than 40 ms after the start.
            target.Reason = $"对应本局：{TimeSpan.FromSeconds(Math.Max(0, source.FocusTime)):mm\\:ss\\.ff}" +
                (source.FocusEnd > source.FocusTime + .04 ? $"–{TimeSpan.FromSeconds(source.FocusEnd):mm\\:ss\\.ff}（整条判定）" : "") +
                $" {string.Join("、", nearby)}；{source.Issue}。";
            // The source transition is always shown unmirrored.
            if (sourceCue != null) target.Reason += $"失误衔接：{sourceCue.Transition(false)}。";

            if (targetCue == null)
            {
                target.Shared = "共同条件：输入类型、落点可选范围与持续保持对象匹配。目标细节暂缺，不将本局整段解法搬过去。";
                target.Practice = "按标注区间核对目标配置后练习；没有目标衔接证据时不指定具体分组。";
                return;
            }
            // The exact transition is shared only when both relations are equal, within 1 to 5,
            // and the field state matches.
            bool local = sourceCue != null && sourceCue.Relation is >= 1 and <= 5
                && sourceCue.Relation == targetCue.Relation && sourceCue.Field == targetCue.Field;
            // Fallback chooses by target kind, then side lanes L or R (mask 1 or 32), then a
            // multi-lane wide key, and otherwise a single ground lane.
            string step = targetCue.Kind == 3 ? "Flick 前后的鼠标接回" : targetCue.Kind == 2 ? "空域维持与出口" :
                targetCue.Kind == 1 ? "长条进入与持续保持" : targetCue.Mask is 1 or 32 ? "侧轨重新落键" :
                (targetCue.Mask & (targetCue.Mask - 1)) != 0 ? "宽键择轨落点" : "地键进入与接回";
            target.Shared = local ? "共同衔接：" + targetCue.Transition(mirrored) + "。" :
                            "共同部分：" + step + "；只拆练这一部分，不是整段同配置。";
            // Only a keyboard source whose field state differs from the target gets this note.
            if (sourceCue != null && sourceCue.Kind <= 1 && sourceCue.Field != targetCue.Field)
                target.Shared += "目标落点的空域阶段与本局不同，只拆练键盘部分。";
            if (!orientationKnown) target.Shared += "目标轨序按原谱方向显示。";
            if (target.Advanced) target.Shared += "此项鼠标任务更重，作为进阶项，先练基础项。";
            target.Practice = targetCue.Practice(mirrored);
        }
    }
}
