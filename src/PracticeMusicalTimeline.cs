/*
 * Converts between chart time, beats and measures under tempo and meter changes. Build walks the
 * validated, time-ordered changes once, advancing a time cursor while accumulating beats. It
 * records piecewise-linear tempo segments and bar lines, each with its absolute beat. Queries
 * binary-search these sorted arrays and interpolate linearly within a segment, extrapolating with
 * the nearest segment outside the covered range. Measure numbers are shifted so the bar at or
 * before time zero is measure 0.
 */
using System;
using System.Collections.Generic;

namespace InFalsusPractice;

/// <summary>
/// A tempo point at Time. When NewMeasure is set it also starts a measure in the BeatsPerMeasure
/// meter; otherwise Build ignores BeatsPerMeasure.
/// </summary>
public readonly struct MusicalChange {
    public readonly double Time;
    public readonly double Bpm;
    public readonly double BeatsPerMeasure;
    public readonly bool NewMeasure;

    public MusicalChange(double time, double bpm, bool newMeasure = false, double beatsPerMeasure = 4d) {
        Time = time;
        Bpm = bpm;
        NewMeasure = newMeasure;
        BeatsPerMeasure = beatsPerMeasure;
    }
}

public sealed class MusicalTimeline {
    const double Epsilon = 1e-8;
    const int MaximumPoints = 100_000;

    /// <summary>
    /// Tempo segments share an index across _times, _beats and _rates: from _times[k], beats grow
    /// from _beats[k] at _rates[k] beats per second.
    /// </summary>
    readonly double[] _times;
    readonly double[] _beats;
    readonly double[] _rates;
    /// <summary>
    /// Bar-line times and the absolute beat at each; consecutive pairs bound one measure.
    /// </summary>
    readonly double[] _bars;
    readonly double[] _barBeats;
    // Index of the last bar line at or before time zero; it is reported as measure 0.
    readonly int _origin;

    /// <summary>
    /// This count includes measures before time zero.
    /// </summary>
    public int MeasureCount => _bars.Length - 1;

    MusicalTimeline(double[] times, double[] beats, double[] rates, double[] bars, double[] barBeats,
        int origin) {
        _times = times;
        _beats = beats;
        _rates = rates;
        _bars = bars;
        _barBeats = barBeats;
        _origin = origin;
    }

    public static MusicalTimeline Uniform(double bpm, double duration, double beatsPerMeasure = 4d) =>
        Build(bpm, duration, Array.Empty<MusicalChange>(), beatsPerMeasure);

    public static MusicalTimeline Build(double initialBpm, double duration,
        IReadOnlyList<MusicalChange> changes, double initialMeter = 4d) {
        if (!ValidBpm(initialBpm) || !ValidMeter(initialMeter) ||
            !double.IsFinite(duration) || duration <= 0d || duration > 86_400d)
            throw new ArgumentException("谱面初始 BPM、拍长或时长无效");
        if (changes == null || changes.Count > MaximumPoints)
            throw new ArgumentException("谱面时序数量无效");

        var sorted = new List<(MusicalChange Change, int Order)>(changes.Count);
        for (var index = 0; index < changes.Count; index++) {
            var change = changes[index];
            if (!double.IsFinite(change.Time) || !ValidBpm(change.Bpm) ||
                (change.NewMeasure && !ValidMeter(change.BeatsPerMeasure)))
                throw new ArgumentException("谱面时序事件无效");
            // Changes after the end are dropped, while negative times are kept and can move the
            // start earlier.
            if (change.Time <= duration)
                sorted.Add((change, index));
        }
        // Ties on time keep their input order, so for equal times the later change in the list
        // wins.
        sorted.Sort((a, b) => {
            var result = a.Change.Time.CompareTo(b.Change.Time);
            return result == 0 ? a.Order.CompareTo(b.Order) : result;
        });

        var initialMeasureDuration = 60d / initialBpm * initialMeter;
        // A negative first change pulls the start back to a whole number of initial measures. At
        // 120 BPM in 4 beats a measure lasts 2 s, and a change at −3 s gives floor(−1.5) × 2 = −4
        // s.
        var cursor = sorted.Count == 0 || sorted[0].Change.Time >= 0d ? 0d :
            Math.Floor(sorted[0].Change.Time / initialMeasureDuration) * initialMeasureDuration;
        if (cursor < -86_400d)
            throw new ArgumentException("谱面时序起点超出范围");

        // Beat 0 is at the start cursor, which may be before time zero. remaining holds the beats
        // left in the current measure.
        double beat = 0d;
        var rate = initialBpm / 60d;
        var meter = initialMeter;
        var remaining = meter;
        var times = new List<double> { cursor };
        var beats = new List<double> { 0d };
        var rates = new List<double> { rate };
        var bars = new List<double> { cursor };
        var barBeats = new List<double> { 0d };

        void MarkBar(double time, double absoluteBeat, bool forced = false) {
            // A bar within Epsilon of the last one is a duplicate and is skipped.
            if (time - bars[^1] <= Epsilon) return;
            // The nudge applies only when the bar lies at most 0.0011 s after the previous one and
            // the measure before that is longer than 0.02 s, so a real short measure is not merged
            // away.
            if (forced && bars.Count > 1 && time - bars[^1] <= .0011d && bars[^1] - bars[^2] > .02d) {
                // A meter change just after a bar line moves that bar line onto the change.
                bars[^1] = time;
                barBeats[^1] = absoluteBeat;
                return;
            }
            if (bars.Count >= MaximumPoints)
                throw new ArgumentException("小节数量超过显示上限");
            bars.Add(time);
            barBeats.Add(absoluteBeat);
        }

        void Advance(double end) {
            // Each pass crosses one bar line that falls by end, plus Epsilon. At 2 beats/s, 4
            // beats a measure, cursor 0 and end 5, bars land at 2 and 4, then 2 partial beats
            // carry over and 2 remain.
            while (cursor + remaining / rate <= end + Epsilon) {
                var delta = cursor + remaining / rate;
                // A boundary just past end but within Epsilon is snapped onto end.
                if (delta > end) delta = end;
                beat += remaining;
                cursor = delta;
                MarkBar(cursor, beat);
                remaining = meter;
            }
            // The leftover time becomes beats toward the next bar, so a tempo change mid-measure
            // keeps the measure's beat count and changes only its duration.
            var partial = Math.Max(0d, end - cursor) * rate;
            beat += partial;
            remaining -= partial;
            cursor = end;
        }

        foreach (var item in sorted) {
            var change = item.Change;
            Advance(change.Time);
            if (change.NewMeasure) {
                // A meter change starts a new measure at this instant.
                MarkBar(cursor, beat, forced: true);
                meter = change.BeatsPerMeasure;
                remaining = meter;
            }
            rate = change.Bpm / 60d;
            // Changes at the same instant update one tempo point instead of adding a zero-length
            // segment.
            if (Math.Abs(times[^1] - cursor) <= Epsilon) {
                beats[^1] = beat;
                rates[^1] = rate;
            } else {
                times.Add(cursor);
                beats.Add(beat);
                rates.Add(rate);
            }
        }
        // After the end is reached, the code below extends the last measure to its bar line. That
        // leaves the final bar at or after duration, and there are normally at least two bars for
        // the measure lookups.
        Advance(duration);
        // Close the last measure only when the end did not already add a bar.
        if (bars.Count < 2 || cursor - bars[^1] > Epsilon)
            Advance(cursor + remaining / rate);

        // With bars at −4, −2, 0 and 2 s, origin becomes 2.
        var origin = 0;
        while (origin + 1 < bars.Count && bars[origin + 1] <= Epsilon) origin++;
        return new MusicalTimeline(times.ToArray(), beats.ToArray(), rates.ToArray(),
            bars.ToArray(), barBeats.ToArray(), origin);
    }

    /// <summary>
    /// ValidBpm and ValidMeter both accept finite values in (0, 10,000].
    /// </summary>
    static bool ValidBpm(double value) =>
        double.IsFinite(value) && value > 0d && value <= 10_000d;

    static bool ValidMeter(double value) =>
        double.IsFinite(value) && value > 0d && value <= 10_000d;

    /// <summary>
    /// Returns the last index whose value is at most value, clamped into the array. In {0, 2, 5},
    /// value 3 gives 1, −1 gives 0 and 7 gives 2.
    /// </summary>
    static int Segment(double[] values, double value) {
        var index = Array.BinarySearch(values, value);
        if (index < 0) index = ~index - 1;
        return Math.Clamp(index, 0, values.Length - 1);
    }

    /// <summary>
    /// Times before the first point extrapolate backward at the first rate, and times after the
    /// last point extrapolate at the last rate.
    /// </summary>
    public double BeatAt(double time) {
        var i = Segment(_times, time);
        return _beats[i] + (time - _times[i]) * _rates[i];
    }

    public double TimeAtBeat(double beat) {
        var i = Segment(_beats, beat);
        return _times[i] + (beat - _beats[i]) / _rates[i];
    }

    /// <summary>
    /// Display position is simply time; these two conversions are identities.
    /// </summary>
    public double DisplayPositionAt(double time) => time;
    public double TimeAtDisplayPosition(double position) => position;

    public double MeasureAt(double time) {
        // The index is capped so that i + 1 exists. The result is the measure index plus the beat
        // fraction inside it. With bars at 0, 2 and 4 s over beats 0, 4 and 8, and origin 0, time
        // 3 is beat 6 and gives 1 + 2/4 = 1.5.
        var i = Math.Min(Segment(_bars, time), _bars.Length - 2);
        return i - _origin + (BeatAt(time) - _barBeats[i]) /
            (_barBeats[i + 1] - _barBeats[i]);
    }

    public double TimeAtMeasure(double measure) {
        var requested = measure + _origin;
        // The inverse of MeasureAt. The fraction is taken in beats within the clamped measure,
        // then converted through TimeAtBeat, so requests outside the range extrapolate from the
        // first or last measure.
        var i = Math.Clamp((int)Math.Floor(requested), 0, _bars.Length - 2);
        return TimeAtBeat(_barBeats[i] +
            (requested - i) * (_barBeats[i + 1] - _barBeats[i]));
    }

    public double BeatsInMeasure(int measure) {
        // Out-of-range measures report the first or last measure's beat count.
        var i = Math.Clamp(measure + _origin, 0, _bars.Length - 2);
        return _barBeats[i + 1] - _barBeats[i];
    }
}
