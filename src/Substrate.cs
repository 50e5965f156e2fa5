/*
 * Converts the game's native note and timing data into practice notes and a musical timeline, and
 * adds mirroring, chart identity hashing and small input and offset helpers; the rest of the file
 * holds coaching data records. ChartOverview reads the native player's note list and passes each
 * usable entry to ChartProjection.Map, which puts floor, side and air notes on one 0–5 lane scale.
 * ChartMirror, MirroredNotes and MirrorPresentation reflect those notes with lane → 5 − lane, and
 * MirrorPresentation keeps one lazy view per source list. CatalogIdentity hashes a note list so
 * that a chart and its mirror give the same key. Localized titles are loaded once from a JSON file
 * under the BepInEx config path and cached in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NativeSong = ifapp.Game.Data.SongInfo;
namespace InFalsusPractice;

/// <summary>
/// Tracks which button id holds a press, so a click counts only when press and release both happen
/// on that button; Captured 0 means nothing is held.
/// </summary>
public sealed class ButtonClicks
{
    public int Captured { get; private set; }
    public bool Handle(int id, bool down, bool up, bool enabled, bool inside)
    {
        // A press is captured only while nothing else is held, so a second button pressed during a
        // drag is ignored.
        if (down && enabled && inside && Captured == 0) Captured = id;
        // Frames without a release, and releases while a different id holds the capture, leave the
        // capture untouched.
        if (!up || Captured != id) return false;
        // The capture ends on release even when the pointer has left or the button was disabled,
        // but that case reports no click.
        Captured = 0;
        return enabled && inside;
    }
    public void Cancel() => Captured = 0;
}

/// <summary>
/// Keeps the unscaled baseline next to the last scaled value written, so an outside edit can be
/// told apart from this class's own output.
/// </summary>
public sealed class CalibrationOffset
{
    public int Baseline { get; private set; }
    public int Applied { get; private set; }
    public CalibrationOffset(int milliseconds) => Baseline = Applied = milliseconds;
    public int AtSpeed(int observed, double speed)
    {
        // A value that differs from Applied came from outside and becomes the new baseline;
        // otherwise scaling restarts from the old baseline instead of compounding. Example:
        // baseline 40 at speed 1.5 gives 60; a later call that observes 60 at speed 2 gives 80,
        // not 120.
        if (observed != Applied) Baseline = observed;
        // Rounds halves away from zero (25 × 1.5 = 37.5 → 38, −37.5 → −38), and the clamp keeps
        // the int cast in range.
        Applied = (int)Math.Clamp(Math.Round(Baseline * speed, MidpointRounding.AwayFromZero), int.MinValue, int.MaxValue);
        return Applied;
    }
}

/// <summary>
/// Builds a key that ignores note order and mirroring: each note is hashed twice, plain and
/// mirrored, and the hashes are summed. The smaller of the two sums is kept and the note count is
/// appended. An empty list gives sixteen zeros followed by "-0".
/// </summary>
public static class CatalogIdentity
{
    public static string Of(IReadOnlyList<PracticeNote> notes)
    {
        ulong left = 0, right = 0;
        foreach (var source in notes)
        {
            ulong Hash(bool mirror)
            {
                ulong h = 14695981039346656037UL;
                void Add(long x) { unchecked { h = (ulong)((long)h ^ x) * 1099511628211UL; } }
                Add((byte)source.Kind); Add((byte)source.Surface);
                // Times are quantized to milliseconds and lanes and widths to 1/1024, so tiny
                // float noise does not change the key.
                Add((long)Math.Round(source.Start * 1000)); Add((long)Math.Round(source.End * 1000));
                // The mirrored hash uses 5 − lane, the same reflection that ChartMirror.Reflect
                // applies; widths do not change under mirroring.
                Add((long)Math.Round((mirror ? 5 - source.Lane : source.Lane) * 1024));
                Add((long)Math.Round((mirror ? 5 - source.EndLane : source.EndLane) * 1024));
                Add((long)Math.Round(source.Width * 1024)); Add((long)Math.Round(source.EndWidth * 1024));
                return h;
            }
            // Wrapping addition is commutative, which makes the total independent of the order of
            // the notes.
            unchecked { left += Hash(false); right += Hash(true); }
        }
        return Math.Min(left, right).ToString("X16", System.Globalization.CultureInfo.InvariantCulture) + "-" + notes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

public static class ChartMirror
{
    /// <summary>
    /// Reflects lanes around 2.5 (lane 1.5 → 3.5, side lane 0 ↔ 5) and swaps the left and right sky
    /// edge curves. Flicks flip direction unless Map marked them as mirror-invariant.
    /// </summary>
    public static PracticeNote Reflect(PracticeNote note)
    {
        note.Lane = 5 - note.Lane; note.EndLane = 5 - note.EndLane;
        (note.LeftCurve, note.RightCurve) = (note.RightCurve, note.LeftCurve);
        if (note.Kind == PracticeNoteKind.Flick && !note.FlickMirrorInvariant) note.RightFlick = !note.RightFlick;
        return note;
    }
    public static List<PracticeNote> ForReview(List<PracticeNote> source, bool mirrored)
    {
        // When not mirrored, the caller gets the same list instance back, not a copy.
        if (!mirrored) return source;
        var mirror = new List<PracticeNote>(source.Count);
        for (int i = 0; i < source.Count; i++) mirror.Add(Reflect(source[i]));
        return mirror;
    }
}

/// <summary>
/// A lazy read-only view: every index access reflects the source note again, nothing is cached, and
/// Count follows the source.
/// </summary>
public sealed class MirroredNotes : IReadOnlyList<PracticeNote>
{
    private readonly IReadOnlyList<PracticeNote> _source;
    public MirroredNotes(IReadOnlyList<PracticeNote> source) => _source = source ?? throw new ArgumentNullException(nameof(source));
    public int Count => _source.Count; public PracticeNote this[int index] => ChartMirror.Reflect(_source[index]);
    public IEnumerator<PracticeNote> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// The mirror state is decided once per Reset; after the first Resolve, later calls are ignored
/// until Reset runs.
/// </summary>
public sealed class MirrorPresentation
{
    private IReadOnlyList<PracticeNote>? _source, _view;
    public bool Known { get; private set; }
    public bool Mirrored { get; private set; }
    public void Reset() { Known = Mirrored = false; _source = _view = null; }
    public void Resolve(bool mirrored) { if (Known) return; Known = true; Mirrored = mirrored; }
    public IReadOnlyList<PracticeNote> Preview(IReadOnlyList<PracticeNote>? source)
    {
        // Returns an empty array before the mirror state is known and for null or empty input.
        if (!Known || source == null || source.Count == 0) return Array.Empty<PracticeNote>();
        if (!Mirrored) return source;
        // A new view is built only when a different list instance arrives, compared by reference.
        // Changes made inside the same list show through because the view is lazy.
        if (!ReferenceEquals(_source, source)) { _source = source; _view = new MirroredNotes(source); }
        return _view!;
    }
}

public static class ChartOverview
{
    private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase);
    private static bool _titlesLoaded;
    /// <summary>
    /// Counts the raw native entries, including entries that Read later skips; returns 0 when any
    /// link in the chain is null.
    /// </summary>
    public static int SourceCount(ifapp.Game.LogicalNotePlayer? player) => player?._Gb()?.Item2?.Count ?? 0;
    public static IEnumerable<PracticeNote> Read(ifapp.Game.LogicalNotePlayer? player)
    {
        if (player == null) yield break;
        var data = player._Gb();
        var source = data?.Item2; if (source == null || source.Count == 0) yield break;
        int count = source.Count;
        for (int i = 0; i < count; i++)
        {
            _b._fA note = source[i];
            // Only sides 1–4 with kinds 1, 2, 4 or 5 pass, so Read can yield fewer notes than
            // SourceCount reports.
            int side = (int)note._Ae, kind = (int)note._be; if (side is < 1 or > 4) continue;
            if (kind is not (1 or 2 or 4 or 5)) continue;
            // Side 1 takes the raw field directly, while the other sides go through Rational.
            float x = side == 1 ? note._Ce._KD : Rational(note._Ce), ex = side == 1 ? note._de._KD : Rational(note._de);
            float w = side == 1 ? note._De._KD : Rational(note._De), ew = side == 1 ? note._ee._KD : Rational(note._ee);
            // Native times are milliseconds and are converted to seconds; the end is kept no
            // earlier than the start.
            double start = note._Be * 0.001, end = Math.Max(start, note._ce * 0.001);
            yield return ChartProjection.Map(side, kind, start, end, x, ex, w, ew, (int)note._he);
        }
    }
    public static MusicalTimeline? ReadTimeline(ifapp.Game.LogicalNotePlayer? player, double duration)
    {
        var data = player?._Gb();
        var changes = data?.Item3;
        if (data == null || changes == null) return null;
        // Timelines with more than 100000 change events throw instead of being built.
        if (changes.Count > 100000) throw new InvalidOperationException("时序事件超过显示上限");
        var sources = new List<MusicalChange>();
        for (int i = 0; i < changes.Count; i++)
        {
            var change = changes[i];
            int changeType = (int)change._UD;
            // Only change types 1 and 2 are kept, and the third argument of each change records
            // whether it was type 1.
            if (changeType is not (1 or 2)) continue;
            sources.Add(new MusicalChange(
                change._uD * 0.001, change._wD,
                changeType == 1, change._WD));
        }
        TimingHeader header = NativeTimingHeader.Read(data);
        // A non-finite or non-positive BPM or beats-per-measure throws, so Build never receives
        // such a header.
        if (!float.IsFinite(header.Bpm) || header.Bpm <= 0f || !float.IsFinite(header.BeatsPerMeasure) || header.BeatsPerMeasure <= 0f)
            throw new InvalidOperationException("原生时序头数值无效：BPM=" + header.Bpm.ToString() + "，拍长=" + header.BeatsPerMeasure.ToString());
        MusicalTimeline timing = MusicalTimeline.Build(
            header.Bpm, duration, sources, header.BeatsPerMeasure);
        return timing;
    }
    public static string ChartKey(ifapp.Game.Scenes.GameScene? scene)
    {
        if (scene == null) return "";
        var ctx = ifapp.Game.Scenes.GameScene._dN;
        NativeSong? song = ctx?._LYA;
        // The key is the song's base name, a colon, and the integer value of a context field read
        // from static state. The scene argument is only checked for null.
        return song == null ? "" : song.BaseName + ":" + ((int)ctx!._mYA).ToString();
    }
    public static string Title(ifapp.Game.Scenes.GameScene? scene)
    {
        string baseName = scene == null ? "" : ifapp.Game.Scenes.GameScene._dN?._LYA?.BaseName ?? "";
        LoadTitles();
        // Falls back to the base name when no localized title was loaded, including the empty
        // name.
        return Titles.TryGetValue(baseName, out string? title) ? title : baseName;
    }
    private static float Rational(_b._BA value)
    {
        // Divides the numerator by the denominator when the denominator is nonzero, otherwise uses
        // the fallback field; NaN and infinity become 0.
        float q = value._lD != 0 ? (float)value._KD / value._lD : value._LD;
        return float.IsNaN(q) || float.IsInfinity(q) ? 0 : q;
    }
    private static void LoadTitles()
    {
        // The flag is set before reading, so a missing or unreadable file is never retried and
        // titles loaded up to that point remain.
        if (_titlesLoaded) return; _titlesLoaded = true;
        string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "InFalsusRating", "song-localization.json");
        if (!System.IO.File.Exists(path)) return;
        try { using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path)); if (!doc.RootElement.TryGetProperty("songs", out var songs)) return;
            // Prefers the "ja" title over "en"; entries with no usable key or title are skipped,
            // and later duplicates overwrite earlier ones under case-insensitive keys.
            foreach (var e in songs.EnumerateArray()) if (e.TryGetProperty("base_name", out var key) && e.TryGetProperty("titles", out var tv)
                && (tv.TryGetProperty("ja", out var name) || tv.TryGetProperty("en", out name)))
                { string? n = key.GetString(), t = name.GetString(); if (!string.IsNullOrEmpty(n) && !string.IsNullOrWhiteSpace(t)) Titles[n] = t; }
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
    }
}

public static class ChartProjection
{
    public static PracticeNote Map(int side, int type, double start, double end,
        float x, float endX, float width, float endWidth, int nativeFlags = 0)
    {
        // Type 2 maps to Hold, 4 to Flick and 5 to Sky; any other type falls through to Tap.
        var n = new PracticeNote { Start = start, End = Math.Max(start, end),
            Kind = type switch { 2 => PracticeNoteKind.Hold, 4 => PracticeNoteKind.Flick,
                5 => PracticeNoteKind.Sky, _ => PracticeNoteKind.Tap } };
        n.RightFlick = type == 4 && (nativeFlags & 1024) != 0;
        int direction = nativeFlags & (1024 | 4096);
        // A flick with both direction bits or neither bit set keeps its direction when mirrored.
        n.FlickMirrorInvariant = type == 4 && (direction == 0 || direction == (1024 | 4096));
        if (side == 1)
        {
            n.Surface = PracticeNoteSurface.Floor;
            n.Width = Clamp(width, 1, 4);
            n.EndWidth = n.Width;
            // The floor width is clamped to 1–4, x is clamped so the note fits inside lanes 1–5,
            // and Lane stores the centre. Example: x = 2 and width 2 give lane 2.5.
            n.Lane = Clamp(x, 1, 5 - n.Width) + (n.Width - 1) * 0.5f;
            n.EndLane = n.Lane;
        }
        else if (side is 2 or 3)
        {
            n.Surface = PracticeNoteSurface.Side;
            // Side notes sit outside the floor: side 2 at lane 0 and side 3 at lane 5.
            n.Lane = n.EndLane = side == 2 ? 0 : 5;
            n.Width = n.EndWidth = 1;
        }
        else
        {
            n.Surface = PracticeNoteSurface.Air;
            // Air x in 0–1 is spread over lanes 0.5–4.5 (x = 0.25 → 1.5); widths are scaled by 4
            // and clamped to 0.1–4.
            n.Lane = 0.5f + 4 * Clamp(x, 0, 1);
            n.EndLane = 0.5f + 4 * Clamp(endX, 0, 1);
            n.Width = Clamp(4 * width, 0.1f, 4);
            n.EndWidth = Clamp(4 * endWidth, 0.1f, 4);
        }
        if (n.Surface == PracticeNoteSurface.Air && n.Kind == PracticeNoteKind.Sky)
        {
            // Bits 8 and 16 choose the left edge curve and bits 64 and 128 the right; SineOut wins
            // when both bits of a pair are set.
            n.LeftCurve = (nativeFlags & 8) != 0 ? SkyEdgeCurve.SineOut :
                          (nativeFlags & 16) != 0 ? SkyEdgeCurve.SineIn : SkyEdgeCurve.Linear;
            n.RightCurve = (nativeFlags & 64) != 0 ? SkyEdgeCurve.SineOut :
                           (nativeFlags & 128) != 0 ? SkyEdgeCurve.SineIn : SkyEdgeCurve.Linear;
        }
        // Taps and flicks become instants, so any end position or width read from native data is
        // discarded.
        if (type is 1 or 4) { n.End = n.Start; n.EndLane = n.Lane; n.EndWidth = n.Width; }
        return n;
    }
    /// <summary>
    /// Non-finite input falls back to the minimum instead of passing NaN to Math.Clamp.
    /// </summary>
    private static float Clamp(float value, float min, float max) => float.IsFinite(value) ? Math.Clamp(value, min, max) : min;
}

// ─── Performance coaching ────────────────────────────────────────────────

public sealed class CoachingEvent
{
    public int SegmentId;
    public int TimingDirection;
    public double ChartTime;
    public int NoteIndex = -1;
    public double OffsetMs;
    public double Rate = 1;
    public bool TimingValid;
    public CoachingGrade Grade;
    public CoachingFlags Flags;
}

public sealed class CoachingRun
{
    public List<PracticeNote> Notes = new();
    public List<CoachingEvent> Events = new();
    public double Duration;
    public bool Completed, PracticeUsed, SeekUsed, SignKnown;
    public bool CaptureIncomplete;
    public int ExcludedCaptureNotes;
    public int MissingJudgementRecords;
    public string SongKey = "", SongTitle = "", CaptureNote = "";
}

public struct CoachingGradeCounts
{
    public int SmallExact, Near, Break;
    /// <summary>
    /// Grades other than these three are not counted.
    /// </summary>
    public void Add(CoachingGrade grade)
    {
        if (grade == CoachingGrade.SmallExact) SmallExact++;
        else if (grade == CoachingGrade.Near) Near++;
        else if (grade == CoachingGrade.Break) Break++;
    }
}

public struct CoachingTypeCounts
{
    public CoachingGradeCounts Tap, Hold, Field, Flick;
    /// <summary>
    /// Sky notes are counted under Field, and any other kind is ignored.
    /// </summary>
    public void Add(PracticeNoteKind kind, CoachingGrade grade)
    {
        switch (kind)
        {
            case PracticeNoteKind.Tap: Tap.Add(grade); break;
            case PracticeNoteKind.Hold: Hold.Add(grade); break;
            case PracticeNoteKind.Sky: Field.Add(grade); break;
            case PracticeNoteKind.Flick: Flick.Add(grade); break;
        }
    }
}

public sealed class CoachingCrossChart
{
    public bool Advanced;
    public bool UsesGameLevel;
    public double Constant, Start, End, Share;
    public CoachingPracticeScope Scope;
    public string Key = "", Title = "", Difficulty = "", Pack = "";
    public string Reason = "", Shared = "", Practice = "";
}

public sealed class CoachingRecommendation
{
    public string PatternKey = "", Label = "";
    public double Start, End, Priority;
    public int SmallExact, Near, Break;
    public int HistorySongs, Occurrences;
    public string Evidence = "", Advice = "", AnalysisDetail = "";
    public string TaskHint = "";
    public double HistoryWeight = 1;
    public double CoreStart, CoreEnd;
    public int CoreNotes, CoreExpectedNotes;
    public int SimilarSmallExact, SimilarNear, SimilarBreak;
    public CoachingTypeCounts NoteOutcomes;
    public CoachingPatternDetail Configuration;
    public List<CoachingCrossChart> RelatedCharts = new();
    internal int SourceOffset, SourceCount;
    internal string ViewCompact;
}

public sealed class CoachingReport
{
    public List<CoachingRecommendation> Recommendations = new();
    public bool MemoryExcluded;
    public double OffsetMs, SpreadMs, TimingConfidence, SuspectedTransientRate, DriftMs;
    public double CaptureCoverage;
    public int TimingSamples, ObservedNotes, UnmatchedEvents, DuplicateEvents, TransientEvents, HistoryPatterns;
    public int EarlyCount, LateCount, InterruptedEvents;
    public int ExcludedCaptureNotes, MissingJudgementRecords;
    public CoachingTypeCounts NoteOutcomes;
    public string SideErrors = "";
    public bool HasOffsetEstimate, HasDirectionEstimate, SystematicBiasCandidate;
    /// <summary>
    /// Starts with a placeholder status message meaning no eligible chart with the same
    /// configuration was found.
    /// </summary>
    public string LibraryStatus = "暂无符合条件的同配置谱面";
    public string SongTitle = "", Summary = "", ExcludedReason = "";
    public string TimingTitle = "", TimingEvidence = "", TimingDisplay = "", TransientEvidence = "";
    public bool Learned, PracticeExcluded;
}

public sealed class CoachingMemoryEntry
{
    public string Key = "", Label = "", LastSong = "";
    public double ErrorEwma, Support;
    public double LastStart, LastEnd;
    public int Songs, Occurrences;
    public long UpdatedUtcTicks;
}

public sealed class CoachingMemory
{
    public int Version = 1;
    public List<CoachingMemoryEntry> Patterns = new();
}
