// Swing detection relies on local linear runs of four gaps whose odd and even groups
// both obey a 2:1 or 3:1 swing.
namespace InFalsusPractice;

using System;
using System.Collections.Generic;

/// <summary>
/// Result of Describe: the swing label, the focus note's role, drill text, the times of the first
/// and last of the five onsets, PeakRate as the reciprocal of the shortest gap, and Ratio as 2 or
/// 3.
/// </summary>
public sealed class CoachingRhythmDetail
{
    public string? Name;
    public string? Role;
    public string? Drill;
    public string? ShortDrill;
    public double Start;
    public double End;
    public double PeakRate;
    public int Ratio;
}

public static class CoachingRhythm
{
    /// <summary>
    /// Only keyboard taps lasting at most 40 ms count as discrete hits.
    /// </summary>
    private static bool Discrete(PracticeNote n) => n.Kind == PracticeNoteKind.Tap &&
        CoachingPatterns.KeyboardInput(n) && n.End - n.Start <= .04;
    // Swing recognition follows keyboard onsets: short taps and hold starts.
    private static bool ActionHead(PracticeNote n) =>
        Discrete(n) || n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n);

    /// <summary>
    /// Expects order to list note indices by ascending Start; returns null unless the focus note is
    /// a discrete tap inside a swing run of five onsets.
    /// </summary>
    public static CoachingRhythmDetail? Describe(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, int focus)
    {
        if (notes == null || order == null || focus < 0 || focus >= notes.Count || !Discrete(notes[focus])) return null;
        var needle = notes[focus].Start;
        var first = 0; var last = order.Count;
        // Binary search for the first ordered note starting no earlier than 3.3 s before the
        // focus.
        while (first < last)
        {
            var middle = first + (last - first) / 2;
            if (notes[order[middle]].Start < needle - 3.3d) first = middle + 1; else last = middle;
        }

        var onsets = new List<Onset>();
        var focusOnset = -1;
        for (var i = first; i < order.Count && notes[order[i]].Start <= needle + 3.3d; i++)
        {
            var index = order[i]; var note = notes[index];
            if (!ActionHead(note)) continue;
            // Notes starting less than 25 ms after the current onset join it, so a chord counts as
            // one onset timed at its first note.
            if (onsets.Count == 0 || note.Start - onsets[onsets.Count - 1].Time >= .025)
                onsets.Add(new Onset { Time = note.Start });
            onsets[onsets.Count - 1].Notes.Add(index);
            if (index == focus) focusOnset = onsets.Count - 1;
        }
        if (focusOnset < 0) return null;

        CoachingRhythmDetail? best = null; var bestDistance = double.MaxValue;
        // Every window of five consecutive onsets that contains the focus is tried; with
        // focusOnset 6 the starts run from 2 to 6.
        for (var start = Math.Max(0, focusOnset - 4); start <= focusOnset && start + 4 < onsets.Count; start++)
        {
            var local = true;
            for (var i = 0; i < 5; i++) local &= onsets[start + i].Eligible;
            if (!local) continue;
            var gaps = new double[4];
            for (var i = 0; i < 4; i++) gaps[i] = onsets[start + i + 1].Time - onsets[start + i].Time;
            if (!TrySwing(gaps, out var ratio, out var shortGap, out var longGap)) continue;
            // Distance runs from the window's middle onset to the focus; on a tie the earlier
            // window stays, because only a strictly smaller distance replaces the best.
            var distance = Math.Abs(start + 2 - focusOnset);
            if (distance >= bestDistance) continue;
            var role = "跳拍入口";
            // The gap leading into the focus decides whether it lands after the short or the long
            // interval; otherwise it keeps the entry role.
            if (focusOnset > 0 && onsets[focusOnset - 1].Eligible)
            {
                var prefix = onsets[focusOnset].Time - onsets[focusOnset - 1].Time;
                if (Near(prefix, shortGap)) role = "跳拍短间隔落点";
                else if (Near(prefix, longGap)) role = "跳拍长间隔落点";
            }
            var ratioLabel = ratio == 2 ? "先保持2:1的长短节奏，不要打成等间隔；" : "先保持3:1的长短节奏，不要打成等间隔；";
            // For gaps .2, .1, .2, .1 the PeakRate is 10 onsets per second.
            best = new CoachingRhythmDetail
            {
                Name = ratio == 2 ? "跳拍（2:1）" : "跳拍（3:1）",
                Role = role, Ratio = ratio, Start = onsets[start].Time, End = onsets[start + 4].Time,
                PeakRate = 1 / Math.Min(Math.Min(gaps[0], gaps[1]), Math.Min(gaps[2], gaps[3])),
                Drill = ratioLabel,
                ShortDrill = ratio == 2 ? "保留2:1长短比例；" : "保留3:1长短比例；"
            };
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// Returns advice only when the focus note is a keyboard onset or flick, the five nearby onsets
    /// include both a key press and a flick, and a flick sits within one onset of the focus;
    /// otherwise it returns an empty string.
    /// </summary>
    public static string JointAdvice(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, int focus)
    {
        if (focus < 0 || focus >= notes.Count) return "";
        var center = notes[focus];
        if (!ActionHead(center) && center.Kind != PracticeNoteKind.Flick) return "";
        var onsets = new List<List<int>>(); var times = new List<double>(); var focusOnset = -1;
        // Like Describe, this relies on ascending order, since the loop breaks at the first note
        // starting more than 0.8 s after the focus.
        foreach (var index in order)
        {
            var note = notes[index];
            if (note.Start < center.Start - .8d) continue;
            if (note.Start > center.Start + .8d) break;
            if (!ActionHead(note) && note.Kind != PracticeNoteKind.Flick) continue;
            // Onsets here merge only notes within 2 ms of each other, far tighter than Describe's
            // 25 ms.
            if (times.Count == 0 || note.Start - times[times.Count - 1] > .002d)
            { times.Add(note.Start); onsets.Add(new List<int>()); }
            onsets[onsets.Count - 1].Add(index);
            if (index == focus) focusOnset = onsets.Count - 1;
            // More than 128 onsets in the window makes it give up with an empty string.
            if (onsets.Count > 128) return "";
        }
        if (focusOnset < 0) return "";
        // Up to two onsets on each side of the focus are named.
        var first = Math.Max(0, focusOnset - 2); var last = Math.Min(onsets.Count - 1, focusOnset + 2);
        var hasKey = false; var hasFlick = false; var names = new List<string>(last - first + 1);
        var gaps = new List<double>();
        for (var i = first; i <= last; i++)
        {
            var subject = new List<string>();
            foreach (var index in onsets[i])
            {
                var note = notes[index];
                if (note.Kind == PracticeNoteKind.Flick)
                {
                    hasFlick = true;
                    subject.Add(note.FlickMirrorInvariant ? "Flick（鼠标，方向未限定）"
                        : note.RightFlick ? "Flick（鼠标向右）" : "Flick（鼠标向左）");
                }
                else { hasKey = true; subject.Add(CoachingPatterns.Position(note) + (note.Kind == PracticeNoteKind.Hold ? "长条起按" : "点按")); }
            }
            // Simultaneous notes are shown together in brackets.
            names.Add(subject.Count > 1 ? "[" + string.Join(" + ", subject) + "]" : subject[0]);
            if (i > first) gaps.Add(times[i] - times[i - 1]);
        }
        if (!hasKey || !hasFlick) return "";
        var local = focusOnset - first;
        var subjectFirst = Math.Max(0, local - 1);
        var subjectLast = Math.Min(names.Count - 1, local + 1);
        var hasFocusFlick = false;
        for (var i = first + subjectFirst; i <= first + subjectLast; i++)
            foreach (var index in onsets[i])
                hasFocusFlick |= notes[index].Kind == PracticeNoteKind.Flick;
        if (!hasFocusFlick) return "";
        var positionText = "练这组：" + string.Join(" → ", names.GetRange(subjectFirst, subjectLast - subjectFirst + 1)) + "。";
        positionText += (center.Kind == PracticeNoteKind.Hold ? "失误长条所在组：" : "失误在：") + names[local] + "。";
        // TrySwing needs exactly four gaps, so the ratio is added only when two onsets exist on
        // both sides of the focus.
        if (TrySwing(gaps, out var ratio, out _, out _)) positionText += "保留长短节奏 " + ratio + ":1。";
        return positionText + (center.Kind == PracticeNoteKind.Hold
            ? "整条判定不能定位起按失误；分别核对起点、保持和尾点，再接前后的鼠标动作。"
            : "先接稳失误组，再带上后一组；Flick 用右手按标注方向滑动，同拍地键照常按下。");
    }

    /// <summary>
    /// Tolerance is 12% of the expected value, never less than 2 ms; for an expected .1 s gap, .088
    /// to .112 passes.
    /// </summary>
    private static bool Near(double value, double expected) =>
        Math.Abs(value - expected) <= Math.Max(.002, expected * .12);

    /// <summary>
    /// Gaps .2, .1, .2, .1 give group means .2 and .1 and ratio 2; gaps .15, .1, .15, .1 give 1.5
    /// and fail.
    /// </summary>
    public static bool TrySwing(IReadOnlyList<double> gaps, out int ratio, out double shortGap, out double longGap)
    {
        ratio = 0; shortGap = longGap = 0; if (gaps == null || gaps.Count != 4) return false;
        // Each gap must lie between 40 ms and 0.8 s.
        for (var i = 0; i < 4; i++) if (!double.IsFinite(gaps[i]) || gaps[i] < .04d || gaps[i] > .8d) return false;
        // Even-indexed and odd-indexed gaps are averaged separately, and either group may be the
        // long one.
        var left = (gaps[0] + gaps[2]) * .5d; var right = (gaps[1] + gaps[3]) * .5d;
        if (!Near(gaps[0], left) || !Near(gaps[2], left) || !Near(gaps[1], right) || !Near(gaps[3], right)) return false;
        shortGap = Math.Min(left, right); longGap = Math.Max(left, right);
        var observed = longGap / shortGap;
        // A long-to-short ratio within .15 of 2 or within .2 of 3 is accepted; anything else
        // yields 0 and false.
        ratio = Math.Abs(observed - 2d) <= .15d ? 2 : Math.Abs(observed - 3d) <= .2d ? 3 : 0;
        return ratio != 0;
    }

    /// <summary>
    /// Notes holds every note index merged into the onset, and Time is the start of the first of
    /// them.
    /// </summary>
    private sealed class Onset { public double Time; public bool Eligible = true; public readonly List<int> Notes = new List<int>(); }
}
