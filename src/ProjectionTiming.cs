using System.Threading;

namespace InFalsusPractice;

/// <summary>
/// Uses power-of-two seconds whose minimum pixel spacing is at least the
/// caller's target. Grid lines always sit at exact time boundaries/multiples.
/// </summary>
public static class ProjectionGrid
{
    public static int Stride(double minimum)
    {
        int stride = 1;
        while (stride < (1 << 20) && stride < minimum) stride *= 2;
        return stride;
    }
    public static int First(int measure, int stride)
        => (int)(Math.Ceiling(measure / (double)stride) * stride);
    public static float Coverage(double centre, int thickness, int row)
        => (float)Math.Clamp(Math.Min(centre + thickness * .5, row + 1.0) -
                             Math.Max(centre - thickness * .5, row), 0.0, 1.0);
}

/// <summary>
/// A stable augmented interval tree. Kind-specific durations are included; the
/// query returns source order. Each query checks cancellation while its
/// supplied token remains active.
/// </summary>
public sealed class ProjectionNoteIndex
{
    struct Entry { public double Start, End, MaximumEnd; public int Source; }
    readonly IReadOnlyList<PracticeNote> _notes;
    readonly Entry[] _entries;
    public ProjectionNoteIndex(IReadOnlyList<PracticeNote> notes,
                               CancellationToken cancellation = default)
    {
        _notes = notes;
        var copy = new List<Entry>(notes.Count);
        for (int i = 0; i < notes.Count; i++)
        {
            // Cancellation is checked every 128 notes to keep the loop cheap.
            if ((i & 127) == 0) cancellation.ThrowIfCancellationRequested();
            PracticeNote note = notes[i];
            // Notes with non-finite times are left out of the index and never returned.
            if (!double.IsFinite(note.Start) || !double.IsFinite(note.End)) continue;
            // PracticeNote.Start is already a button cursor, not a visual hit line.
            // Duration covers a normal tap's timing window and hold's ownership
            // interval; flick has its visual commit window; other notes are points.
            double startPad = note.Kind is PracticeNoteKind.Tap or PracticeNoteKind.Hold ? .020 : .006;
            double endPad = note.Kind == PracticeNoteKind.Flick ? .126 : startPad;
            // End is at least Start plus the pad, so zero-length notes still span a window.
            copy.Add(new Entry { Start = note.Start - startPad, End = Math.Max(note.End, note.Start + endPad), Source = i });
        }
        _entries = copy.ToArray();
        // Ties sort by source index, keeping the order stable for equal starts.
        Array.Sort(_entries, (a, b) => { int c = a.Start.CompareTo(b.Start); return c == 0 ? a.Source.CompareTo(b.Source) : c; });
        Build(0, _entries.Length, cancellation);
    }
    double Build(int lo, int hi, CancellationToken token)
    {
        if (lo >= hi) return double.NegativeInfinity;
        token.ThrowIfCancellationRequested();
        int mid = (lo + hi) / 2;
        // Each midpoint stores the largest End in its subtree, which lets Find prune branches that
        // end before the query.
        _entries[mid].MaximumEnd = Math.Max(_entries[mid].End,
            Math.Max(Build(lo, mid, token), Build(mid + 1, hi, token)));
        return _entries[mid].MaximumEnd;
    }
    public PracticeNote[] Select(double start, double end,
                                 CancellationToken cancellation = default)
    {
        List<int> ids = new();
        Find(0, _entries.Length, start, end, ids, cancellation);
        // Results come back in source order, not start order, because ids are sorted by source
        // index.
        ids.Sort();
        var result = new PracticeNote[ids.Count];
        for (int i = 0; i < result.Length; i++) result[i] = _notes[ids[i]];
        return result;
    }
    void Find(int lo, int hi, double start, double end, List<int> ids, CancellationToken token)
    {
        if (lo >= hi) return;
        int mid = (lo + hi) / 2; Entry entry = _entries[mid];
        // Nothing in this subtree ends at or after start, so it is skipped entirely.
        if (entry.MaximumEnd < start) return;
        token.ThrowIfCancellationRequested();
        Find(lo, mid, start, end, ids, token);
        if (entry.Start <= end && entry.End >= start) ids.Add(entry.Source);
        // Entries right of mid start no earlier, so if mid starts after end the right side cannot
        // match.
        if (entry.Start <= end) Find(mid + 1, hi, start, end, ids, token);
    }

}
