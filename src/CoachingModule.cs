/*
 * Coordinates coaching analysis for one play session. NewRun resets the controller, result
 * observer, capture and interruption log together. Draw reads the results view each frame and
 * closes it when an exit is taken. Finish turns the captured run into a snapshot for the
 * controller, but only when Pending is set; otherwise it discards the capture. Exceptions inside
 * Finish are logged as warnings and not rethrown.
 */
using System;
using System.Collections.Generic;

namespace InFalsusPractice
{
    public sealed class CoachingModule
    {
        readonly CoachingController _controller = new CoachingController();
        internal readonly CoachingResultObserver Results = new CoachingResultObserver();
        internal readonly CoachingCapture Capture = new CoachingCapture();
        internal readonly CoachingInterruptions Interruptions = new CoachingInterruptions();
        internal bool Pending;
        internal string CaptureErrorLogged = "";
        internal bool CaptureStartedLogged;
        internal double LastPlayingTime;

        public void NewRun()
        {
            _controller.NewRun();
            Results.Clear();
            Capture.Reset();
            Interruptions.Reset();
            // Chained assignment sets both flags to false.
            Pending = CaptureStartedLogged = false;
            CaptureErrorLogged = "";
            LastPlayingTime = 0.0;
        }

        public void Poll() { _controller.Poll(); }
        public void CloseView() { _controller.CloseView(); }

        public void ExitResults()
        {
            Results.Close();
            Results.TakeExit();
            CloseView();
        }

        public void Draw(double now, bool hidden, bool enabled)
        {
            // Short-circuit means Results.Read is not called at all while coaching is disabled.
            bool active = enabled && Results.Read(now);
            if (Results.TakeExit()) CloseView();
            CoachingView.Draw(active, hidden, Results.Protected);
        }

        public void Finish(string chartKey, string title, double duration,
            bool tainted, bool mirrored = false)
        {
            if (!Pending) {
                Capture.Reset();
                return;
            }
            // Cleared before the try, so a run whose analysis throws is not submitted again by a
            // later Finish call.
            Pending = false;
            try {
                // The completed flag needs the last playing time within two seconds of the end;
                // for example, a duration of 120 gives a threshold of 118, and any duration under
                // 2 clamps the threshold to 0.
                CoachingRun run = Capture.Finish(chartKey, title, duration, tainted,
                    LastPlayingTime >= Math.Max(0.0, duration - 2.0));
                run.Notes = ChartMirror.ForReview(run.Notes, mirrored);
                // OR-ing keeps any flags an event already has while marking events whose chart
                // time falls on an interruption.
                foreach (CoachingEvent evt in run.Events)
                    if (Interruptions.Contains(evt.ChartTime))
                        evt.Flags |= CoachingFlags.PausedBoundary;
                // Once the interruption log overflowed, the run is forced to not completed and the
                // note explains that it will not be learned from.
                if (Interruptions.Overflowed) {
                    run.Completed = false;
                    run.CaptureNote += "；中断次数超过分析上限，本局不学习。";
                }
                _controller.Submit(run);
                Plugin.LogInfo("结算分析托管快照：" + run.Events.Count +
                    " / " + run.Notes.Count + " 个音符；" +
                    (run.PracticeUsed ? "练习局，不更新正常游玩记忆" : "正常游玩") +
                    "。" + run.CaptureNote);
            } catch (Exception e) {
                Plugin.Logger.LogWarning("只读结算分析失败，游戏判定不受影响：" + e.Message);
            }
        }
    }

    public sealed class CoachingMistake
    {
        public int NoteIndex, Ordinal, TimingDirection;
        public double Start, End;
        public CoachingGrade Grade;
        public string Position = "", Role = "";
    }

    public sealed class CoachingPatternDetail
    {
        public List<CoachingMistake> Mistakes = new List<CoachingMistake>();
        public double RecheckStart, RecheckEnd;
        public int RhythmRatio;
        public double FocusTime, FocusEnd;
        public int RepeatCount;
        public double RepeatRate, ContextStart, ContextEnd;
        public string Name = "", Sequence = "", Issue = "", Drill = "";
        public string ShortDrill = "", DisplayName = "", Recheck = "";
        public string MatchKey = "", FocusPosition = "", FocusRole = "";
        public double MatchRate = -1.0;
    }
}
