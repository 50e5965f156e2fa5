/*
 * Builds, from a list of practice notes and the index of one focus note, a compact description of
 * how that note connects to what surrounds it. It records the nearest earlier and later note on
 * the same input stream, a hold tail just before it and a hold starting just after it. It also
 * records holds still pressed, a same-instant two-key chord and any sky input that is active or
 * comes next. Create scans every note once to fill the fields, Relation sorts the result into
 * patterns numbered 1 to 9, and Transition and Practice turn that pattern into Chinese coaching
 * text, with lanes optionally mirrored. Within trims neighbours to a time window, and Pack and
 * Unpack convert the cue to and from a flat integer array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace InFalsusPractice
{
    public sealed class CoachingTransferCue
    {
        /// <summary>
        /// All times are milliseconds, and -1 in Previous, Next, Tail, NewHold or Mouse means no
        /// such note. Masks are six-bit lane sets. Kinds come from InputKind, with 5 marking
        /// several neighbours that share one millisecond.
        /// </summary>
        public int Time, End; public int Mask, Kind, Previous = -1, PreviousMask, PreviousKind, Next = -1, NextMask, NextKind;
        /// <summary>
        /// Chord holds the lanes of a same-instant split tap pair and otherwise equals Mask. Holds
        /// lists the masks of keyboard holds pressed at the focus time.
        /// </summary>
        public int Tail = -1, TailMask, NewHold = -1, NewHoldMask, Mouse = -1, MouseKind, Chord; public int[] Holds = Array.Empty<int>();
        /// <summary>
        /// True when a non-flick sky note spans the focus start.
        /// </summary>
        public bool Field;
        /// <summary>
        /// Seconds to rounded milliseconds, so 0.25 s gives 250.
        /// </summary>
        static int Ms(double t) => (int)Math.Round(t * 1000);
        /// <summary>
        /// Codes: keyboard hold 1, other keyboard note 0, flick 3, other non-keyboard note 2.
        /// </summary>
        static int InputKind(PracticeNote n) => CoachingPatterns.KeyboardInput(n) ? n.Kind == PracticeNoteKind.Hold ? 1 : 0 : n.Kind == PracticeNoteKind.Flick ? 3 : 2;
        /// <summary>
        /// Exactly one set bit: 4 passes, 6 fails because 6 &amp; 5 is 4, and 0 is excluded by the
        /// first test.
        /// </summary>
        static bool Single(int mask) => mask > 0 && (mask & (mask - 1)) == 0;
        /// <summary>
        /// Reverses the six lane bits, swapping bit 0 with 5, 1 with 4 and 2 with 3, so 1 becomes
        /// 32 and 6 becomes 24.
        /// </summary>
        static int Mirror(int m) => ((m & 1) << 5) | ((m & 2) << 3) | ((m & 4) << 1) | ((m & 8) >> 1) | ((m & 16) >> 3) | ((m & 32) >> 5);
        static string Keys(int mask)
        {
            var keys = new List<string>();
            // Bit 0 prints as L, bit 5 as R and the rest as their index, so mask 35 gives "L/1/R".
            for (int i = 0; i < 6; i++) if ((mask & (1 << i)) != 0) keys.Add(i == 0 ? "L" : i == 5 ? "R" : i.ToString());
            return string.Join("/", keys);
        }
        string Position(int mask, bool mirror) => Keys(mirror ? Mirror(mask) : mask);
        public static CoachingTransferCue Create(IReadOnlyList<PracticeNote> notes, int focus)
        {
            // For a non-keyboard focus Mask stays 0, so the lane comparisons below only carry
            // meaning for keyboard focus notes.
            var focusNote = notes[focus]; double t0 = focusNote.Start; bool keyboard = CoachingPatterns.KeyboardInput(focusNote);
            var c = new CoachingTransferCue { Time = Ms(t0), End = Ms(Math.Max(t0, focusNote.End)), Kind = InputKind(focusNote), Mask = keyboard ? CoachingConstraints.KeyboardMask(focusNote) : 0 };
            // gap starts just above 200 ms, so only tails ending less than 0.201 s before t0 can
            // qualify. split also turns false when a keyboard hold starts at t0.
            var heldMasks = new List<int>(); double gap = .201; int chordTaps = 0, sameInstantKeys = 0; bool split = true;
            foreach (var n in notes)
            {
                bool k = CoachingPatterns.KeyboardInput(n);
                if (n.Kind == PracticeNoteKind.Hold && k)
                {
                    int m = CoachingConstraints.KeyboardMask(n);
                    if (n.Start <= t0 && n.End > t0) heldMasks.Add(m);
                    // Keeps the tail closest before t0 from a hold that started earlier. A second
                    // tail at the same distance and millisecond clears TailMask, leaving the tail
                    // time but no single lane.
                    if (n.Start < t0 - .0005 && n.End <= t0)
                    { double g = t0 - n.End; if (g < gap) { gap = g; c.Tail = Ms(n.End); c.TailMask = m; } else if (g == gap && Ms(n.End) == c.Tail) c.TailMask = 0; }
                    // Earliest keyboard hold starting 0.5 ms to 400 ms after t0, with a tie on the
                    // same millisecond zeroing NewHoldMask.
                    if (n.Start > t0 + .0005 && n.Start <= t0 + .4)
                    { if (c.NewHold < 0 || Ms(n.Start) < c.NewHold) { c.NewHold = Ms(n.Start); c.NewHoldMask = m; } else if (Ms(n.Start) == c.NewHold) c.NewHoldMask = 0; }
                    if (Math.Abs(n.Start - t0) <= .0005) split = false;
                }
                if (CoachingPatterns.SkyInput(n))
                {
                    if (n.Kind != PracticeNoteKind.Flick && n.Start <= t0 && n.End > t0) c.Field = true;
                    // Mouse takes the earliest sky note after t0, whatever the focus stream.
                    if (n.Start > t0 + .0005 && (c.Mouse < 0 || Ms(n.Start) < c.Mouse)) { c.Mouse = Ms(n.Start); c.MouseKind = InputKind(n); }
                }
                // With a non-keyboard focus, notes that are neither keyboard nor sky input are
                // excluded as well.
                if (k == keyboard && (k || CoachingPatterns.SkyInput(n)))
                {
                    // Keep neighbours on the exact same stream as the pressed note.
                    if (k && Math.Abs(n.Start - t0) <= .0005) sameInstantKeys++;
                    // Holds already pressed through t0 are not neighbours; they reach the cue
                    // through Holds. sameInstantKeys above is counted before this filter and
                    // includes the focus itself.
                    if (n.Kind != PracticeNoteKind.Hold || !(n.Start < t0 - .0005 && n.End > t0))
                    {
                        int when = Ms(n.Start);
                        // Previous is the latest start in the 2 s before t0. Further notes at that
                        // millisecond OR in their lanes and set kind 5, so taps on lanes 1 and 2
                        // at one instant give PreviousMask 6, which Relation then treats as not a
                        // plain key.
                        if (n.Start < t0 - .0005 && n.Start >= t0 - 2 && (c.Previous < 0 || when > c.Previous)) { c.Previous = when; c.PreviousMask = k ? CoachingConstraints.KeyboardMask(n) : 0; c.PreviousKind = InputKind(n); }
                        else if (n.Start < t0 - .0005 && when == c.Previous) { c.PreviousMask |= k ? CoachingConstraints.KeyboardMask(n) : 0; c.PreviousKind = 5; }
                        // Same as Previous, but for the earliest start in the 2 s after t0.
                        if (n.Start > t0 + .0005 && n.Start <= t0 + 2 && (c.Next < 0 || when < c.Next)) { c.Next = when; c.NextMask = k ? CoachingConstraints.KeyboardMask(n) : 0; c.NextKind = InputKind(n); }
                        else if (n.Start > t0 + .0005 && when == c.Next) { c.NextMask |= k ? CoachingConstraints.KeyboardMask(n) : 0; c.NextKind = 5; }
                        // split stays true only while every same-instant tap covers one lane not
                        // already in Chord.
                        if (k && n.Kind == PracticeNoteKind.Tap && Math.Abs(n.Start - t0) <= .0005)
                        { int m = CoachingConstraints.KeyboardMask(n); split &= Single(m) && (c.Chord & m) == 0; c.Chord |= m; chordTaps++; }
                    }
                }
            }
            // Tail survives only when the focus instant holds exactly one keyboard note, the focus
            // itself, so a non-keyboard focus always loses it.
            if (sameInstantKeys != 1) c.Tail = -1;
            // Chord survives only for exactly two disjoint single-lane taps with no hold starting
            // at t0. Taps on lanes 1 and 4 give Chord 18.
            if (chordTaps != 2 || !split) c.Chord = c.Mask;
            // Sorted so that the packed order and the displayed order are stable.
            c.Holds = heldMasks.OrderBy(x => x).ToArray();
            return c;
        }
        /// <summary>
        /// Focus kinds 1, 2 and 3 map to 7, 8 and 9. For kind 0 the first match wins: 1 tail, tap,
        /// then a new hold as the next event; 2 wide key between the same single lane; 3 single tap
        /// in a split chord after a single tap; 4 one outer lane on both sides differing from the
        /// focus; 5 the same lanes three times; 6 otherwise.
        /// </summary>
        public int Relation => Kind != 0
            ? (Kind == 1 ? 7 : Kind == 2 ? 8 : 9)
            : (Tail >= 0 && Tail <= Time && TailMask > 0 && NewHold > Time && NewHoldMask > 0 && NewHold == Next && NextKind == 1 && (Previous < 0 || Previous <= Tail)) ? 1
            : !Single(Mask) && PreviousKind == 0 && NextKind == 0 && Single(PreviousMask) && PreviousMask == NextMask ? 2
            : Chord != Mask && Single(Mask) && PreviousKind == 0 && Single(PreviousMask) ? 3
            : PreviousKind == 0 && NextKind == 0 && Single(Mask) && Single(PreviousMask) && PreviousMask == NextMask && PreviousMask != Mask ? 4
            : PreviousKind == 0 && NextKind == 0 && PreviousMask == Mask && NextMask == Mask ? 5
            : 6;
        /// <summary>
        /// Mirror flips every lane through Mirror. Case 3 joins the chord lanes with "+", and the
        /// default prints only the neighbours that exist.
        /// </summary>
        public string Transition(bool mirror)
        {
            var focus = Position(Mask, mirror);
            switch (Relation)
            {
                case 1: return $"{Position(TailMask, mirror)} 尾点→{focus} 点按→{Position(NewHoldMask, mirror)} 长条起点";
                case 2: return $"{Position(PreviousMask, mirror)}→宽键[{focus}]→{Position(NextMask, mirror)}";
                case 3: return $"{Position(PreviousMask, mirror)}→双押[{Position(Chord, mirror).Replace('/', '+')}]";
                case 4: return $"{Position(PreviousMask, mirror)}→{focus}→{Position(NextMask, mirror)}";
                case 5: return $"{focus}→{focus}→{focus}";
                case 7: return "长条进入／保持／退出";
                case 8: return "空域保持→后继鼠标任务";
                case 9: return "前置鼠标任务→Flick→后继鼠标任务";
                default: return (Previous >= 0 ? Position(PreviousMask, mirror) + "→" : "") + focus + (Next >= 0 ? "→" + Position(NextMask, mirror) : "");
            }
        }
        public string Practice(bool mirror)
        {
            string text = $"目标练法：{Transition(mirror)}。";
            if (Relation == 1) text += "把中间点按与新长条起按成组；若长条更不稳，改用旧尾点作独立提示。";
            else if (Relation == 2)
            {
                // Wide-key lanes not taken by a held lane: Mask 6 with a hold on mask 4 leaves 2,
                // shown as "1".
                int free = Mask;
                foreach (int m in Holds) free &= ~m;
                // When all possible landings are held, say so instead of telling
                // the player to use an invalid finger.
                text += free != 0 ? "宽键可选：" + Position(free, mirror) + "；固定一处落点，重点练返回固定轨。" : "保持轨不能重按；先核对宽键的可用落点。";
            }
            else if (Relation == 3) text += "把前一单键与双押成组，双押同拍收尾，再接后继动作。";
            else if (Relation == 4) text += "用两端重复轨作锚，重点比较换轨和回落哪一步不稳。";
            else if (Relation == 5) text += "三次重新按下成组，重点比较第二击与第三击，保留原谱空隙。";
            else if (Kind == 1 || Kind == 2) text += Next >= 0 && Next < End ? "保持还没结束；练中途接入后继动作，别提前松掉。" : "先练保持段出口，再连上后继动作；不把整条判定当作某个瞬间的失误。";
            else text += "先练入口到目标落点，再连上后继动作，分别比较两处判定。";
            // One entry per held mask, joined in sorted order.
            if (Holds.Length > 0) text += "同时保持：" + string.Join("、", Holds.Select(m => Position(m, mirror))) + "；每个宽长条只需选一处保持。";
            if (Field) text += "空域仍需维持，练完键盘动作还要接回鼠标。";
            return text;
        }
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the Holds array. Neighbours outside
        /// [start, end] are reset, and an unset -1 is already below any non-negative start.
        /// </summary>
        public CoachingTransferCue Within(int start, int end)
        {
            var c = (CoachingTransferCue)MemberwiseClone();
            if (c.Previous < start) { c.Previous = -1; c.PreviousMask = 0; }
            if (c.Next > end) { c.Next = -1; c.NextMask = 0; }
            if (c.NewHold > end) c.NewHold = -1; if (c.Tail < start) c.Tail = -1; if (c.Mouse > end) c.Mouse = -1;
            return c;
        }
        // Integer-only wire format. v1: 18 scalar fields, then holds.
        public int[] Pack() => new[] { Time, End, Mask, Kind, Previous, PreviousMask, PreviousKind, Next, NextMask,
            NextKind, Tail, TailMask, NewHold, NewHoldMask, Mouse, MouseKind, Chord, Field ? 1 : 0 }.Concat(Holds).ToArray();
        /// <summary>
        /// offset skips leading elements, since the library stores a profile index first and passes
        /// 1. Holds takes everything after the 18 scalars.
        /// </summary>
        public static CoachingTransferCue Unpack(JsonElement v, int offset = 0)
        {
            int N(int i) => v[i + offset].GetInt32();
            // Array kind and a length between 18 + offset and 128 are checked before N reads any
            // element.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 18 + offset || v.GetArrayLength() > 128) throw new System.IO.InvalidDataException("Transfer cue");
            return new CoachingTransferCue { Time = N(0), End = N(1), Mask = N(2), Kind = N(3), Previous = N(4),
                PreviousMask = N(5), PreviousKind = N(6), Next = N(7), NextMask = N(8), NextKind = N(9), Tail = N(10),
                TailMask = N(11), NewHold = N(12), NewHoldMask = N(13), Mouse = N(14), MouseKind = N(15), Chord = N(16),
                Field = N(17) != 0, Holds = v.EnumerateArray().Skip(18 + offset).Select(x => x.GetInt32()).ToArray() };
        }
    }
}
