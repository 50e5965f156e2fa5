/*
 * Turns a practice segment and its judged errors into a description of the mistake pattern.
 * Describe keeps graded errors at normal rate inside the segment and picks the most severe,
 * earliest one as the focus. It groups nearby notes of the same input family into steps, then
 * tries classifiers in a fixed order: sky and flick patterns, long-hold crossings, tap motifs,
 * fold stairs, rolls and stairs, same-lane streams, alternation and jumps. Constraint and rhythm
 * analysis can then override or prefix the result before drills, mouse and hold context fill in
 * the rest. Several loops assume `order` lists note indices sorted by Start.
 */
using System.Collections.Generic;
using System;
using System.Globalization;

namespace InFalsusPractice {
    public static class CoachingPatterns {
        /// <summary>
        /// Time thresholds in the same units as note Start: ChordGap merges near-simultaneous notes
        /// into one step, FastRollGap bounds roll and stair spacing, and NearbyGap bounds fold,
        /// stream and jump spacing.
        /// </summary>
        const double ChordGap = 0.025, FastRollGap = 0.200, NearbyGap = 0.320;
        /// <summary>
        /// Taps and holds on the floor or side surfaces count as keyboard input; flicks and sky
        /// notes never do.
        /// </summary>
        internal static bool KeyboardInput(PracticeNote n) { return (n.Kind == PracticeNoteKind.Tap || n.Kind == PracticeNoteKind.Hold) && (n.Surface == PracticeNoteSurface.Floor || n.Surface == PracticeNoteSurface.Side); }
        /// <summary>
        /// An Air-surface flick also passes this test, which is why InputGroup checks for Flick
        /// before it checks sky input.
        /// </summary>
        internal static bool SkyInput(PracticeNote n) { return n.Kind == PracticeNoteKind.Sky || n.Surface == PracticeNoteSurface.Air; }
        internal static string InputGroup(PracticeNote n) { return KeyboardInput(n) ? "keyboard" : n.Kind == PracticeNoteKind.Flick ? "flick" : SkyInput(n) ? "field" : "unknown"; }
        /// <summary>
        /// Only taps yield a key mask; holds and every other kind give 0, so callers can treat 0 as
        /// "no tap keys".
        /// </summary>
        internal static int KeyboardTapMask(PracticeNote n) { return n.Kind != PracticeNoteKind.Tap ? 0 : CoachingConstraints.KeyboardMask(n); }
        /// <summary>
        /// A group of notes whose starts fall within ChordGap of the group's first note. Time is
        /// that first note's start, Notes holds indices into the notes list, and Lane is meaningful
        /// only when Single is true.
        /// </summary>
        class Step {
            public double Time;
            public int Lane;
            public bool Single;
            public readonly List<int> Notes = new List<int>(2);
        }
        /// <summary>
        /// Result of a sky or tap classifier. Rate is hits per unit time, taken from the tightest
        /// interval or one flick-to-flick gap, or 0 when not measured. Count is the run length for
        /// tap runs.
        /// </summary>
        class TapMotif {
            public string Name, Sequence, Role;
            public double Start, End, Rate;
            public int Count;
        }
        /// <summary>
        /// Returns an empty detail on bad or empty input. Otherwise it fills mistakes, focus and
        /// context bounds, a name, a sequence, a role and a match key for the most severe error in
        /// order[offset..offset+count).
        /// </summary>
        public static CoachingPatternDetail Describe(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, int offset, int count, IReadOnlyList<CoachingEvent> errors) {
            var detail = new CoachingPatternDetail();
            // The offset check guarantees the whole segment lies inside order, so later indexing
            // with offset+count-1 stays in range.
            if (notes == null || order == null || errors == null || errors.Count == 0 || count < 1 || offset < 0 || offset > order.Count - count) return detail;
            var focused = new HashSet<int>();
            for (int i = offset; i < offset + count; i++) focused.Add(order[i]);
            CoachingEvent major = null; int majorNote = -1;
            foreach (var judgement in errors) {
                // Ungraded, unknown or flagged judgements are skipped, and so is any judgement
                // whose rate is not within 0.001 of 1.0.
                if (judgement == null || !focused.Contains(judgement.NoteIndex) || judgement.Grade == CoachingGrade.None || judgement.Grade == CoachingGrade.Unknown || judgement.Flags != CoachingFlags.None || !double.IsFinite(judgement.Rate) || Math.Abs(judgement.Rate - 1.0) > 0.001) continue;
                // Ordinal is the 1-based position of the note inside the segment; for example,
                // order[offset+2] gives 3.
                int ordinal = 0; for (int i = offset; i < offset + count; i++) if (order[i] == judgement.NoteIndex) { ordinal = i - offset + 1; break; }
                var failed = notes[judgement.NoteIndex];
                detail.Mistakes.Add(new CoachingMistake {
                    NoteIndex=judgement.NoteIndex, Ordinal=ordinal, Start=failed.Start, End=Math.Max(failed.Start,failed.End),
                    Position=Position(failed), Grade=judgement.Grade,
                    TimingDirection=failed.Kind == PracticeNoteKind.Tap ? judgement.TimingDirection : 0
                });
                // Higher severity wins; equal severity goes to the note that starts earlier, so
                // the first Break in time becomes the focus.
                if (major == null || Severity(judgement.Grade) > Severity(major.Grade) || Severity(judgement.Grade) == Severity(major.Grade) && failed.Start < notes[majorNote].Start) { major = judgement; majorNote = judgement.NoteIndex; }
            }
            if (major == null) return detail;
            var focus = notes[majorNote];
            detail.FocusTime = focus.Start; detail.FocusEnd = Math.Max(focus.Start, focus.End); detail.FocusPosition = Position(focus);
            // Context starts at the segment's first note and must reach the end of every segment
            // note, holds included.
            detail.ContextStart = notes[order[offset]].Start; detail.ContextEnd = Math.Max(focus.Start, focus.End);
            for (int i = offset; i < offset + count; i++) detail.ContextEnd = Math.Max(detail.ContextEnd, Math.Max(notes[order[i]].Start, notes[order[i]].End));
            // Widens the segment by neighbours whose starts lie within 0.8 of the segment's first
            // or last start, then trims any index beyond that bound.
            int windowStart = offset, windowEnd = offset + count;
            while (windowStart > 0 && notes[order[windowStart - 1]].Start >= notes[order[offset]].Start - 0.800) windowStart--;
            while (windowEnd < order.Count && notes[order[windowEnd]].Start <= notes[order[offset + count - 1]].Start + 0.800) windowEnd++;
            while (windowStart < offset && notes[order[windowStart]].Start < notes[order[offset]].Start - 0.800) windowStart++;
            while (windowEnd > offset + count && notes[order[windowEnd - 1]].Start > notes[order[offset + count - 1]].Start + 0.800) windowEnd--;
            var steps = new List<Step>(windowEnd - windowStart);
            int focusStep = -1;
            for (int i = windowStart; i < windowEnd; i++) {
                var note = notes[order[i]];
                // Keeps only notes in the focus's input family. For a keyboard focus it also drops
                // other holds that were already being held across the focus start, so a held bass
                // note does not merge into the focus step.
                if ((KeyboardInput(focus) ? !KeyboardInput(note) : !SkyInput(note)) || KeyboardInput(focus) && order[i] != major.NoteIndex && note.Kind == PracticeNoteKind.Hold && note.Start < focus.Start - ChordGap && note.End > focus.Start + ChordGap) continue;
                // Chord grouping compares with the step's first note, not its last. For example,
                // starts 0, 0.02 and 0.04 give steps {0, 0.02} and {0.04}.
                if (steps.Count == 0 || note.Start - steps[steps.Count - 1].Time >= ChordGap) steps.Add(new Step { Time=note.Start });
                steps[steps.Count - 1].Notes.Add(order[i]);
                if (order[i] == major.NoteIndex) focusStep = steps.Count - 1;
            }
            // Single means the step holds exactly one narrow keyboard note on a whole lane 0–5; it
            // also sets Lane for that note.
            foreach (var step in steps) step.Single = step.Notes.Count == 1 && GroundSingle(notes[step.Notes[0]], out step.Lane);
            // Reached when the focus note itself fails the family filter, such as a note that is
            // neither keyboard nor sky input; the detail keeps only mistakes and focus bounds.
            if (focusStep < 0) return detail;
            // Context is widened to cover up to two steps on each side of the focus step, clamped
            // to the list ends, matching the default sequence range.
            detail.ContextStart = Math.Min(detail.ContextStart, steps[Math.Max(0,focusStep-2)].Time);
            detail.ContextEnd = Math.Max(detail.ContextEnd, steps[Math.Min(steps.Count-1,focusStep+2)].Time);
            detail.Sequence = Sequence(notes, steps, Math.Max(0,focusStep-2), Math.Min(steps.Count-1,focusStep+2));

            // foldStart stays -1 unless a fold-stair turn is found near the focus.
            string role = ""; int foldStart = -1;
            // Only sky or flick focus notes get a result here, so a sky classification always
            // takes precedence over the keyboard classifiers below.
            var sky = SkyPatternAt(notes, order, major.NoteIndex);
            if (sky != null) {
                detail.Name=sky.Name; detail.Sequence=sky.Sequence; role=sky.Role; detail.MatchRate=sky.Rate;
                detail.ContextStart=Math.Min(detail.ContextStart,sky.Start); detail.ContextEnd=Math.Max(detail.ContextEnd,sky.End);
            }
            // These flags record whether sky input lands with the focus or is held across it, and
            // whether keyboard input does. They are used by the sky-ground overlay near the end.
            bool hasSkyChord = false, hasGroundSky = false, sameStartKeyboard = false, hasSkyBody = false;
            foreach (var i in order) {
                // Stops after the last note that could share the focus start; this relies on order
                // being sorted by Start.
                var note = notes[i]; if (note.Start > focus.Start + ChordGap) break;
                bool sameStart = Math.Abs(note.Start - focus.Start) < ChordGap;
                if (KeyboardInput(note)) {
                    bool held = note.Kind == PracticeNoteKind.Hold && note.Start < focus.Start - ChordGap && note.End > focus.Start + ChordGap;
                    // A keyboard focus always sets this flag itself, since its start equals
                    // focus.Start.
                    if (sameStart || held) sameStartKeyboard = true;
                }
                if (SkyInput(note)) {
                    // A sky note counts as held only if it started before the focus and ends after
                    // it; flicks never count as held.
                    bool heldSky = note.Kind != PracticeNoteKind.Flick && note.Start < focus.Start - ChordGap && note.End > focus.Start + ChordGap;
                    if (sameStart || heldSky) { hasSkyChord = true; hasGroundSky |= heldSky; hasSkyBody |= note.Kind != PracticeNoteKind.Flick; }
                }
            }
            // A keyboard hold longer than 0.040 is described as a whole held segment, listing
            // other keyboard notes that start while it is held.
            if (detail.Name.Length == 0 && KeyboardInput(focus) && focus.Kind == PracticeNoteKind.Hold && focus.End - focus.Start > 0.040) {
                var crossing = "";
                for (int i = windowStart; i < windowEnd; i++) {
                    var neighbour = notes[order[i]];
                    // Neighbours must start strictly after the hold begins and before it ends,
                    // each widened by ChordGap, to count as crossing it.
                    if (order[i] == major.NoteIndex || !KeyboardInput(neighbour) || neighbour.Start <= focus.Start + ChordGap || neighbour.Start >= focus.End + ChordGap) continue;
                    crossing += (crossing.Length > 0 ? "→" : "") + CompactPosition(neighbour);
                    // Caps the listed crossings once the text exceeds 12 characters; the entry
                    // that crosses the limit is kept.
                    if (crossing.Length > 12) break;
                }
                string start = CompactPosition(focus);
                detail.Name = crossing.Length > 0 ? "长短键交错" : "长键衔接";
                role = "长条整段";
                detail.Sequence = start + "保持" + (crossing.Length > 0 ? "＋"+crossing : "");
            }
            if (detail.Name.Length == 0) {
                // Tap motifs apply only to tap focus notes; KeyboardTapMask makes TapMotifAt
                // return null for holds.
                var motif=TapMotifAt(notes,order,major.NoteIndex); if(motif!=null){detail.Name=motif.Name;detail.Sequence=motif.Sequence;role=motif.Role;
                    detail.ContextStart=Math.Min(detail.ContextStart,motif.Start);detail.ContextEnd=Math.Max(detail.ContextEnd,motif.End);detail.RepeatCount=motif.Count;detail.RepeatRate=motif.Rate;}
            }
            // Lane-shape classifiers need a single-note focus step; chords fall through to the
            // multi-key check below.
            if (detail.Name.Length == 0 && steps[focusStep].Single) {
                int bestDistance = int.MaxValue;
                // Candidate turn points lie within three steps of the focus and need a step on
                // each side, hence the bounds of 1 and Count-1.
                for (int start = Math.Max(1,focusStep - 3); start < Math.Min(steps.Count-1,focusStep + 3); start++) {
                    if (!Adjacent(steps[start-1],steps[start],NearbyGap) || !Adjacent(steps[start],steps[start+1],NearbyGap)) continue;
                    // A turn needs the lane direction to flip; for lanes 2,3,2 the product is
                    // (3-2)*(2-3) = -1. A zero product, meaning a repeated lane, is rejected too.
                    if ((steps[start].Lane-steps[start-1].Lane)*(steps[start+1].Lane-steps[start].Lane) >= 0) continue;
                    int runStart=start,runEnd=start;
                    while(runStart>0 && start-runStart<2 && Adjacent(steps[runStart-1],steps[runStart],NearbyGap))runStart--;
                    while(runEnd+1<steps.Count && runEnd-start<2 && Adjacent(steps[runEnd],steps[runEnd+1],NearbyGap))runEnd++;
                    // The run around the turn, up to two adjacent steps each way, must touch at
                    // least three lanes. The turn must also lie within two steps of the focus; the
                    // closest such turn wins.
                    var lanes=new HashSet<int>(); for(int j=runStart;j<=runEnd;j++) if(steps[j].Single)lanes.Add(steps[j].Lane); if(lanes.Count<3||Math.Abs(focusStep-start)>2)continue;
                    int distance=Math.Abs(focusStep-start); if(distance<bestDistance){bestDistance=distance;foldStart=start;}
                }
                if (foldStart >= 0) {
                    int runStart=foldStart,runEnd=foldStart;
                    while(runStart>0 && foldStart-runStart<2 && Adjacent(steps[runStart-1],steps[runStart],NearbyGap))runStart--;
                    while(runEnd+1<steps.Count && runEnd-foldStart<2 && Adjacent(steps[runEnd],steps[runEnd+1],NearbyGap))runEnd++;
                    detail.Name="折返楼梯";
                    // The role depends on where the focus sits: at the turn, right after it, later
                    // on the way back, or before the turn.
                    role= focusStep==foldStart?"折返转向点":focusStep==foldStart+1?"回折首键":focusStep>foldStart?"回折段":"折返入口";
                    detail.Sequence=Sequence(notes,steps,runStart,runEnd);detail.ContextStart=Math.Min(detail.ContextStart,steps[runStart].Time);detail.ContextEnd=Math.Max(detail.ContextEnd,steps[runEnd].Time);
                } else {
                    // Gathers up to three single-note steps each way spaced within FastRollGap; a
                    // stair needs at least three steps.
                    int start=focusStep,end=focusStep;
                    while(start>0 && focusStep-start<3 && ConsecutiveSingle(steps[start-1],steps[start],FastRollGap))start--;
                    while(end+1<steps.Count && end-focusStep<3 && ConsecutiveSingle(steps[end],steps[end+1],FastRollGap))end++;
                    if(end-start>=2){int outward=0,inward=0;bool adjacent=true;var stairLanes=new HashSet<int>();for(int j=start;j<=end;j++)stairLanes.Add(steps[j].Lane);
                        // Outward counts moves 2→1 and 3→4, and inward counts 1→2 and 4→3.
                        // adjacent stays true only if every move is exactly one lane.
                        for(int j=start+1;j<=end;j++){int previous=steps[j-1].Lane,currentLane=steps[j].Lane;if(previous==2&&currentLane==1||previous==3&&currentLane==4)outward++;if(previous==1&&currentLane==2||previous==4&&currentLane==3)inward++;adjacent&=Math.Abs(currentLane-previous)==1;}
                        // Lanes 2,1,3,4 give outward 2 and inward 0, so they form a stair even
                        // though 1→3 skips a lane.
                        bool monotonicStair=outward>=2&&inward==0||inward>=2&&outward==0;
                        if(adjacent&&stairLanes.Count>=3||monotonicStair){detail.Name=outward>0&&inward>0?"楼梯":outward>0?"外滚楼梯":inward>0?"内滚楼梯":"快速楼梯";
                            int previousLane=focusStep>start?steps[focusStep-1].Lane:-1,currentLane=steps[focusStep].Lane;
                            role= previousLane==2&&currentLane==1||previousLane==3&&currentLane==4?"外滚末键":previousLane==1&&currentLane==2||previousLane==4&&currentLane==3?"内滚收束点":"楼梯衔接点";
                            // The sequence shows at most five steps starting from the run start.
                            detail.Sequence=Sequence(notes,steps,start,Math.Min(end,start+4));}
                    }
                    // Fallback: single-note runs within NearbyGap, up to two steps each way. One
                    // lane makes a stream, two lanes make alternation (a different label if side
                    // lanes 0 or 5 take part), and otherwise a jump of two or more lanes from the
                    // previous step.
                    if(detail.Name.Length==0){int runStart=focusStep,runEnd=focusStep;
                        while(runStart>0 && focusStep-runStart<2 && ConsecutiveSingle(steps[runStart-1],steps[runStart],NearbyGap))runStart--;
                        while(runEnd+1<steps.Count && runEnd-focusStep<2 && ConsecutiveSingle(steps[runEnd],steps[runEnd+1],NearbyGap))runEnd++;
                        var lanes=new HashSet<int>(); for(int i=runStart;i<=runEnd;i++)lanes.Add(steps[i].Lane);
                        if(runEnd-runStart>=2&&lanes.Count==1){detail.Name="同轨连打";role=focusStep==runStart?"连打入口":focusStep==runEnd?"连打末键":"连打中段";}
                        else if(runEnd-runStart>=2&&lanes.Count==2){detail.Name=steps.GetRange(runStart,runEnd-runStart+1).Exists(s=>s.Lane==0||s.Lane==5)?"侧切":"切";role="交替落点";}
                        else if(focusStep>0&&steps[focusStep-1].Single&&Math.Abs(steps[focusStep].Lane-steps[focusStep-1].Lane)>=2&&steps[focusStep].Time-steps[focusStep-1].Time<=NearbyGap){detail.Name="跨轨跳跃";role="跨轨后首键";}
                    }
                }
            }
            // Counts keyboard notes in the focus step; two or more makes it a chord connection.
            if (detail.Name.Length == 0 && KeyboardInput(focus) && GroundCount(notes, steps[focusStep]) >= 2) { detail.Name = "多押衔接"; role = "同押中的落点"; }
            if (detail.Name.Length == 0 && KeyboardInput(focus) && focus.Surface == PracticeNoteSurface.Side) { detail.Name = "侧键衔接"; role = focusStep > 0 && steps[focusStep-1].Single ? "转入侧轨的落点" : "侧轨落点"; }
            if (detail.Name.Length == 0) { detail.Name="顺序衔接"; role="顺序落点"; }
            // A keyboard focus that coincides with sky input turns only the two generic names into
            // the sky-ground name, but it always appends a sky or flick marker to the sequence.
            if (KeyboardInput(focus) && hasSkyChord && sameStartKeyboard) { if (detail.Name == "顺序衔接" || detail.Name == "侧键衔接") { detail.Name="天地叠键"; role = hasGroundSky ? "天键保持中的地键" : "天地同时落点"; } detail.Sequence += hasSkyBody ? "＋空域" : "＋Flick"; }
            var constraint=CoachingConstraints.Describe(notes,order,major.NoteIndex);
            // A required mask of 63 means all six key bits are occupied, and this replaces the
            // name.
            if(constraint!=null){ if(constraint.RequiredMask==63){detail.DisplayName=detail.Name="六键占用";role=constraint.Role;}
                detail.MatchRate=constraint.PeakRate; detail.ContextStart=Math.Min(detail.ContextStart,constraint.Start); detail.ContextEnd=Math.Max(detail.ContextEnd,constraint.End); }
            var rhythm=CoachingRhythm.Describe(notes,order,major.NoteIndex);
            // Rhythm prefixes the current name with " · ". The display name prefers the
            // constraint's name, and the role comes from rhythm only when there is no constraint.
            if(rhythm!=null){ detail.Name=rhythm.Name+" · "+detail.Name;detail.DisplayName=(constraint!=null?constraint.Name:null)??rhythm.Name; detail.RhythmRatio=rhythm.Ratio;
                if(constraint==null)role=rhythm.Role; detail.MatchRate=Math.Max(detail.MatchRate,rhythm.PeakRate); detail.ContextStart=Math.Min(detail.ContextStart,rhythm.Start);detail.ContextEnd=Math.Max(detail.ContextEnd,rhythm.End);}
            // Without constraint or rhythm results, a single non-hold focus after two single steps
            // is checked for a sharp tempo change.
            if (rhythm == null && constraint == null && steps[focusStep].Single && focusStep>=2 && focus.Kind!=PracticeNoteKind.Hold && steps[focusStep-1].Single && steps[focusStep-2].Single){
                double gap=steps[focusStep-1].Time-steps[focusStep-2].Time,current=steps[focusStep].Time-steps[focusStep-1].Time;
                // Both gaps must be at least .05, and the current one must be below 0.65× or above
                // 1.6× the previous. For steps at 0, 0.2 and 0.3, 0.1 < 0.13, so this counts as
                // speeding up.
                if(gap>=.05&&current>=.05&&(current<gap*.65||current>gap*1.6)){bool accelerated=current<gap;role=accelerated?"间隔缩短后的首键":"间隔拉长后的首键";if(detail.Name=="顺序衔接")detail.Name=accelerated?"节奏加速":"节奏停顿";}
            }
            // Long holds and sky notes override whatever role was set, because the error is judged
            // across their whole length.
            if (focus.End - focus.Start > 0.040 && (focus.Kind == PracticeNoteKind.Hold || focus.Kind == PracticeNoteKind.Sky)) role = SkyInput(focus) ? "天键段判定失误" : "长条段判定失误";
            // Only taps with a nonzero timing direction get a suffix; the sign picks which one.
            string timing = focus.Kind == PracticeNoteKind.Tap && major.TimingDirection != 0 ? major.TimingDirection < 0 ? "偏早" : "偏晚" : "";
            detail.FocusRole=role; detail.Issue = role + timing;
            CoachingDrills.Apply(notes,order,major.NoteIndex,detail);
            // The mouse and hold context windows extend .600 past the context on both sides. The
            // end is at least FastRollGap after the start, and the start is clamped at 0.
            var mouse=CoachingMouseContext.Analyze(notes,order,Math.Max(0,detail.ContextStart-.600),Math.Max(detail.ContextStart+FastRollGap,detail.ContextEnd)+.600);
            var hold=CoachingHoldContext.Analyze(notes,order,Math.Max(0,detail.ContextStart-.600),Math.Max(detail.ContextStart+FastRollGap,detail.ContextEnd)+.600);
            // The match key uses the full name, including any rhythm prefix, before the
            // display-name replacements below.
            detail.MatchKey=detail.Name+"|"+InputGroup(focus)+"|"+mouse.Key+"|"+hold.Key;
            string label=detail.DisplayName.Length>0?detail.DisplayName:detail.Name;
            detail.DisplayName=label.Replace("天地叠键","天地协同").Replace("天键移动","空域移动").Replace("天键折返","空域折返");
            // Only the major mistake gets the computed role; every other mistake gets one shared
            // generic role.
            foreach (var mistake in detail.Mistakes) mistake.Role=mistake.NoteIndex==major.NoteIndex?role:"本段落点";
            return detail;
        }
        /// <summary>
        /// Classifies a sky-input focus. A flick is compared with the latest earlier flick within
        /// NearbyGap, and any other sky note is described by its lane movement and whether it
        /// reverses a sky note that just ended.
        /// </summary>
        static TapMotif SkyPatternAt(IReadOnlyList<PracticeNote> notes,IReadOnlyList<int> order,int focus){
            PracticeNote focusNote=notes[focus];if(!SkyInput(focusNote))return null;
            if(focusNote.Kind==PracticeNoteKind.Flick){PracticeNote previous=new PracticeNote();bool found=false;double prevStart=-1;
                // Flicks starting within ChordGap of the focus are excluded, so only a strictly
                // earlier flick can be the previous one.
                foreach(int i in order){PracticeNote n=notes[i];if(n.Start>=focusNote.Start-ChordGap)break;if(n.Kind==PracticeNoteKind.Flick&&focusNote.Start-n.Start<=NearbyGap&&n.Start>prevStart){previous=n;prevStart=n.Start;found=true;}}
                // A direction change counts only when neither flick is mirror-invariant and their
                // directions differ.
                bool reversal=found&&!focusNote.FlickMirrorInvariant&&!previous.FlickMirrorInvariant&&focusNote.RightFlick!=previous.RightFlick;
                string direction=focusNote.FlickMirrorInvariant?"Flick":focusNote.RightFlick?"Flick：向右":"Flick：向左";
                return new TapMotif{Name=reversal?"Flick换向":"Flick衔接",Sequence=direction,
                    Role=reversal?"Flick换向落点":"Flick落点",Start=found?previous.Start:focusNote.Start,
                    End=focusNote.Start+.100,Rate=found?1.0/(focusNote.Start-previous.Start):0};}
            // Moving means the end lane differs from the start lane by more than 0.3.
            bool moving=Math.Abs(focusNote.EndLane-focusNote.Lane)>.3f; bool back=false;
            // A reversal needs another moving sky note in the opposite direction. It must end
            // within 0.12 before the focus start, or up to ChordGap after it, and its end lane
            // must lie within 0.5 of the focus start lane.
            if(moving) foreach(int i in order){var other=notes[i]; if(i==focus||other.Kind!=PracticeNoteKind.Sky||other.End>focusNote.Start+ChordGap||focusNote.Start-other.End>.12||Math.Abs(other.EndLane-focusNote.Lane)>.500f||Math.Abs(other.EndLane-other.Lane)<=.3f||Math.Sign(other.EndLane-other.Lane)==Math.Sign(focusNote.EndLane-focusNote.Lane))continue;back=true;break;}
            return new TapMotif{Name=back?"天键折返":moving?"天键移动":"空域保持",Sequence=moving?focusNote.EndLane>focusNote.Lane?"空域：左→右":"空域：右→左":"空域保持",Role=back?"天键回转段":moving?"天键移动段":"空域保持段",Start=focusNote.Start,End=Math.Max(focusNote.Start+.100,focusNote.End),Rate=0};
        }
        /// <summary>
        /// Converts a floor tap into bits for lanes 1–4, with lane n at bit n-1. Width must be
        /// within 0.12 of a whole 1–4, and the span must fit the floor; otherwise 0.
        /// </summary>
        internal static int FloorTapMask(PracticeNote n){
            if(n.Kind!=PracticeNoteKind.Tap||n.Surface!=PracticeNoteSurface.Floor)return 0;
            float width=Math.Max(1,n.Width);int count=(int)Math.Round(width);
            if(count<1||count>4||Math.Abs(width-count)>.12f)return 0;
            // Lane is the centre of the span. Lane 2.5 with width 2 gives left lane 2, so the mask
            // is 0b11<<1 = 6, covering lanes 2 and 3.
            float leftCenter=n.Lane-(width-1)*.5f;int leftLane=(int)Math.Round(leftCenter);
            if(Math.Abs(leftCenter-leftLane)>.12f||leftLane<1||leftLane+count-1>4)return 0;
            return ((1<<count)-1)<<(leftLane-1);
        }
        /// <summary>
        /// Accepts a narrow floor tap whose lane is within 0.12 of a whole lane 1–4.
        /// </summary>
        static bool PlainTap(PracticeNote n,out int lane){lane=(int)Math.Round(n.Lane);
            return n.Kind==PracticeNoteKind.Tap&&n.Surface==PracticeNoteSurface.Floor&&Math.Max(1,n.Width)<=1.15f
                &&lane>=1&&lane<=4&&Math.Abs(n.Lane-lane)<.12f;}
        /// <summary>
        /// Pairs a single middle-lane tap with a chord on the two lanes around it: lane 2 (mask 2)
        /// with lanes 1+3 (mask 5), or lane 3 (mask 4) with lanes 2+4 (mask 10).
        /// </summary>
        static bool SplitPair(int a,int b){return a==2&&b==5||a==5&&b==2||a==4&&b==10||a==10&&b==4;}
        /// <summary>
        /// Looks at keyboard steps within 1.1 of the focus tap. It first tries the split pattern,
        /// and then the longest run of close steps that keep hitting one key bit the focus also
        /// hits.
        /// </summary>
        static TapMotif TapMotifAt(IReadOnlyList<PracticeNote> notes,IReadOnlyList<int> order,int focus){
            int focusMask=KeyboardTapMask(notes[focus]); if(focusMask==0)return null;
            double center=notes[focus].Start; int low=0,high=order.Count;
            // Binary search for the first order position starting at or after center-1.1; this
            // requires order to be sorted by Start.
            while(low<high){int mid=low+(high-low)/2;if(notes[order[mid]].Start<center-1.1)low=mid+1;else high=mid;}
            var local=new List<Step>();int focusStep=-1;
            for(int z=low;z<order.Count&&notes[order[z]].Start<=center+1.1;z++){
                int i=order[z];var n=notes[i];if(!KeyboardInput(n))continue;
                if(i!=focus&&n.Kind==PracticeNoteKind.Hold&&n.Start<center-ChordGap&&n.End>center+ChordGap)continue;
                if(local.Count==0||n.Start-local[local.Count-1].Time>=ChordGap)local.Add(new Step{Time=n.Start});
                local[local.Count-1].Notes.Add(i);if(i==focus)focusStep=local.Count-1;
            }
            if(focusStep<0)return null;
            var masks=new int[local.Count];var singleMasks=new int[local.Count];
            for(int i=0;i<local.Count;i++){
                if(local[i].Notes.Count==1)singleMasks[i]=KeyboardTapMask(notes[local[i].Notes[0]]);
                // A step's floor mask is 0 if any of its notes is not a plain floor tap, so mixed
                // steps never match the split pattern.
                foreach(int noteIndex in local[i].Notes){int lane;if(!PlainTap(notes[noteIndex],out lane)){masks[i]=0;break;}masks[i]|=1<<(lane-1);}
            }
            // Close steps are 0.025 to 0.25 apart; the tiny excess over 0.25 absorbs
            // floating-point error.
            bool Close(int i)=>i>=0&&i+1<local.Count&&local[i+1].Time-local[i].Time>=0.025&&local[i+1].Time-local[i].Time<=0.25000001;
            bool Unit(int i)=>Close(i)&&SplitPair(masks[i],masks[i+1]);
            // Floor masks are shifted up one bit so lane n lands on bit n, in line with the six
            // bit positions tested below.
            focusMask|=masks[focusStep]<<1;
            // A single middle-lane focus prefers the pair it starts; otherwise the pair ending at
            // the focus is tried before the one starting there.
            int pairStart=(masks[focusStep]==2||masks[focusStep]==4)&&Unit(focusStep)?focusStep:Unit(focusStep-1)?focusStep-1:Unit(focusStep)?focusStep:-1;
            if(pairStart>=0){
                string pair=Sequence(notes,local,pairStart,pairStart+1);
                bool single=masks[focusStep]==2||masks[focusStep]==4;
                return new TapMotif{Name="裤衩",Sequence=pair,
                    Role=single?"裤衩单键":"裤衩双押中的落点",Start=local[pairStart].Time,End=local[pairStart+1].Time};
            }
            bool Covers(int i,int mask)=>((masks[i]<<1|singleMasks[i])&mask)!=0;
            int best=focusStep,bestEnd=focusStep,bestCount=1;
            // Each of the six key bits the focus hits is tried separately; ties keep the earlier
            // bit's run.
            for(int mask=0;mask<=5;mask++){if((focusMask&(1<<mask))==0 || !Covers(focusStep,1<<mask))continue;
                int runEnd=focusStep,runStart=focusStep;
                while(runStart>0&&Close(runStart-1)&&Covers(runStart-1,1<<mask))runStart--;
                while(runEnd+1<local.Count&&Close(runEnd)&&Covers(runEnd+1,1<<mask))runEnd++;
                if(runEnd-runStart+1>bestCount){best=runStart;bestEnd=runEnd;bestCount=runEnd-runStart+1;}}
            int start=best,end=bestEnd,len=bestCount;if(len<2)return null;
            bool wide=false;for(int i=start;i<=end;i++)foreach(int j in local[i].Notes)wide|=Math.Max(1,notes[j].Width)>1.15f;
            double minimum=double.MaxValue,maximum=0;
            for(int i=start+1;i<=end;i++){double delta=local[i].Time-local[i-1].Time;minimum=Math.Min(minimum,delta);maximum=Math.Max(maximum,delta);}
            // Runs whose largest gap is at most 0.2 get length-specific names. For example, three
            // steps at 0, 0.15 and 0.30 give a rapid run of 3 with Rate 1/0.15 ≈ 6.67.
            bool rapid=maximum<=.20000001,simultaneous=false;
            for(int i=start;i<=end;i++)simultaneous|=local[i].Notes.Count>1;
            string pattern=rapid?len==4?"纵连":len==3?"三纵":len==2?"子弹":"长纵":"同轨连打";
            // Any note wider than 1.15 overrides every other run name.
            if(rapid&&len==3&&simultaneous)pattern="三纵夹双押";if(wide)pattern="宽键配置";
            string role=rapid?len==3?"三纵第"+(focusStep-start+1)+"击":len==2?focusStep==start?"子弹首击":"子弹第二击":focusStep==start?"连打入口":focusStep==end?"连打末键":"连打中段":focusStep==start?"连打入口":focusStep==end?"连打末键":"连打中段";
            return new TapMotif{Name=pattern,Sequence=Sequence(notes,local,Math.Max(start,focusStep-2),Math.Min(end,focusStep+2)),Role=role,Start=local[start].Time,End=local[end].Time,Count=len,Rate=1.0/minimum};
        }
        /// <summary>
        /// Maps grades to ranks for choosing the focus: Break 3, Near 2, SmallExact 1, everything
        /// else 0.
        /// </summary>
        static int Severity(CoachingGrade grade) { return grade == CoachingGrade.Break ? 3 : grade == CoachingGrade.Near ? 2 : grade == CoachingGrade.SmallExact ? 1 : 0; }
        static bool GroundSingle(PracticeNote n, out int lane) {
            // Side notes map to lane 0 or 5 depending on which side of 0.5 they lie; floor lanes
            // are rounded.
            lane = n.Surface == PracticeNoteSurface.Side ? n.Lane < 0.5f ? 0 : 5 : (int)Math.Round(n.Lane);
            return KeyboardInput(n) && n.Width <= 1.15f && lane >= 0 && lane <= 5 && Math.Abs(n.Lane-lane)<0.12f;
        }
        /// <summary>
        /// Both steps must be single, and their spacing must lie between ChordGap and the given
        /// maximum.
        /// </summary>
        static bool ConsecutiveSingle(Step a,Step b,double maximum){return a.Single&&b.Single&&b.Time-a.Time>=ChordGap&&b.Time-a.Time<=maximum;}
        static bool Adjacent(Step a,Step b,double maximum){return ConsecutiveSingle(a,b,maximum)&&Math.Abs(b.Lane-a.Lane)==1;}
        static int GroundCount(IReadOnlyList<PracticeNote> notes, Step s) { int count=0; foreach(int i in s.Notes) if (KeyboardInput(notes[i])) count++; return count; }
        /// <summary>
        /// Builds an arrow-joined lane sequence for steps start..end. Chord steps are shown as
        /// bracketed, ordinal-sorted, de-duplicated positions joined with "+".
        /// </summary>
        static string Sequence(IReadOnlyList<PracticeNote> notes,List<Step> steps,int start,int end){
            var parts=new List<string>(end-start+1);
            for(int i=start;i<=end;i++){var names=new List<string>();foreach(int n in steps[i].Notes){string p=CompactPosition(notes[n]);if(!names.Contains(p))names.Add(p);} names.Sort(StringComparer.Ordinal);
                parts.Add(names.Count==1?names[0]:"[" + string.Join("+",names) + "]");}
            return string.Join("→",parts);
        }
        public static string Position(PracticeNote n) { return n.Kind==PracticeNoteKind.Flick?"Flick":SkyInput(n)?"空域":n.Surface==PracticeNoteSurface.Side?(n.Lane<2.5f?"L侧键":"R侧键"):n.Surface==PracticeNoteSurface.Air||n.Kind==PracticeNoteKind.Sky?"天键":CompactPosition(n)+"轨"; }
        /// <summary>
        /// Gives the floor lane span from the centre and width. Lane 2.5 with width 2 gives "2–3".
        /// Math.Round rounds halves to even, so lane 2.5 with width 1 gives "2".
        /// </summary>
        static string CompactPosition(PracticeNote n) { int a=(int)Math.Round(n.Lane-(Math.Max(1,n.Width)-1)*0.5);int b=(int)Math.Round(n.Lane+(Math.Max(1,n.Width)-1)*0.5);return n.Kind==PracticeNoteKind.Flick?"Flick":SkyInput(n)?"空域":n.Surface==PracticeNoteSurface.Side?(n.Lane<2.5f?"L":"R"):n.Surface==PracticeNoteSurface.Air||n.Kind==PracticeNoteKind.Sky?"天":a!=b?a+"–"+b:a.ToString(CultureInfo.InvariantCulture); }
    }
}
