/*
 * Collects chart-time spans to leave out of coaching. A paused or unfocused sample, the sample
 * right after one, or a wall-clock gap of more than 0.25 s adds the chart span since the previous
 * sample. Spans are clamped at zero and joined to the newest span when close, and Contains tests
 * them with one second of slack.
 */
using System;
using System.Collections.Generic;

namespace InFalsusPractice;

// Chart-time ranges covered by a pause, loss of focus, or a wall-clock stall
// longer than a quarter second.
public sealed class CoachingInterruptions
{
    private readonly List<(double Start, double End)> _ranges = new(16);
    private double _chart;
    private double _wall;
    private bool _seen;
    private bool _blocked;
    public int Count => _ranges.Count; public bool Overflowed { get; private set; }
    public void Reset() { _ranges.Clear(); _seen = _blocked = Overflowed = false; _chart = _wall = 0; }
    public void Observe(double chart, double wall, bool paused, bool focused)
    {
        if (!double.IsFinite(chart) || !double.IsFinite(wall))
            return;
        bool blocked = paused || !focused;
        bool jump = _seen && wall - _wall > 0.25;
        // The first sample has no predecessor, so a blocked first sample adds a zero-length span
        // at its own chart time.
        if (blocked || _blocked || jump)
            Add(_seen ? _chart : chart, chart);
        _seen = true; _chart = chart; _wall = wall; _blocked = blocked;
    }
    private void Add(double from, double to)
    {
        double start = Math.Max(0, Math.Min(from, to)), end = Math.Max(0, Math.Max(from, to));
        if (_ranges.Count > 0)
        {
            var last = _ranges[^1];
            // Only the newest span is checked for merging, with 0.05 s of tolerance: (10, 12)
            // followed by (12.03, 13) becomes (10, 13).
            if (start <= last.End + 0.05 && end >= last.Start - 0.05) { _ranges[^1] = (Math.Min(start, last.Start), Math.Max(end, last.End)); return; }
        }
        // Past 64 spans a new span is dropped and Overflowed is set, but spans can still merge
        // into the last one.
        if (_ranges.Count >= 64) { Overflowed = true; return; }
        _ranges.Add((start, end));
    }

    public bool Contains(double time)
    {
        foreach (var range in _ranges)
            if (time >= range.Start - 1 && time <= range.End + 1) return true;
        return false;
    }
}
