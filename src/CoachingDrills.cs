/*
 * Turns one missed note into practice advice by filling in the fields of a CoachingPatternDetail.
 * Apply collects the focus note's neighbours and keyboard long notes held across it, and widens
 * the context window from them. It may rename the pattern, then tries the specific planners in a
 * fixed order before falling back to text chosen by the pattern name. It then appends held-note,
 * constraint, rhythm, task-boundary and mouse advice, and calls BuildRecheck last, because
 * BuildRecheck reads the widened context. Lanes are six-bit masks with one bit per keyboard lane,
 * and the loops that break on Start treat order as ascending by Start.
 */
using System.Globalization;
using System.Collections.Generic;

namespace InFalsusPractice;

public static class CoachingDrills {
    /// <summary>
    /// One input instant in TransitionPlan: Mask is the single-lane mask, or 0 when the note is
    /// wide or other notes were merged into it; Count is how many notes share the instant.
    /// </summary>
    private sealed class Hit { public int Index; public int Mask; public double T; public int Count = 1; }
    /// <summary>
    /// Formats seconds as mm:ss.ff in the invariant culture and clamps negatives to zero, e.g. 75.5
    /// gives "01:15.50" and -1 gives "00:00.00".
    /// </summary>
    private static string Time(double t) => System.TimeSpan.FromSeconds(System.Math.Max(0, t)).ToString(@"mm\:ss\.ff", CultureInfo.InvariantCulture);
    private static string Lane(PracticeNote n) => CoachingPatterns.Position(n);
    /// <summary>
    /// True only for exactly one set bit, because m &amp; (m - 1) clears the lowest bit: 4 &amp; 3
    /// = 0 is true, 6 &amp; 5 = 4 is false, and 0 or negatives fail m &gt; 0.
    /// </summary>
    private static bool Single(int m) => m > 0 && (m & (m - 1)) == 0;
    /// <summary>
    /// Labels a single-lane mask: bit 0 is "L", bit 5 is "R", and bits 1 to 4 are their bit index,
    /// so 8 gives "3"; multi-bit masks, zero and higher bits give "?".
    /// </summary>
    private static string Key(int m) {
        for (int a = 0; a < 6; a++) if (m == 1 << a) return a == 0 ? "L" : a == 5 ? "R" : a.ToString();
        return "?";
    }

    /// <summary>
    /// Mutates d in place: ContextStart/ContextEnd, Name, DisplayName, Drill, ShortDrill, Recheck
    /// and, through helpers, Issue and RecheckStart/RecheckEnd; focus indexes notes, and order
    /// supplies the scan sequence.
    /// </summary>
    public static void Apply(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order,
        int focus, CoachingPatternDetail d) {
        PracticeNote f = notes[focus];
        // Decides whether neighbours are taken from keyboard input or from sky input.
        bool keyboard = CoachingPatterns.KeyboardInput(f);
        var previous = new List<int>(); var next = new List<int>(); var held = new List<int>();
        foreach (int i in order) {
            var n = notes[i];
            // A held note is a keyboard Hold that is not the focus, starts more than 25 ms before
            // the focus and ends more than 25 ms after it, so it is still down at the focus
            // instant.
            if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n)
                    && i != focus && n.Start < f.Start - .025 && n.End > f.Start + .025) held.Add(i);
            if ((keyboard ? CoachingPatterns.KeyboardInput(n) : CoachingPatterns.SkyInput(n)) && i != focus) {
                // A long note that covers this instant is not another chord member.
                if (n.Kind == PracticeNoteKind.Hold && n.Start < f.Start - .025 && n.End > f.Start + .025) continue;
                // previous keeps every earlier note, so its last entry is the nearest; next keeps
                // only the first two later ones; notes within ±25 ms of the focus join neither
                // list.
                if (n.Start < f.Start - .025) previous.Add(i);
                else if (n.Start > f.Start + .025 && next.Count < 2) next.Add(i);
            }
        }
        // The nearest earlier and the nearest later neighbour, or -1 when there is none.
        int prev = previous.Count > 0 ? previous[previous.Count - 1] : -1;
        int nextNote = next.Count > 0 ? next[0] : -1;
        // A neighbour widens the context only if it lies within 2 s: for a focus at 10.0, a
        // previous note at 8.5 pulls ContextStart to 8.5, while one at 7.9 is ignored.
        if (prev >= 0 && f.Start - notes[prev].Start <= 2) d.ContextStart = System.Math.Min(d.ContextStart, notes[prev].Start);
        // The gap to the next note is measured from the focus end, so a long focus counts from its
        // tail, and the context then reaches that note's own end.
        if (nextNote >= 0 && notes[nextNote].Start - System.Math.Max(f.Start, f.End) <= 2)
            d.ContextEnd = System.Math.Max(d.ContextEnd, System.Math.Max(notes[nextNote].Start, notes[nextNote].End));
        // Held notes always widen the context to their full span, however long they are.
        foreach (int h in held) {
            d.ContextStart = System.Math.Min(d.ContextStart, notes[h].Start);
            d.ContextEnd = System.Math.Max(d.ContextEnd, notes[h].End);
        }
        // Only keyboard taps whose current name is one of these three sequence names are
        // re-examined for alternation or stair shapes.
        bool ledTap = keyboard && f.Kind == PracticeNoteKind.Tap &&
                      (d.Name == "顺序衔接" || d.Name == "侧键衔接" || d.Name == "跨轨跳跃");
        if (ledTap) {
            // Keyboard notes within ±0.65 s of the focus, in order sequence.
            var local = new List<int>();
            foreach (int i in order) {
                var n = notes[i];
                if (CoachingPatterns.KeyboardInput(n) && n.Start >= f.Start - .65 && n.Start <= f.Start + .65)
                    local.Add(i);
            }
            // Scans runs of three consecutive local notes that include the focus; all three must
            // be single-lane with both gaps between 25 and 650 ms, and the first run that matches
            // sets the name and stops the scan.
            for (int j = 0; j + 2 < local.Count; j++) {
                int i = local[j]; int i2 = local[j + 1]; int i3 = local[j + 2];
                if (i == focus || i2 == focus || i3 == focus) {
                    int a = CoachingPatterns.KeyboardTapMask(notes[i]);
                    int b = CoachingPatterns.KeyboardTapMask(notes[i2]);
                    int c = CoachingPatterns.KeyboardTapMask(notes[i3]);
                    double t1 = notes[i2].Start - notes[i].Start, t2 = notes[i3].Start - notes[i2].Start;
                    if (Single(a) && Single(b) && Single(c) && t1 >= .025 && t2 >= .025 && t1 <= .65 && t2 <= .65) {
                        // Alternation a, b, a; the side variant is chosen when any of the three
                        // lanes is the edge lane, mask 1 or 32.
                        if (a == c && a != b) {
                            d.Name = a == 1 || c == 32 || b == 1 || b == 32 ? "侧切" : "切"; break;
                        }
                        // Three adjacent lanes stepping one way, e.g. masks 2, 4, 8 or 8, 4, 2;
                        // the faster name is used only when both gaps are at most 0.2 s.
                        if ((b == a * 2 && c == b * 2) || (a == b * 2 && b == c * 2)) {
                            d.Name = t1 <= .2 && t2 <= .2 ? "楼梯" : "普通楼梯"; break;
                        }
                    }
                }
            }
        }
        // With a keyboard note held, the six listed names collapse into one configuration name and
        // any other name gets the prefix; DisplayName is kept equal to Name.
        if (held.Count > 0 && keyboard) {
            d.Name = d.Name == "顺序衔接" || d.Name == "跨轨跳跃" || d.Name == "侧键衔接" ||
                d.Name == "长短键交错" || d.Name == "长键衔接" || d.Name == "天地叠键"
                    ? "锁手配置" : "锁手＋" + d.Name;
            d.DisplayName = d.Name;
        }
        // The ratio text leads both Drill and ShortDrill, and only when RhythmRatio is positive.
        string plan = "", ratio = d.RhythmRatio > 0
            ? "保留长短节奏 " + d.RhythmRatio + ":1。" : "";
        if (keyboard) {
            // The chain holds previous, focus and next, so the loop body runs once and only when
            // both neighbours exist.
            var chain = new List<int>();
            if (prev >= 0) chain.Add(prev); chain.Add(focus);
            if (nextNote >= 0) chain.Add(nextNote);
            for (int j = 0; j + 2 < chain.Count; j++) {
                int a = CoachingPatterns.KeyboardTapMask(notes[chain[j]]),
                    b = CoachingPatterns.KeyboardTapMask(notes[chain[j + 1]]),
                    c = CoachingPatterns.KeyboardTapMask(notes[chain[j + 2]]);
                // Single lane a, then a wide middle that includes a, then a again; the name is set
                // even if no plan text follows.
                if (Single(a) && a == c && !Single(b) && (a & b) != 0) {
                    d.Name = held.Count > 0 ? "锁手＋宽键配置" : "宽键配置"; d.DisplayName = d.Name;
                    // Both ends must still have lane a free of keyboard holds at their own times.
                    if (FreeTapChoices(notes, notes[chain[j]].Start, a) != 0 &&
                            FreeTapChoices(notes, notes[chain[j + 2]].Start, c) != 0) {
                        // outer is the lowest free middle lane other than a, via x & -x: with
                        // choices 0b1110 and a = 2, choices & ~a = 0b1100 and isolating its lowest
                        // bit gives 4.
                        int choices = FreeTapChoices(notes, notes[chain[j + 1]].Start, b),
                            outer = choices & ~a & -(choices & ~a);
                        // The text is offered only when a is also free at the middle, so playing a
                        // three times is possible.
                        if (outer != 0 && (choices & a) != 0)
                            plan = "宽键只需一次输入：可选三连 " + Key(a) + "→" + Key(a) + "→" + Key(a)
                                + "，或切 " + Key(a) + "→" + Key(outer) + "→" + Key(a)
                                + "；选定后连同入口固定练同一解法。";
                    }
                }
            }
        }
        // A Hold or Sky focus lasting more than 40 ms skips the wide-range, transition and anchor
        // planners below.
        bool retained = (f.Kind == PracticeNoteKind.Hold || f.Kind == PracticeNoteKind.Sky)
            && f.End > f.Start + .04;
        if (plan.Length == 0 && keyboard && !retained) {
            string wide = WideRangePlan(notes, focus, prev, nextNote);
            if (wide.Length > 0) plan = wide;
        }
        // Records whether a wide plan was found before the name fallback, so TransitionPlan can
        // replace only fallback text.
        bool handled = plan.Length > 0;
        // The first matching branch wins, so fragments that contain shorter tested fragments are
        // checked before them; the kind and retained branches apply only when no name fragment
        // matched.
        if (plan.Length == 0) {
            if (d.Name.Contains("宽键配置")) plan = "按 " + d.Sequence + " 选择大小键的单次命中位置；先固定每枚宽键选哪轨，再检查失误前后的两次转换。";
            else if (d.Name.Contains("折返楼梯")) plan = "把转向键当作两段的共同支点：按 " + d.Sequence + " 连练，转向键只打一次；重点接住 " + d.FocusPosition + " 处的转换，不把去程末键和回程首键挤在一起。";
            else if (d.Name.Contains("裤衩")) plan = "按 " + d.Sequence + " 分成单键／双押两组；先检查失误侧与另一侧是否同拍，再把单键插回两次双押之间，保留原间隔。";
            else if (d.Name.Contains("三纵夹双押")) plan = "先保留连续三击的轨道节奏，再只在原来的双押拍加入另一轨；复打时检查新增轨是否带跑了后一次连击。";
            else if (d.Name.Contains("切")) plan = "按 " + d.Sequence + " 固定两轨各自的落点；以失误键前一次同轨为起点，跨过换轨后再落回，避免换轨时将两次输入合成同拍。";
            else if (d.Name.Contains("楼梯")) plan = "按 " + d.Sequence + " 逐轨接入；把失误轨及前后各一轨作为一组，检查跨到下一轨时是否漏掉当前轨，最后接上下一组首键。";
            else if (d.Name.Contains("三纵") || d.Name.Contains("子弹") || d.Name.Contains("纵连") || d.Name.Contains("长纵") || d.Name.Contains("连打")) plan = "按 " + d.Sequence + " 数清每次重新按下；只检查失误击与前一击之间是否完成释放，不用延长前一击代替本次输入。";
            else if (f.Kind == PracticeNoteKind.Flick) plan = "对照 " + d.Sequence + "，从上一个鼠标落点接入本次滑动，再接下一次鼠标操作；单独检查换向是否跨过本次要求方向。";
            else if (f.Kind == PracticeNoteKind.Sky) plan = "沿 " + d.Sequence + " 复打整条；把进入空域、路径转向、离开空域分开核对，先定位哪段掉判，再选择对应衔接练习。";
            else if (retained) plan = "复打时分别检查起点、保持过程和尾点；这次记录不能判断哪一步掉判，不要先把问题归因于松手。";
            else if (d.Name == "多押衔接" || d.Name == "天地叠键") plan = "对照 " + d.Sequence + " 核对同拍任务与前后衔接；判定只能定位失误，不能证明某根手指的动作。";
            else plan = "本段轨序：" + d.Sequence + "。当前记录只定位到该落点，尚不足以区分节奏、换轨或操作衔接问题；不据此指定指法。";
        }
        // The transition analysis replaces fallback text for keyboard focuses that are not
        // retained and not named as a wide configuration.
        if (!handled && keyboard && !retained && !d.Name.Contains("宽键配置")) {
            string transition = TransitionPlan(notes, order, focus, d, held);
            if (transition.Length > 0) plan = transition;
        }
        // Applies to a multi-lane keyboard focus under a held note and runs last, so it can
        // override the transition text but not the single-input wide plan.
        if (keyboard && !retained && held.Count > 0 &&
                !Single(CoachingPatterns.KeyboardTapMask(f)) && !plan.StartsWith("宽键只需一次输入")) {
            string anchor = WideAnchorPlan(notes, order, focus, held);
            if (anchor.Length > 0) plan = anchor;
        }
        // Lists the lanes of the held notes as given by CoachingPatterns.Position.
        string heldAdvice = "";
        if (held.Count > 0) {
            var parts = new List<string>();
            foreach (var h in held) parts.Add(Lane(notes[h]));
            heldAdvice = "保持至尾点：" + string.Join("、", parts) + "；只在剩余轨道练上述转换。";
        }
        bool multiLaneHeld = false;
        // Set when any held note covers more than one lane in its KeyboardMask.
        foreach (int h in held) if (!Single(CoachingConstraints.KeyboardMask(notes[h]))) multiLaneHeld = true;
        if (multiLaneHeld) heldAdvice += "宽长条仍是单个持续对象；可先固定一个命中位置保持到尾点，再比较自由轨的进入和返回，不把覆盖轨数当作同时按键数。";
        var constraint = CoachingConstraints.Describe(notes, order, focus);
        // The constraint drill is appended to plan, so it reaches ShortDrill as well.
        if (constraint != null) plan += "可选解法：" + constraint.ShortDrill;
        // Drill adds the held advice and, below, the joint rhythm advice; ShortDrill carries
        // neither.
        d.Drill = ratio + plan + heldAdvice;
        string jointAdvice = CoachingRhythm.JointAdvice(notes, order, focus);
        if (jointAdvice.Length > 0) d.Drill += "\n" + jointAdvice;
        d.ShortDrill = ratio + plan;
        // A sky focus with keyboard holds across it gets the same reminder on both texts.
        if (!keyboard && held.Count > 0) {
            d.Drill += "同时存在地键保持，鼠标操作时也要维持键盘长条。";
            d.ShortDrill += "同时存在地键保持，鼠标操作时也要维持键盘长条。";
        }
        string taskBoundary = TaskBoundaryPlan(notes, f, d);
        if (taskBoundary.Length > 0) { d.Drill += taskBoundary; d.ShortDrill += taskBoundary; }
        // Must follow every context widening above, because BuildRecheck derives its range from
        // ContextStart and ContextEnd.
        d.Recheck = BuildRecheck(notes, order, focus, d);
        // Mouse advice is added only when no task-boundary text already covers the sky task, and
        // only for a flick or a moving field.
        var mouse = CoachingMouseContext.Analyze(notes, order, d.ContextStart, d.ContextEnd);
        if (taskBoundary.Length == 0 && keyboard && (mouse.Flick || (mouse.Field && !mouse.FixedField))) {
            d.Drill += mouse.Advice;
            d.ShortDrill += mouse.ShortAdvice;
        }
        // Suggests lending a hand: keyboard focus, no flick and no moving field in the context,
        // and at least two held notes; it needs the latest sky input ending before the context and
        // the first sky input starting after it.
        if (keyboard && !mouse.Flick && (!mouse.Field || mouse.FixedField) && held.Count >= 2) {
            double beforeEnd = -1; double after = -1;
            foreach (int i in order) {
                if (!CoachingPatterns.SkyInput(notes[i])) continue;
                if (System.Math.Max(notes[i].Start, notes[i].End) < d.ContextStart) beforeEnd = System.Math.Max(beforeEnd, System.Math.Max(notes[i].Start, notes[i].End));
                // The first sky input past the context ends the scan; a missing side is shown with
                // the song-start or song-end label.
                if (notes[i].Start > d.ContextEnd) { after = notes[i].Start; break; }
            }
            string before = beforeEnd >= 0 ? Time(beforeEnd) : "曲首";
            string laterPlayback = after >= 0 ? Time(after) : "曲尾";
            d.Drill += "可尝试借手：从 " + before + " 后准备，" + laterPlayback + " 前接回鼠标；固定空域须先停到覆盖范围，持续长条不可中断。";
        }
    }
    /// <summary>
    /// Clears every lane covered by a keyboard Hold active at time (Start ≤ time &lt; End),
    /// scanning all notes rather than order: choices 0b0110 with such a hold on 0b0010 leaves
    /// 0b0100.
    /// </summary>
    private static int FreeTapChoices(IReadOnlyList<PracticeNote> notes, double time, int choices) {
        foreach (var n in notes)
            if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n) && n.Start <= time && n.End > time)
                choices &= ~CoachingConstraints.KeyboardMask(n);
        return choices;
    }
    /// <summary>
    /// Needs a multi-lane focus between single-lane previous and next notes on the same lane, with
    /// that lane free at both of their times; otherwise returns empty.
    /// </summary>
    private static string WideRangePlan(IReadOnlyList<PracticeNote> notes, int focus, int previous, int next) {
        var note = notes[focus]; int wide = CoachingPatterns.KeyboardTapMask(note);
        if (wide == 0 || Single(wide) || previous < 0 || next < 0) return "";
        int endpoint = CoachingPatterns.KeyboardTapMask(notes[previous]);
        if (!Single(endpoint) || endpoint != CoachingPatterns.KeyboardTapMask(notes[next])
                || FreeTapChoices(notes, notes[previous].Start, endpoint) == 0
                || FreeTapChoices(notes, notes[next].Start, endpoint) == 0) return "";
        int choices = FreeTapChoices(notes, note.Start, wide);
        if (choices == 0) return "";
        int outer = 0, outerHigh = 0;
        // outer is the lowest free lane of the wide note and outerHigh the highest: choices
        // 0b10100 gives 4 and 16.
        for (int m = 1; m <= 32; m <<= 1) if ((choices & m) != 0) { if (outer == 0) outer = m; outerHigh = m; }
        // The fixed lane lies outside the wide note, so routes go through a free outer lane; a
        // second route appears only when two distinct free lanes exist.
        if ((wide & endpoint) == 0) return "前后固定在 " + Key(endpoint) + "，但中间宽键不包含这条轨，不能按成同轨三连。"
            + "可选路线：" + Key(endpoint) + "→" + Key(outer) + "→" + Key(endpoint)
            + (outerHigh != outer ? " / " + Key(endpoint) + "→" + Key(outerHigh) + "→" + Key(endpoint) : "")
            + "；宽键只需一次输入。把进入宽键和返回固定轨分开比较：若宽键稳定而返回仍失误，保留落点选择，改练宽键到下一次固定轨的接回。";
        // The fixed lane is inside the wide note but a hold blocks it at the focus time.
        if ((choices & endpoint) == 0) return "宽键包含前后固定轨，但该轨仍有长条保持，不把重新按下当作默认解法。"
            + "可选路线：" + Key(endpoint) + "→" + Key(outer) + "→" + Key(endpoint) + "；先核对长条尾点与返回固定轨的顺序，不能为点按中断长条。";
        // When the fixed lane is inside the wide note and free, this planner has no text.
        return "";
    }
    /// <summary>
    /// Keyboard focus only; it counts non-flick sky notes active at the focus start and finds the
    /// earliest sky input starting more than 25 ms after the focus and no later than 0.6 s past
    /// ContextEnd; both are needed for text.
    /// </summary>
    private static string TaskBoundaryPlan(IReadOnlyList<PracticeNote> notes, PracticeNote focus, CoachingPatternDetail d) {
        if (!CoachingPatterns.KeyboardInput(focus)) return "";
        int active = 0; PracticeNote next = default; bool found = false;
        foreach (var n in notes) {
            if (!CoachingPatterns.SkyInput(n)) continue;
            if (n.Kind != PracticeNoteKind.Flick && n.Start <= focus.Start && n.End > focus.Start) active++;
            if (n.Start > focus.Start + .025 && n.Start <= d.ContextEnd + .6 && (!found || n.Start < next.Start)) { next = n; found = true; }
        }
        if (active == 0 || !found) return "";
        // The wording depends on whether that next sky input is a flick.
        string task = next.Kind == PracticeNoteKind.Flick ? "Flick" : "空域段起点";
        return "空域仍需维持；把地键出口与后继的 " + task + " 连练，别提前离开鼠标。";
    }
    /// <summary>
    /// Builds hits from keyboard notes between 4.5 s before and 2.5 s after the focus, then tries
    /// these shapes in order and returns the first text: return chord, re-entry after a silent
    /// beat, side cut around a double, switching holds, near a hold tail, turnaround stair, and
    /// cut.
    /// </summary>
    private static string TransitionPlan(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order,
            int focus, CoachingPatternDetail d, List<int> held) {
        double time = notes[focus].Start;
        var hits = new List<Hit>(32);
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start < time - 4.5) continue;
            if (n.Start > time + 2.5) break;
            if (!CoachingPatterns.KeyboardInput(n)) continue;
            int mask = CoachingPatterns.KeyboardTapMask(n);
            // A note within 25 ms of the last hit's first time merges into it, and the merged Mask
            // becomes 0 so chords never match the single-lane shapes.
            if (hits.Count > 0 && n.Start - hits[hits.Count - 1].T < .025) {
                hits[hits.Count - 1].Count++;
                hits[hits.Count - 1].Mask = 0;
                continue;
            }
            hits.Add(new Hit { Index = i, Mask = Single(mask) ? mask : 0, T = n.Start });
            // Gives up with empty text once more than 128 hits are collected.
            if (hits.Count > 128) return "";
        }
        // Checked before the focus hit is located, because this shape needs the focus to be part
        // of a chord, which would make its hit Mask 0.
        string returnChord = ReturnChordPlan(notes, order, focus, d);
        if (returnChord.Length > 0) return returnChord;
        // The focus must be its own single-lane hit that merged with nothing.
        int m = hits.FindIndex(h => h.Index == focus && h.Mask != 0 && h.Count == 1);
        if (m < 0) return "";
        // Grows a run of same-lane hits outward from the focus while each gap is at most 1.25 s.
        int start = m, end = m, wide = hits[m].Mask;
        while (start > 0 && hits[start - 1].Mask == wide && hits[start].T - hits[start - 1].T <= 1.25) start--;
        while (end + 1 < hits.Count && hits[end + 1].Mask == wide && hits[end + 1].T - hits[end].T <= 1.25) end++;
        // Needs at least seven hits in the run, with the focus on neither end.
        if (end - start >= 6 && m > start && m < end) {
            var gaps = new List<double>();
            for (int i = start + 1; i <= end; i++) gaps.Add(hits[i].T - hits[i - 1].T);
            gaps.Sort();
            // tap is the median gap, the upper middle one for an even count; the run is regular
            // when tap is 70 to 650 ms and every gap is within 3% of one or two taps.
            double tap = gaps[gaps.Count / 2];
            int silent = 0;
            bool regular = tap >= .07 && tap <= .65;
            for (int i = start + 1; i <= end; i++) {
                double ratio = (hits[i].T - hits[i - 1].T) / tap;
                if (System.Math.Abs(ratio - 2) <= .03) silent++;
                else if (System.Math.Abs(ratio - 1) > .03) regular = false;
            }
            // Needs at least two doubled gaps, a doubled gap just before the focus and a single
            // one just after: with tap 0.2 and gaps 0.2, 0.2, 0.4, 0.2, 0.4, 0.2, silent is 2.
            if (regular && silent >= 2 && System.Math.Abs((hits[m].T - hits[m - 1].T) / tap - 2) <= .03
                    && System.Math.Abs((hits[m + 1].T - time) / tap - 1) <= .03) {
                return "失误在空拍后的重新进入。空拍只在心里数、不按键，再把首击与第二击成组；若首击稳了而第二击仍错，就重点练组内间隔。";
            }
        }
        // Windows of four hits that start up to three hits before the focus and contain it: side
        // lane (mask 1 or 32), the same inner lane twice, then the same side lane again.
        for (int j = System.Math.Max(0, m - 3); j + 3 < hits.Count && j <= m; j++) {
            var a = hits[j]; var b = hits[j + 1]; var c = hits[j + 2]; var e = hits[j + 3];
            if (a.Mask != 1 && a.Mask != 32) continue;
            if (b.Mask == 0 || b.Mask == 1 || b.Mask == 32 || b.Mask != c.Mask || e.Mask != a.Mask) continue;
            double first = b.T - a.T, middle = c.T - b.T, last = e.T - c.T;
            // The first gap must be 50 to 300 ms, the last within 10% of it and the middle within
            // 10% of twice it, e.g. 0.1, 0.2, 0.1.
            if (first < .05 || first > .3 || System.Math.Abs(last / first - 1) > .1
                    || System.Math.Abs(middle / first - 2) > .1) continue;
            // Changes DisplayName only, and keeps the prefix when Name already starts with it.
            d.DisplayName = (d.Name.StartsWith("锁手") ? "锁手＋" : "") + "侧切夹二连";
            return "侧切中间有 " + Key(b.Mask) + " 轨二连，中间间隔更长。可选分组："
                + "按 " + Key(a.Mask) + "→" + Key(b.Mask) + " ／ " + Key(c.Mask) + "→" + Key(e.Mask)
                + " 分成两对，中间保留较长间隔；也可用中间两次同轨输入作锚点，把侧轨分别接在两端。"
                + "若中间第二击仍偏早，重点练两对之间的长间隔。";
        }
        // The keyboard hold, started more than 25 ms before the focus, whose end lies nearest the
        // focus and less than 0.201 s away; holds that ended just before the focus qualify too.
        int heldNote = -1; double best = .201;
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start > time) break;
            if (n.Kind != PracticeNoteKind.Hold || !CoachingPatterns.KeyboardInput(n) || n.Start >= time - .025) continue;
            double distance = System.Math.Abs(n.End - time);
            if (distance < best) { heldNote = i; best = distance; }
        }
        // The first keyboard hold starting 25 to 400 ms after the focus, searched only when a
        // nearby tail exists.
        int nextHold = -1;
        if (heldNote >= 0) foreach (int i in order) {
            var n = notes[i];
            if (n.Start <= time + .025) continue;
            if (n.Start > time + .4) break;
            if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n)) { nextHold = i; break; }
        }
        if (nextHold >= 0) {
            var releasing = notes[heldNote]; var starting = notes[nextHold];
            return "失误夹在换长条之间："
                + Lane(releasing) + " 松接 → 点按 → " + Lane(starting)
                + " 起按。把点按与新长条起按成组，保持先后；也可把旧尾点单独作提示。"
                + "比较点按和新长条；若长条更不稳，换用另一种分组。";
        }
        // Only a nearby tail, with no new hold after it.
        if (heldNote >= 0) {
            var n = notes[heldNote];
            return "失误靠近 " + Lane(n) + " 尾点；先区分保持中和松接时。"
                + "可选练法：先比较同段中长条仍持续时的自由轨动作，再把练习入口移到该长条起点之前，"
                + "观察错误是否只在尾点附近出现。若只在松接时出现，就把尾点当作独立提示，"
                + "保留自由轨原来的节奏分组；若保持阶段也同样失误，则先练自由轨配置。"
                + "长条最差判定本身不能证明松早或松晚。";
        }
        // Five consecutive single-lane hits with gaps of at most 0.65 s, mirrored and stepping
        // across adjacent lanes, e.g. 1, 2, 4, 2, 1; windows start up to four hits before the
        // focus and contain it.
        for (int c = System.Math.Max(0, m - 4); c + 4 < hits.Count && c <= m; c++) {
            bool structural = true; int[] v = new int[5];
            for (int i = 0; i < 5; i++) { v[i] = hits[c + i].Mask; if (v[i] == 0) structural = false;
                if (i > 0 && hits[c + i].T - hits[c + i - 1].T > .65) structural = false; }
            if (!structural || v[0] != v[4] || v[1] != v[3] || v[0] == v[2] ||
                    (v[1] != v[0] * 2 || v[2] != v[1] * 2) && (v[0] != v[1] * 2 || v[1] != v[2] * 2)) continue;
            // turn is the focus position in the five: 0 and 1 are outbound and skipped, 2 is the
            // turn key, and 3 and 4 are the return keys.
            int turn = m - c; if (turn < 2) continue;
            string high = Key(v[2]), tail = Key(v[3]);
            return "去程：" + Key(v[0]) + "→" + Key(v[1]) + "→" + high + "；回程：" + high + "→" + tail + "→" + Key(v[4])
                + "。这次失误位于折返的" + (turn == 2 ? "转向键" : turn == 3 ? "回程第一键" : "回程第二键")
                + "。可选分组：把去程和回程分开记，但 " + high + " 只算一次；或把 "
                + Key(v[1]) + "→" + high + "→" + tail + " 当作跨转向的三击组，练习入口保留去程。"
                + "比较两种分组后的转向键与回程首键；若只改善回程，就保留跨转向分组，别把整个楼梯都当成速度不足。";
        }
        // Single-lane hits a, b, a with b different, both gaps at most 0.65 s and differing by at
        // most 12% of the smaller: 0.20 and 0.22 pass, since 0.02 ≤ 0.024.
        for (int j = System.Math.Max(0, m - 2); j + 2 < hits.Count && j <= m; j++) {
            var a = hits[j]; var b = hits[j + 1]; var c = hits[j + 2];
            if (a.Mask == 0 || b.Mask == 0 || a.Mask != c.Mask || a.Mask == b.Mask) continue;
            double d1 = b.T - a.T, d2 = c.T - b.T;
            if (d1 > .65 || d2 > .65 || System.Math.Abs(d1 - d2) > System.Math.Min(d1, d2) * .12) continue;
            string outer = Key(a.Mask), overlap = Key(b.Mask);
            return "本次落在 " + outer + "→" + overlap + "→" + outer + " 的"
                + (m == j ? "入口" : m == j + 1 ? "换轨键" : "回落键")
                + "。可选解法：用 " + outer + " 的两次落点作为节奏锚点，把 " + overlap + " 放在中间；"
                + "也可按换轨成对分组，但下一组仍接原来的回落键。"
                + "先比较换轨键和回落键的判定：若中间键稳定而回落出错，重点练返回衔接；"
                + "若两者一起偏移，检查入口分组。";
        }
        return "";
    }
    /// <summary>
    /// Scans keyboard notes from 2.5 s before to 25 ms after the focus; notes within 25 ms of it
    /// must be exactly two distinct single lanes, and at least four earlier notes must exist.
    /// </summary>
    private static string ReturnChordPlan(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order,
            int focus, CoachingPatternDetail d) {
        double time = notes[focus].Start;
        int chord = 0, chordCount = 0;
        var before = new List<int>();
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start < time - 2.5) continue;
            if (n.Start > time + .025) break;
            if (!CoachingPatterns.KeyboardInput(n)) continue;
            if (System.Math.Abs(n.Start - time) < .025) {
                int mask = CoachingPatterns.KeyboardTapMask(n);
                if (!Single(mask) || (chord & mask) != 0) return "";
                chord |= mask; chordCount++;
            } else before.Add(i);
        }
        if (chordCount != 2 || before.Count < 4) return "";
        var lead = before.GetRange(before.Count - 4, 4);
        var v = new int[4];
        for (int i = 0; i < 4; i++) {
            v[i] = CoachingPatterns.KeyboardTapMask(notes[lead[i]]);
            if (!Single(v[i])) return "";
            // Each of the last four lead notes must be single-lane, with gaps of 25 to 650 ms.
            if (i > 0 && notes[lead[i]].Start - notes[lead[i - 1]].Start is < .025 or > .65) return "";
        }
        int a = v[0], b = v[1], c = v[2];
        // The lead must step a, b, c across adjacent lanes, return to b, and end in the chord a |
        // c: masks 2, 4, 8, 4 followed by chord 10.
        if (v[3] != b || chord != (a | c) || (b != a * 2 || c != b * 2) && (a != b * 2 || b != c * 2)) return "";
        // aim is the turn-back gap from c to b, and back is the gap from that return note to the
        // chord, which must be at most 0.65 s.
        double aim = notes[lead[3]].Start - notes[lead[2]].Start;
        double back = time - notes[lead[3]].Start;
        if (back > .65) return "";
        string endpoints = "[" + Key(System.Math.Min(a, c)) + "+" + Key(System.Math.Max(a, c)) + "]";
        // DisplayName keeps the prefix when Name has it, and Issue is overwritten whichever way
        // the check below goes.
        d.DisplayName = (d.Name.StartsWith("锁手") ? "锁手＋" : "") + "折返接双押";
        string result = "失误位于折返后的 " + endpoints + " 双押收尾。";
        int chordEarly = 0;
        // Counts recorded mistakes at the chord instant timed early; exactly two means both chord
        // notes were early.
        foreach (var other in d.Mistakes)
            if (System.Math.Abs(other.Start - time) < .025 && other.TimingDirection < 0) chordEarly++;
        d.Issue = chordEarly == 2 ? "折返收尾双押偏早" : "折返收尾双押失误";
        if (chordEarly == 2)
            result += "这次双押两枚都偏早，优先核查收尾拍的进入。";
        // When back is about twice aim, e.g. aim 0.15 and back 0.30, the advice adds a silent
        // pulse; otherwise it suggests grouping.
        if (System.Math.Abs(back / aim - 2) < .08)
            result += "可选练法：在返回键后心里补一个等分脉冲但不按键，再落双押；或把双押当作下一组的重音，避免沿用转向处的短间隔。";
        else result += "可选练法：将返回键与双押单独成组，再带上完整去程；比较双押收尾与转向处的判定，不将两处混为一种失误。";
        return result;
    }
    /// <summary>
    /// Takes the nearest keyboard tap before the focus and the first after it within ±2 s; any
    /// other tap within 25 ms of the focus cancels the plan.
    /// </summary>
    private static string WideAnchorPlan(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order,
            int focus, List<int> held) {
        double time = notes[focus].Start;
        int before = -1, after = -1;
        foreach (int i in order) {
            if (notes[i].Start < time - 2) continue;
            if (notes[i].Start > time + 2) break;
            if (!CoachingPatterns.KeyboardInput(notes[i]) || notes[i].Kind != PracticeNoteKind.Tap || i == focus) continue;
            if (System.Math.Abs(notes[i].Start - time) < .025) return "";
            if (notes[i].Start < time) before = i;
            else if (after < 0) after = i;
        }
        if (before < 0 || after < 0) return "";
        bool passesLed = false;
        // Needs a held note that ends after the focus and more than 25 ms before the following
        // tap.
        foreach (int h in held) if (notes[h].End > time && notes[h].End < notes[after].Start - .025) passesLed = true;
        if (!passesLed) return "";
        // Shared lanes of the three taps, minus the lanes of any keyboard hold that overlaps the
        // span between the outer taps.
        int lanes = CoachingPatterns.KeyboardTapMask(notes[focus])
            & CoachingPatterns.KeyboardTapMask(notes[before]) & CoachingPatterns.KeyboardTapMask(notes[after]);
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start > notes[after].Start) break;
            if (n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n) &&
                n.End > notes[before].Start && n.Start < notes[after].Start)
                lanes &= ~CoachingConstraints.KeyboardMask(n);
        }
        if (lanes == 0) return "";
        var parts = new List<string>();
        for (int m = 1; m <= 32; m <<= 1) if ((lanes & m) != 0) parts.Add(Key(m));
        string list = string.Join(" / ", parts);
        return "前后这三枚点按有共同可选轨道：" + list + "；选一轨完成三次点按。长条照常保持；比较松手前后的点按，只在保持中失误时再调整持键分配。";
    }
    /// <summary>
    /// Computes the practice range, stores it in RecheckStart and RecheckEnd, and returns the
    /// recheck text; with non-finite focus or context times it returns empty and leaves both fields
    /// unchanged.
    /// </summary>
    private static string BuildRecheck(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order,
            int focus, CoachingPatternDetail d) {
        // A retained range is a keyboard Hold or a Sky with finite times lasting more than 40 ms.
        bool IsRetainedRange(PracticeNote note) =>
            double.IsFinite(note.Start) && double.IsFinite(note.End) && note.End - note.Start > .04
            && (note.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(note) || note.Kind == PracticeNoteKind.Sky);
        var f = notes[focus];
        double focusTime = f.Start;
        if (!double.IsFinite(focusTime) || !double.IsFinite(f.End)
                || !double.IsFinite(d.ContextStart) || !double.IsFinite(d.ContextEnd)) return "";
        // Starts from the context and the focus span, clamped to zero or later.
        double start = System.Math.Max(0, System.Math.Min(d.ContextStart, focusTime));
        double end = System.Math.Max(d.ContextEnd, System.Math.Max(focusTime, f.End));
        bool hold = false, sky = false;
        // Keyboard holds or skies that begin by the focus, last more than 40 ms and are still
        // active after it extend the range and set the hold and sky flags.
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start > focusTime) break;
            if (!double.IsFinite(n.Start) || !double.IsFinite(n.End) || n.End <= focusTime || n.End - n.Start <= .04) continue;
            bool keyboardHold = n.Kind == PracticeNoteKind.Hold && CoachingPatterns.KeyboardInput(n);
            bool skyHold = n.Kind == PracticeNoteKind.Sky;
            if (!keyboardHold && !skyHold) continue;
            hold |= keyboardHold; sky |= skyHold;
            start = System.Math.Max(0, System.Math.Min(start, n.Start));
            end = System.Math.Max(end, n.End);
        }
        // prior is the latest keyboard or flick note starting more than 25 ms before start, and
        // after is the first starting more than 25 ms past end; each is pulled in only within 2 s,
        // and after adds its end and, if it is a Hold, the hold flag.
        double prior = -1, after = double.PositiveInfinity; double afterEnd = 0; bool afterLong = false;
        foreach (int i in order) {
            var n = notes[i];
            if (!double.IsFinite(n.Start)) continue;
            if (!CoachingPatterns.KeyboardInput(n) && n.Kind != PracticeNoteKind.Flick) continue;
            if (n.Start < start - .025) prior = System.Math.Max(prior, n.Start);
            if (n.Start > end + .025 && double.IsFinite(n.End)) { after = n.Start; afterEnd = System.Math.Max(n.Start, n.End);
                afterLong = n.Kind == PracticeNoteKind.Hold; break; }
        }
        if (prior >= 0 && start - prior <= 2) start = prior;
        if (double.IsFinite(after) && after - end <= 2) { end = afterEnd; hold |= afterLong; }
        // A backward pass pulls start back to retained ranges that overlap [start, end).
        for (int i = order.Count - 1; i >= 0; i--) {
            var n = notes[order[i]];
            if (!IsRetainedRange(n) || n.Start >= end || n.End <= start) continue;
            start = System.Math.Max(0, System.Math.Min(start, n.Start));
        }
        // The forward pass uses the growing end both to break and to test overlap, so chains of
        // overlapping long notes keep extending the range.
        foreach (int i in order) {
            var n = notes[i];
            if (n.Start > end) break;
            if (!IsRetainedRange(n) || n.Start >= end || n.End <= start) continue;
            end = System.Math.Max(end, n.End);
            hold |= n.Kind == PracticeNoteKind.Hold;
            sky |= n.Kind == PracticeNoteKind.Sky;
        }
        d.RecheckStart = start; d.RecheckEnd = end;
        string result = "练习范围：" + Time(start) + "–" + Time(end) + "。";
        double earliest = double.PositiveInfinity; bool requiresFullNote = false;
        // earliest is the first Tap or Flick mistake graded SmallExact, Near or Break that starts
        // inside the range; a Hold or Sky mistake overlapping the range sets requiresFullNote
        // instead.
        foreach (var mistake in d.Mistakes) {
            if (mistake == null || mistake.NoteIndex < 0 || mistake.NoteIndex >= notes.Count) continue;
            if (mistake.Grade != CoachingGrade.SmallExact && mistake.Grade != CoachingGrade.Near && mistake.Grade != CoachingGrade.Break) continue;
            var mistakeNote = notes[mistake.NoteIndex];
            if (!double.IsFinite(mistakeNote.Start) || !double.IsFinite(mistakeNote.End) || mistakeNote.End < mistakeNote.Start) continue;
            if (mistakeNote.Start > end || mistakeNote.End < start) continue;
            if (mistakeNote.Kind == PracticeNoteKind.Hold || mistakeNote.Kind == PracticeNoteKind.Sky) { requiresFullNote = true; continue; }
            if (mistakeNote.Start < start) continue;
            if (mistakeNote.Kind != PracticeNoteKind.Tap && mistakeNote.Kind != PracticeNoteKind.Flick) continue;
            earliest = System.Math.Min(earliest, mistakeNote.Start);
        }
        if (double.IsFinite(earliest)) result += "\n先练 " + Time(earliest) + " 附近的失误处。";
        if (requiresFullNote) result += "\n这次还有长条或空域失误，记得练完整条。";
        if (double.IsFinite(earliest) || requiresFullNote) result += "\n每次只试一种练法。前后更容易错，就换回原来的练法。";
        if (hold) result += "\n长条一直按到尾，按别的键时别提前松手。";
        if (sky) result += "\n鼠标跟完空域，地键没音符时也别挪开。";
        // Timed mistakes: one per note index, short keyboard taps inside the range, graded
        // SmallExact or Near, with direction -1 or 1.
        var timed = new System.Collections.Generic.List<CoachingMistake>();
        var seen = new System.Collections.Generic.HashSet<int>();
        foreach (var mistake in d.Mistakes) {
            if (mistake == null || mistake.NoteIndex < 0 || mistake.NoteIndex >= notes.Count || !seen.Add(mistake.NoteIndex)) continue;
            var timedNote = notes[mistake.NoteIndex];
            if (timedNote.Kind != PracticeNoteKind.Tap || !CoachingPatterns.KeyboardInput(timedNote)
                    || !double.IsFinite(timedNote.Start) || !double.IsFinite(timedNote.End) || timedNote.Start < start || timedNote.Start > end
                    || timedNote.End < timedNote.Start || timedNote.End - timedNote.Start > .04) continue;
            if ((mistake.Grade == CoachingGrade.SmallExact || mistake.Grade == CoachingGrade.Near) &&
                    (mistake.TimingDirection == -1 || mistake.TimingDirection == 1)) timed.Add(mistake);
        }
        // Sorted by time; mistakes within 25 ms of a group's first time form one instant, which
        // counts once as early and/or late, so a chord with one early and one late note adds to
        // both counts.
        timed.Sort((a, b) => notes[a.NoteIndex].Start.CompareTo(notes[b.NoteIndex].Start));
        int runEarly = 0, runLate = 0; double previous = double.NegativeInfinity; int signs = 0;
        void Close() { if ((signs & 1) != 0) runEarly++; if ((signs & 2) != 0) runLate++; }
        foreach (var mistake in timed) {
            double when = notes[mistake.NoteIndex].Start;
            if (when - previous >= .025) { Close(); previous = when; signs = 0; }
            signs |= mistake.TimingDirection < 0 ? 1 : 2;
        }
        Close();
        // Two or more early instants with no late one, or the reverse, give a one-sided message;
        // any mix gives the mixed message.
        if (runEarly >= 2 && runLate == 0)
            result += "\n这段有几下按早了。留意第一下有没有抢拍，后面有没有越打越急；先别急着调延迟。";
        else if (runLate >= 2 && runEarly == 0)
            result += "\n这段有几下按晚了。留意第一下有没有跟上节拍，后面有没有拖拍；先别急着调延迟。";
        else if (runEarly > 0 && runLate > 0)
            result += "\n这段有早也有晚。把常错的几下分开练，别整段一起提前或推后。";
        result += "\n最后用原速，把前后几拍连起来打。";
        return result;
    }
}
