/*
 * Links coaching recommendations to practice material from a chart catalog embedded as a resource.
 * The catalog is an index of song keys with offsets to gzip-compressed JSON charts. Attach finds
 * the entry for the run's song and checks that its identity matches the run's notes. It then lets
 * ApplyTasks set task hints and fills each recommendation's related charts from the chart's
 * windows and choices, with ReadScope deciding practice scope. Recommendations are reset before
 * reading, and the library status text records how far the lookup got.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace InFalsusPractice;

// An unknown, missing, corrupt, stale, or ambiguous library is an ordinary state.
public static class CoachingLibrary
{
    public static void Attach(CoachingRun run, CoachingReport report)
    {
        if (run is null || report is null || report.Recommendations.Count == 0) return;
        // Only the listed exception types are caught; they set the same status as a missing
        // resource and clear every related chart, while other exceptions reach the caller.
        try
        {
            using Stream stream = typeof(CoachingLibrary).Assembly.GetManifestResourceStream("InFalsusPractice.ChartCatalog.v1");
            if (stream is null) { report.LibraryStatus = "配置库不可用"; return; }
            Attach(run, report, stream);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or InvalidOperationException or FormatException or OverflowException or ArgumentException or KeyNotFoundException)
        {
            report.LibraryStatus = "配置库不可用";
            foreach (CoachingRecommendation recommendation in report.Recommendations)
                recommendation.RelatedCharts.Clear();
        }
    }

    public static void Attach(CoachingRun run, CoachingReport report, Stream compressed, Stream? transferCues = null)
    {
        // Every recommendation is reset to its plain text first, so whichever return is taken, no
        // catalog material from an earlier call survives.
        foreach (CoachingRecommendation recommendation in report.Recommendations)
        {
            recommendation.RelatedCharts.Clear();
            recommendation.TaskHint = "";
            recommendation.ViewCompact = null;
            recommendation.Evidence = CoachingAnalysis.RecommendationText(recommendation, false);
        }
        using BinaryReader reader = new(compressed, Encoding.UTF8, leaveOpen: true);
        // The stream must start with an 8-byte ASCII tag, followed by an entry count of 1 to 2000.
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "IFPCAT01")
            throw new InvalidDataException("Catalog version");
        int entries = reader.ReadInt32();
        if (entries is < 1 or > 2000) throw new InvalidDataException("Catalog entries");
        // This status stands if the scan ends without an entry whose index key and embedded Key
        // both match the run.
        report.LibraryStatus = "此谱面尚未收录";
        string? identity = null;
        for (int i = 0; i < entries; i++)
        {
            // Each index entry is a key length, the UTF-8 key, an 8-byte offset and a 4-byte
            // length.
            int nameLength = reader.ReadInt32();
            if (nameLength is < 1 or > 256) throw new InvalidDataException("Catalog key");
            string key = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            long offset = reader.ReadInt64();
            int length = reader.ReadInt32();
            // A member must begin at or after the current read position and end inside the stream;
            // every entry up to the match is checked, so a bad range in an unwanted entry still
            // throws.
            if (length is < 1 or > 1000000 || offset < compressed.Position || offset > compressed.Length - length)
                throw new InvalidDataException("Catalog range");
            if (key != run.SongKey) continue;
            // The index position is kept, so the scan can go on with the next entry.
            long next = compressed.Position;
            compressed.Position = offset;
            byte[] buffer = reader.ReadBytes(length);
            if (buffer.Length != length) throw new EndOfStreamException();
            using MemoryStream member = new(buffer, false);
            using GZipStream chart = new(member, CompressionMode.Decompress);
            using var textReader = new StreamReader(chart);
            // The buffer is one char over the 262144-character limit, so a read that fills it
            // marks the chart as too large, and the chart is rejected rather than cut short.
            char[] text = new char[262145];
            int total = 0, count;
            while (total < text.Length && (count = textReader.Read(text, total, text.Length - total)) > 0) total += count;
            if (total == text.Length) throw new InvalidDataException("Catalog chart size limit");
            using JsonDocument document = JsonDocument.Parse(new string(text, 0, total));
            JsonElement root = document.RootElement;
            // An index key whose chart carries a different Key is passed over, and the index scan
            // resumes at the saved position.
            if (root.GetProperty("Key").GetString() != run.SongKey) { compressed.Position = next; continue; }
            foreach (CoachingRecommendation recommendation in report.Recommendations)
                recommendation.RelatedCharts.Clear();
            // Evidence has an authenticity boundary, not an advisory one. Neither a
            // missing fingerprint nor a fingerprint from another mapping may be used.
            identity = CatalogIdentity.Of(run.Notes);
            // On a mismatch the recommendations keep their reset state, with no task hints or
            // related charts.
            if (root.GetProperty("Identity").GetString() != identity)
            {
                report.LibraryStatus = "谱面已变化，等待配置库更新";
                return;
            }
            // Task hints are applied before the difficulty check, so a chart without a usable
            // Constant still provides them.
            ApplyTasks(root, report, run);
            double constant = root.GetProperty("Constant").GetDouble();
            if (!double.IsFinite(constant) || constant <= 0) { report.LibraryStatus = "缺少这张谱面的难度资料"; return; }
            report.LibraryStatus = "暂无符合条件的同配置谱面";
            JsonElement choices = root.GetProperty("Choices");
            // The transfer-cue hash is computed only when the chart has choices that could need
            // it.
            string expectedCueHash = choices.GetArrayLength() > 0 ? CoachingTransferLibrary.Hash(compressed) : null;
            bool orientationKnown = TryTaskOrientation(root, run, out bool mirroredTaskAxis);
            foreach (CoachingRecommendation recommendation in report.Recommendations)
            {
                recommendation.RelatedCharts.Clear();
                if (recommendation.Configuration is null) continue;
                // A ScenarioVersion other than 1 throws; the one-stream overload catches this and
                // clears every related chart.
                bool scenarioCatalog = root.TryGetProperty("ScenarioVersion", out JsonElement scenarioVersion);
                if (scenarioCatalog && scenarioVersion.GetInt32() != 1)
                    throw new InvalidDataException("Scenario version");
                string? sourcePath = null;
                int evidenceNote = -1;
                CoachingTransferCue? evidenceCue = null;
                // The evidence note is the first listed mistake starting within 0.5 ms of the
                // focus time that has an index into the run's notes, or -1 if there is none.
                foreach (CoachingMistake mistake in recommendation.Configuration.Mistakes)
                    if (Math.Abs(mistake.Start - recommendation.Configuration.FocusTime) < 5e-4 && mistake.NoteIndex >= 0 && mistake.NoteIndex < run.Notes.Count)
                    { evidenceNote = mistake.NoteIndex; break; }
                evidenceCue = evidenceNote >= 0 ? CoachingTransferCue.Create(run.Notes, evidenceNote) : null;
                if (scenarioCatalog)
                {
                    // When CoachingScenario.At gives no path for the evidence note, this
                    // recommendation gets no related charts.
                    sourcePath = CoachingScenario.At(run.Notes, evidenceNote);
                    if (sourcePath is null) continue;
                }
                double target = recommendation.Configuration.FocusTime;
                double bestDistance = double.MaxValue;
                JsonElement bestWindow = default;
                foreach (JsonElement window in root.GetProperty("Windows").EnumerateArray())
                {
                    // A window matches on the configuration's MatchKey, or on its Name when
                    // MatchKey is empty, and must contain the focus time, ends included.
                    if (PatternName(root, window) != (string.IsNullOrEmpty(recommendation.Configuration.MatchKey) ? recommendation.Configuration.Name : recommendation.Configuration.MatchKey)) continue;
                    double start = window.GetProperty("Start").GetDouble(), end = window.GetProperty("End").GetDouble();
                    if (target < start || target > end) continue;
                    // The matching window whose midpoint is nearest the focus wins. With focus 30,
                    // [20, 36] is 2 away and [28, 34] is 1 away, so [28, 34] is used; on a tie the
                    // earlier window stays.
                    double distance = Math.Abs((start + end) * .5 - target);
                    if (distance < bestDistance) { bestDistance = distance; bestWindow = window; }
                }
                if (bestWindow.ValueKind == JsonValueKind.Undefined) continue;
                var selectedChoices = new List<int>();
                foreach (JsonElement value in bestWindow.GetProperty("Choices").EnumerateArray()) selectedChoices.Add(value.GetInt32());
                // OrderBy is stable, so scenario catalogs put all non-advanced choices first, each
                // group in catalog order.
                if (scenarioCatalog)
                    selectedChoices = selectedChoices
                        .OrderBy(index =>
                        {
                            // The index is checked here because the key selector reads the choice
                            // before the loop below does.
                            if (index < 0 || index >= choices.GetArrayLength()) throw new InvalidDataException("Catalog choice index");
                            return choices[index].TryGetProperty("Advanced", out JsonElement advanced) && advanced.ValueKind == JsonValueKind.True ? 1 : 0;
                        }).ToList();
                HashSet<string> songs = new(StringComparer.Ordinal);
                foreach (int choiceIndex in selectedChoices)
                {
                    if (choiceIndex < 0 || choiceIndex >= choices.GetArrayLength()) throw new InvalidDataException("Catalog choice index");
                    JsonElement choice = choices[choiceIndex];
                    JsonElement song = choice;
                    // Scenario catalogs only offer choices whose Scenarios list names a profile
                    // equal to the evidence's source path.
                    int scenarioProfile = scenarioCatalog ? ScenarioProfile(root, choice, sourcePath) : -1;
                    if (scenarioCatalog && scenarioProfile < 0) continue;
                    // A choice can take its song data from the chart's Songs table by index;
                    // otherwise the choice carries the song fields itself.
                    if (choice.TryGetProperty("Song", out JsonElement songIndex))
                    {
                        if (!songIndex.TryGetInt32(out int referenced) || !root.TryGetProperty("Songs", out JsonElement songTable) || songTable.ValueKind != JsonValueKind.Array || referenced < 0 || referenced >= songTable.GetArrayLength())
                            throw new InvalidDataException("Catalog song reference");
                        song = songTable[referenced];
                    }
                    double otherConstant = song.GetProperty("Constant").GetDouble();
                    // The id is the key text before the first colon, so abc:hard and abc:easy both
                    // give abc and count as one song.
                    string relatedKey = song.GetProperty("Key").GetString(); string id = relatedKey!.Split(':')[0];
                    // A related chart needs a finite positive constant no higher than this
                    // chart's, and must come from a different song.
                    if (!double.IsFinite(otherConstant) || otherConstant <= 0 || otherConstant > constant || id == run.SongKey.Split(':')[0]) continue;
                    double start = choice.GetProperty("Start").GetDouble(), end = choice.GetProperty("End").GetDouble();
                    // The song id is recorded only after the earlier checks pass, so each song
                    // appears at most once per recommendation, through the first choice that
                    // qualifies.
                    if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || !songs.Add(id)) continue;
                    CoachingPracticeScope scope = ReadScope(choice);
                    // In scenario catalogs a whole-chart scope stands only when the source path
                    // passes WholeScenarioEligible.
                    if (scenarioCatalog && !WholeScenarioEligible(sourcePath!)) scope = CoachingPracticeScope.Segment;
                    var related = new CoachingCrossChart { Key = relatedKey, Title = song.GetProperty("Title").GetString()!, Difficulty = song.GetProperty("Difficulty").GetString()!, Constant = otherConstant, Start = start, End = end, Advanced = choice.TryGetProperty("Advanced", out JsonElement adv) && adv.ValueKind == JsonValueKind.True, Scope = scope, Share = choice.GetProperty("Share").GetDouble(), Pack = song.GetProperty("Pack").GetString()!,
                        UsesGameLevel = song.TryGetProperty("RatingKind", out JsonElement ratingKind) && ratingKind.GetString() == "level" };
                    JsonDocument? transferDocument = CoachingTransferLibrary.ReadOptional(relatedKey, expectedCueHash, transferCues);
                    // The transfer document is disposed in finally, even when finding or
                    // explaining the cue throws.
                    try
                    {
                        CoachingTransferCue? transferCue = transferDocument is null ? null :
                            CoachingTransferLibrary.FindOptional(transferDocument.RootElement, start, end,
                                sourcePath, evidenceCue?.Relation ?? -1);
                        CoachingTransferLibrary.Explain(related, recommendation.Configuration, evidenceCue, transferCue, mirroredTaskAxis, orientationKnown);
                        // At most three related charts are kept per recommendation.
                        recommendation.RelatedCharts.Add(related); if (recommendation.RelatedCharts.Count == 3) break;
                    }
                    finally { transferDocument?.Dispose(); }
                }
            }
            // Only the first entry matching both keys is used; later index entries are not read.
            return;
        }
    }

    /// <summary>
    /// Accepts a four-part colon path that starts with s1 and ends in an empty part, whose third
    /// part is hex with at most one bit set: s1:a:4: passes, but s1:a:6: does not, since 6 &amp; 5
    /// = 4.
    /// </summary>
    internal static bool WholeScenarioEligible(string? key)
    {
        string?[] path = key?.Split(':') ?? [];
        return path.Length == 4 && path[0] == "s1" && path[3]!.Length == 0 &&
            int.TryParse(path[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int held) &&
            (held == 0 || (held & (held - 1)) == 0);
    }

    internal static bool ScenarioMatches(JsonElement chart, JsonElement entry, string? source)
        => ScenarioProfile(chart, entry, source) >= 0;

    /// <summary>
    /// Returns the position in the chart's ScenarioProfiles of the first profile the entry lists
    /// that equals source. It returns -1 when source is null, either list is missing or none
    /// matches; an out-of-range reference throws.
    /// </summary>
    private static int ScenarioProfile(JsonElement chart, JsonElement entry, string? source)
    {
        if (source is null || !chart.TryGetProperty("ScenarioProfiles", out JsonElement profiles) ||
            !entry.TryGetProperty("Scenarios", out JsonElement indexes))
            return -1;
        foreach (JsonElement value in indexes.EnumerateArray())
        {
            int index = value.GetInt32();
            if (index < 0 || index >= profiles.GetArrayLength()) throw new InvalidDataException("Scenario profile reference");
            if (profiles[index].GetString() == source) return index;
        }
        return -1;
    }

    /// <summary>
    /// Pattern is either the name itself or an index into the chart's Patterns array of at most
    /// 4096 names; any other form throws.
    /// </summary>
    internal static string PatternName(JsonElement chart, JsonElement window)
    {
        JsonElement reference = window.GetProperty("Pattern");
        if (reference.ValueKind == JsonValueKind.String) return reference.GetString()!;
        if (reference.ValueKind != JsonValueKind.Number || !reference.TryGetInt32(out int index) ||
            !chart.TryGetProperty("Patterns", out JsonElement dictionary) ||
            dictionary.ValueKind != JsonValueKind.Array || dictionary.GetArrayLength() > 4096 ||
            index < 0 || index >= dictionary.GetArrayLength())
            throw new InvalidDataException("Catalog pattern reference");
        JsonElement value = dictionary[index];
        if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("Catalog pattern name");
        return value.GetString()!;
    }

    // Scope is additive: older or malformed entries remain safely segment-only.
    public static CoachingPracticeScope ReadScope(JsonElement entry)
    {
        if (!entry.TryGetProperty("Scope", out JsonElement scope) || scope.GetString() != "whole")
            return CoachingPracticeScope.Segment;
        if (!entry.TryGetProperty("WholeReview", out JsonElement review) || review.ValueKind != JsonValueKind.Object)
            return CoachingPracticeScope.Segment;
        bool Text(string key) => review.TryGetProperty(key, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString());
        // Missing, non-numeric or infinite values read as 0, which fails every threshold below.
        double Number(string key)
        {
            if (!review.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.Number ||
                !value.TryGetDouble(out double result) || !double.IsFinite(result)) return 0;
            return result;
        }
        if (!Text("EvidenceId") || !Text("ChartIdentity") || !Text("Reason")) return CoachingPracticeScope.Segment;
        // The review must concern the chart the entry targets, so TargetIdentity has to equal
        // ChartIdentity.
        if (!entry.TryGetProperty("TargetIdentity", out JsonElement target) || target.ValueKind != JsonValueKind.String ||
            target.GetString() != review.GetProperty("ChartIdentity").GetString()) return CoachingPracticeScope.Segment;

        // Promotion needs one sufficient basis: typical coverage, long typical
        // coverage, or a reviewed signature.
        bool typical = Number("IndependentEpisodes") >= 3 && Number("QuarterCoverage") >= 3 &&
            Number("CoreSeconds") >= 20 && Number("CoreCoverage") >= .12;
        // Example: 3 episodes, quarter coverage 4, 22 core seconds and core coverage 0.13 meet the
        // typical basis; 18 longest core seconds, 24 core seconds and coverage 0.15 meet the long
        // basis.
        bool longTypical = Number("LongestCoreSeconds") >= 16 && Number("CoreSeconds") >= 24 &&
            Number("CoreCoverage") >= .15;
        bool signature = review.TryGetProperty("SignatureReviewed", out JsonElement reviewed) &&
            reviewed.ValueKind == JsonValueKind.True && Text("SignatureSource") && Text("WholeRunReason");
        if (!(typical || longTypical || signature)) return CoachingPracticeScope.Segment;
        return CoachingPracticeScope.WholeChart;
    }

    /// <summary>
    /// Resets every recommendation's hint and evidence text. Then, when the orientation is known
    /// and the chart has a Tasks array, it gives each eligible recommendation the guidance of its
    /// best-ranked verified task.
    /// </summary>
    internal static void ApplyTasks(JsonElement chart, CoachingReport report, CoachingRun? run = null)
    {
        foreach (CoachingRecommendation recommendation in report.Recommendations)
        {
            recommendation.TaskHint = "";
            recommendation.ViewCompact = null;
            recommendation.Evidence = CoachingAnalysis.RecommendationText(recommendation, false);
        }
        if (run is null || !TryTaskOrientation(chart, run, out bool mirrored) ||
            !chart.TryGetProperty("Tasks", out JsonElement tasks) || tasks.ValueKind != JsonValueKind.Array) return;
        foreach (CoachingRecommendation recommendation in report.Recommendations)
        {
            CoachingPatternDetail? pattern = recommendation.Configuration;
            // Configurations whose MatchKey contains a flick or field segment never get a task
            // hint.
            if (pattern is null || (pattern.MatchKey?.Contains("|flick|") ?? false) ||
                (pattern.MatchKey?.Contains("|field|") ?? false)) continue;

            string? exactGuidance = null;
            double exactRank = double.MaxValue;
            foreach (JsonElement task in tasks.EnumerateArray())
            {
                double start = task.GetProperty("Start").GetDouble(), end = task.GetProperty("End").GetDouble();
                if (!double.IsFinite(start) || !double.IsFinite(end) || end <= start ||
                    pattern.FocusTime < start || pattern.FocusTime > end) continue;
                string kind = task.GetProperty("Kind").GetString()!;
                // interval_change tasks are ignored when the configuration already has a positive
                // rhythm ratio.
                if (kind == "interval_change" && pattern.RhythmRatio > 0) continue;

                // Exact task families diagnosed by the fixed-value detail.
                double kindRank = kind switch
                {
                    "swing_2_1" or "swing_3_1" => -1,
                    "single_split_chord" => 0,
                    "interval_change" => 1,
                    "short_jack" or "bullet" => 2,
                    "jack" => 3,
                    "switch" => 4,
                    _ => 99
                };
                // A lower rank wins, and a task replaces the current one only with a strictly
                // lower rank, so among equal ranks the first verified task stays; unknown kinds
                // are ignored.
                if (kindRank >= 99 || kindRank >= exactRank ||
                    !task.TryGetProperty("FocusPoints", out JsonElement taskPoints) ||
                    taskPoints.ValueKind != JsonValueKind.Array) continue;
                // Do not attach one verified sample to another actual tap at the
                // same coincident timestamp solely because their ordinal columns agree.
                bool verified = false;
                foreach (CoachingMistake mistake in pattern.Mistakes)
                {
                    // Only small exact, Near or Break mistakes within 25 ms of the focus time with a
                    // valid note index can verify a task.
                    if (Math.Abs(mistake.Start - pattern.FocusTime) >= .025 ||
                        mistake.Grade is not (CoachingGrade.SmallExact or CoachingGrade.Near or CoachingGrade.Break) ||
                        mistake.NoteIndex < 0 || mistake.NoteIndex >= run.Notes.Count) continue;
                    PracticeNote note = run.Notes[mistake.NoteIndex];
                    // A note with an empty floor-tap mask cannot verify any task.
                    int noteMask = CoachingPatterns.FloorTapMask(note);
                    if (noteMask == 0) continue;
                    foreach (JsonElement point in taskPoints.EnumerateArray())
                    {
                        int sampleMask = point.GetProperty("Mask").GetInt32();
                        if (sampleMask is < 1 or > 15) continue;
                        // NoteMask defaults to Mask; both are mirrored when the chart's task axis
                        // is mirrored.
                        int sampleNoteMask = point.TryGetProperty("NoteMask", out JsonElement noteMaskValue)
                            ? noteMaskValue.GetInt32() : sampleMask;
                        if (mirrored) { sampleMask = MirrorMask(sampleMask); sampleNoteMask = MirrorMask(sampleNoteMask); }
                        // A sample matches when its time is within 0.5 ms of the note start, its
                        // note mask equals the note's mask exactly, and its Mask shares at least
                        // one lane with it.
                        if (Math.Abs(point.GetProperty("Time").GetDouble() - note.Start) > 5e-4 || sampleNoteMask != noteMask || (sampleMask & noteMask) == 0) continue;
                        verified = true;
                        break;
                    }
                    if (verified) break;
                }
                if (!verified) continue;
                // The focus position within the task picks the text. A task from 10 to 14 with
                // focus at 10.5 gives 0.125, the first-quarter text; above 0.75 gives the end
                // text, and anything else the middle one.
                double fraction = (pattern.FocusTime - start) / (end - start);
                exactGuidance = kind == "interval_change" ? "从间隔变化前两键接入，再接后一组。" :
                    fraction < .25 ? "练入口到失误后的衔接。" :
                    fraction > .75 ? "练末尾到下一组的衔接。" : "从失误前一组接入。";
                exactRank = kindRank;
            }
            // Evidence is rebuilt after TaskHint is set, from the updated recommendation.
            recommendation.TaskHint = exactGuidance ?? "";
            recommendation.Evidence = CoachingAnalysis.RecommendationText(recommendation, false);
        }
    }

    /// <summary>
    /// Reverses the four lane bits, swapping lane 1 with 4 and lane 2 with 3: 0b0011 becomes
    /// 0b1100, and 0b0110 maps to itself.
    /// </summary>
    private static int MirrorMask(int mask)
        => ((mask & 1) << 3) | ((mask & 2) << 1) | ((mask & 4) >> 1) | ((mask & 8) >> 3);

    // Task mask bit i means base lane i + 1. The chart's axis sample decides
    // whether the task masks match the notes directly or mirrored.
    private static bool TryTaskOrientation(JsonElement chart, CoachingRun run, out bool mirrored)
    {
        mirrored = false;
        // Without a TaskAxis object the orientation is unknown, and ApplyTasks gives no hints.
        if (!chart.TryGetProperty("TaskAxis", out JsonElement axis) || axis.ValueKind != JsonValueKind.Object) return false;
        double time = axis.GetProperty("Time").GetDouble();
        int mask = axis.GetProperty("Mask").GetInt32();
        // A mask equal to its own mirror, such as 0b1001, cannot tell direct from mirrored, so it
        // is rejected.
        if (!double.IsFinite(time) || mask is < 1 or > 15 || mask == MirrorMask(mask)) return false;
        // Builds the mask of width-1 floor taps on whole lanes 1 to 4 that start within 0.5 ms of
        // the axis time.
        int floor = 0;
        foreach (PracticeNote note in run.Notes)
            if (note.Kind == PracticeNoteKind.Tap && note.Surface == PracticeNoteSurface.Floor && Math.Abs(note.Width - 1f) <= .001f && Math.Abs(note.Start - time) <= 5e-4)
            {
                int lane = (int)Math.Round(note.Lane);
                if (lane is >= 1 and <= 4 && Math.Abs(note.Lane - lane) <= .001f) floor |= 1 << (lane - 1);
            }
        if (floor == mask) return true;
        // Example: an axis mask of 0b0001 with the only such tap on lane 4 gives floor 0b1000, its
        // mirror, so the masks are read mirrored; any other floor set leaves the orientation
        // unknown.
        if (floor == MirrorMask(mask)) { mirrored = true; return true; }
        return false;
    }
}
