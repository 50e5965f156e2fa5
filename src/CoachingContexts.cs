using System;
using System.Collections.Generic;
using System.Globalization;

namespace InFalsusPractice
{
    /// <summary>
    /// Keyboard demand around a note: which of the six keys a note takes, and the spans where the
    /// held and pressed keys leave no free finger without pressing two adjacent keys with one
    /// finger.
    /// </summary>
    public static class CoachingConstraints
    {
        const double ChordGap = 0.025, TrillGap = 0.320;

        /// <summary>
        /// Bit k stands for key k: 0 is the left side key, 1 to 4 the floor lanes and 5 the right
        /// side key. A wide floor note sets every lane it covers; notes that are not keyboard
        /// input give 0.
        /// </summary>
        public static int KeyboardMask(PracticeNote note)
        {
            if (!CoachingPatterns.KeyboardInput(note) || !float.IsFinite(note.Lane)) return 0;
            if (note.Surface == PracticeNoteSurface.Side) return note.Lane < 2.5f ? 1 : 32;
            float half = (Math.Max(1, note.Width) - 1) * 0.5f;
            int first = Math.Clamp((int)Math.Round(note.Lane - half), 1, 4), last = Math.Clamp((int)Math.Round(note.Lane + half), 1, 4);
            int mask = 0;
            for (int lane = first; lane <= last; lane++) mask |= 1 << lane;
            return mask;
        }

        static string Keys(int mask, string separator)
        {
            var keys = new List<string>();
            for (int k = 0; k < 6; k++) if ((mask & (1 << k)) != 0) keys.Add(k == 0 ? "L" : k == 5 ? "R" : k.ToString(CultureInfo.InvariantCulture));
            return string.Join(separator, keys);
        }

        internal static int Count(int mask) { int count = 0; for (; mask != 0; mask &= mask - 1) count++; return count; }

        /// <summary>
        /// Two adjacent floor lanes inside mask for one finger, preferring lanes that are held; 0
        /// when there is none.
        /// </summary>
        static int Pair(int mask, int held)
        {
            int best = 0;
            for (int lane = 1; lane < 4; lane++)
            {
                int pair = 3 << lane;
                if ((mask & pair) != pair) continue;
                if ((held & pair) == pair) return pair;
                if (best == 0) best = pair;
            }
            return best;
        }

        /// <summary>
        /// Null when no constraint applies at the note. Six keys in use at once (held, pressed or
        /// both) need two adjacent keys under one finger; holds with a trill on the free keys are
        /// either the same (four or more holds) or a plain held-key trill.
        /// </summary>
        public static CoachingConstraintDetail? Describe(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, int noteIndex)
        {
            if (notes == null || order == null || noteIndex < 0 || noteIndex >= notes.Count) return null;
            PracticeNote focus = notes[noteIndex];
            if (!CoachingPatterns.KeyboardInput(focus) || !double.IsFinite(focus.Start)) return null;
            double t = focus.Start, start = t, end = Math.Max(t, focus.End);
            int held = 0, chord = 0, chordHolds = 0;
            int previous = -1, next = -1;
            foreach (int i in order)
            {
                PracticeNote n = notes[i];
                int mask = KeyboardMask(n);
                if (mask == 0) continue;
                if (n.Kind == PracticeNoteKind.Hold && n.Start < t - ChordGap && n.End > t)
                { held |= mask; start = Math.Min(start, n.Start); end = Math.Max(end, n.End); }
                else if (Math.Abs(n.Start - t) <= ChordGap)
                { chord |= mask; end = Math.Max(end, Math.Max(n.Start, n.End)); if (n.Kind == PracticeNoteKind.Hold) chordHolds |= mask; }
                else if (n.Kind == PracticeNoteKind.Tap && n.Start < t && t - n.Start <= TrillGap) previous = i;
                else if (n.Kind == PracticeNoteKind.Tap && n.Start > t && n.Start - t <= TrillGap && next < 0) next = i;
            }
            bool whole = focus.Kind == PracticeNoteKind.Hold && focus.End - focus.Start > 0.040;
            int required = held | chord;
            if (required == 63)
            {
                int pair = Pair(required, held | chordHolds);
                if (pair == 0) return null;
                string name = (held | chordHolds) == 63 ? "掐缝 · 六键保持" : chord == 63 ? "掐缝 · 六键同押" : "掐缝 · 六键占用";
                string keys = Keys(pair, "+"), rest = Keys(required & ~pair, "+");
                return new CoachingConstraintDetail
                {
                    Name = name, Role = "六键约束中的落点", Sequence = Keys(required, "+"),
                    Drill = (whole ? "本条判定覆盖整段；先练这里的重叠约束。" : "") + $"若{keys}对应相邻实体键，可用同一指同时压住；其余{rest}按原分工处理，地键与天键保持原时序。",
                    ShortDrill = (whole ? "本条按整段判定；" : "") + $"若{keys}对应相邻实体键，试同指压住；其余{rest}保持原时序。",
                    Start = start, End = end, PeakRate = Count(chord) / Math.Max(ChordGap, end - start),
                    HeldMask = held, RequiredMask = required, PairMask = pair
                };
            }
            // A trill: the same free key before and after the focus, the focus on another free key.
            if (Count(held) < 2 || previous < 0 || next < 0 || (chord & held) != 0) return null;
            int outer = KeyboardMask(notes[previous]);
            if (focus.Kind != PracticeNoteKind.Tap || outer != KeyboardMask(notes[next]) || Count(outer) != 1 || Count(chord) != 1 || outer == chord || ((outer | chord) & held) != 0) return null;
            string trill = Keys(outer, "") + "→" + Keys(chord, "") + "→" + Keys(outer, "");
            start = Math.Min(start, notes[previous].Start); end = Math.Max(end, notes[next].Start);
            double rate = 1 / Math.Max(ChordGap, Math.Min(t - notes[previous].Start, notes[next].Start - t));
            if (Count(held) >= 4)
            {
                int pair = Pair(held, held);
                if (pair == 0) return null;
                string keys = Keys(pair, "+");
                return new CoachingConstraintDetail
                {
                    Name = "掐缝 · 持键交互", Role = "持键交互中的落点", Sequence = trill,
                    Drill = $"若{keys}对应相邻实体键，可用同一指同时保持，腾出手指练{trill}交互；其他持键与交互保持原时序。",
                    ShortDrill = $"若{keys}对应相邻实体键，同指保持后练{trill}交互。",
                    Start = start, End = end, PeakRate = rate, HeldMask = held, RequiredMask = held | outer | chord, PairMask = pair
                };
            }
            string drill = $"先保持{Keys(held, "+")}，单练插入的{trill}；各长条按自己的尾部松开。";
            return new CoachingConstraintDetail
            {
                Name = "多键保持夹交互", Role = "持键交互中的落点", Sequence = trill, Drill = drill, ShortDrill = drill,
                Start = start, End = end, PeakRate = rate, HeldMask = held, RequiredMask = held | outer | chord
            };
        }
    }

    /// <summary>
    /// What the mouse has to do in a time span: flicks, and Field (sky) tasks that move or can be
    /// held at one place.
    /// </summary>
    public sealed class CoachingMouseContext
    {
        /// <summary>
        /// Part of the memory key and of the pattern match key: changing its format orphans learned
        /// entries and catalog windows.
        /// </summary>
        public string Key { get; private set; } = "";
        public bool Flick { get; private set; }
        public bool Field { get; private set; }
        public bool FixedField { get; private set; }
        public string Advice { get; private set; } = "";
        public string ShortAdvice { get; private set; } = "";

        /// <summary>
        /// Notes overlapping [start, end] count; order lists the notes by start time, so the scan
        /// stops at the first note after end. A Field is fixed when one position lies inside every
        /// Field note of the span, from start to end.
        /// </summary>
        public static CoachingMouseContext Analyze(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, double start, double end)
        {
            var context = new CoachingMouseContext();
            float low = float.NegativeInfinity, high = float.PositiveInfinity;
            if (notes != null && order != null)
                foreach (int i in order)
                {
                    PracticeNote n = notes[i];
                    if (n.Start > end) break;
                    if (Math.Max(n.Start, n.End) < start) continue;
                    if (n.Kind == PracticeNoteKind.Flick) { context.Flick = true; continue; }
                    if (!CoachingPatterns.SkyInput(n)) continue;
                    context.Field = true;
                    low = Math.Max(low, Math.Max(n.Lane - n.Width * 0.5f, n.EndLane - n.EndWidth * 0.5f));
                    high = Math.Min(high, Math.Min(n.Lane + n.Width * 0.5f, n.EndLane + n.EndWidth * 0.5f));
                }
            context.FixedField = context.Field && low <= high;
            context.Key = "m" + (context.Flick ? "f" : "") + (context.Field ? context.FixedField ? "s" : "v" : "") + (context.Flick || context.Field ? "" : "0");
            if (!context.Flick && !context.Field)
            {
                context.Advice = "本段及衔接未发现天键；先核对键位，再考虑双手分工。";
                context.ShortAdvice = "未见天键，双手方案仍需核对键位与衔接。";
            }
            else if (!context.Flick && context.FixedField)
            {
                context.Advice = "空域有共同停留位置；先核对进出段的鼠标衔接，再考虑借用右手。";
                context.ShortAdvice = "空域可固定停留，借右手前先练鼠标接回。";
            }
            else
            {
                context.Advice = "本段连同前后衔接需要鼠标，先按左手键盘、右手鼠标练。";
                context.ShortAdvice = "右手需顾鼠标，地键先按左手方案练。";
            }
            return context;
        }
    }

    /// <summary>
    /// The keyboard holds of a time span: how many, and how many run at once at most.
    /// </summary>
    public sealed class CoachingHoldContext
    {
        /// <summary>
        /// Part of the memory key and of the pattern match key: "h" with the hold count and the most
        /// concurrent, each capped at 2.
        /// </summary>
        public string Key { get; private set; } = "";

        public static CoachingHoldContext Analyze(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, double start, double end)
        {
            var spans = new List<(double Start, double End)>();
            if (notes != null && order != null)
                foreach (int i in order)
                {
                    PracticeNote n = notes[i];
                    // order lists the notes by start time.
                    if (n.Start > end) break;
                    if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n) && n.End >= start)
                        spans.Add((n.Start, n.End));
                }
            int concurrent = 0;
            foreach (var span in spans)
            {
                int at = 0;
                foreach (var other in spans) if (other.Start <= span.Start && other.End > span.Start) at++;
                concurrent = Math.Max(concurrent, at);
            }
            return new CoachingHoldContext { Key = "h" + Math.Min(2, spans.Count) + Math.Min(2, concurrent) };
        }
    }

    /// <summary>
    /// The situation a note is played in: its input type, the keyboard holds running under it and
    /// the Field task at that moment.
    /// </summary>
    public static class CoachingScenario
    {
        static (int Held, string Field, int Chord) Around(IReadOnlyList<PracticeNote> notes, PracticeNote note)
        {
            int held = 0, chord = 0;
            string field = "0";
            foreach (PracticeNote n in notes)
            {
                if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n) && n.Start < note.Start - 0.025 && n.End > note.Start)
                    held |= CoachingConstraints.KeyboardMask(n);
                if (Math.Abs(n.Start - note.Start) <= 0.025) chord |= CoachingConstraints.KeyboardMask(n);
                // A Field running at the note's time is fixed when it keeps its place, moving otherwise.
                if (CoachingPatterns.SkyInput(n) && n.Kind != PracticeNoteKind.Flick && n.Start <= note.Start && n.End > note.Start)
                    field = field == "v" || n.Lane != n.EndLane || n.Width != n.EndWidth ? "v" : "s";
            }
            return (held, field, chord);
        }

        static bool Valid(IReadOnlyList<PracticeNote> notes, int noteIndex) =>
            notes != null && noteIndex >= 0 && noteIndex < notes.Count && double.IsFinite(notes[noteIndex].Start);

        /// <summary>
        /// Equal strings mean the same input type, the same held-object structure and the same
        /// Field task; null when there is no note.
        /// </summary>
        public static string? DiscreteContext(IReadOnlyList<PracticeNote> notes, int noteIndex)
        {
            if (!Valid(notes, noteIndex)) return null;
            var around = Around(notes, notes[noteIndex]);
            return CoachingPatterns.InputGroup(notes[noteIndex]) + "/h" + CoachingConstraints.Count(around.Held) + "/" + around.Field;
        }

        /// <summary>
        /// "s1:INPUT-FIELD:HELD:CHORD" with the held keys as a hexadecimal key mask, and the chord's
        /// key mask (hexadecimal) only when the note is pressed with other keys. Null for -1 or a
        /// missing note.
        /// </summary>
        public static string? At(IReadOnlyList<PracticeNote> notes, int noteIndex)
        {
            if (!Valid(notes, noteIndex)) return null;
            var around = Around(notes, notes[noteIndex]);
            bool chord = (around.Chord & (around.Chord - 1)) != 0;
            return "s1:" + CoachingPatterns.InputGroup(notes[noteIndex]) + "-" + around.Field + ":" +
                around.Held.ToString("x", CultureInfo.InvariantCulture) + ":" + (chord ? around.Chord.ToString("x", CultureInfo.InvariantCulture) : "");
        }
    }
}
