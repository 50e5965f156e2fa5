using System;
using System.IO;
using System.Threading.Tasks;

namespace InFalsusPractice
{
    /// <summary>
    /// Joins a finished run to the review: the analysis against the learned memory, the chart
    /// catalog, saving the memory, and handing the report to the view on the game's thread.
    /// </summary>
    public sealed class CoachingController
    {
        readonly object _gate = new object();
        int _run;
        CoachingReport _ready;
        Func<CoachingReport, bool> _exclude;

        /// <summary>
        /// The learned memory lives in the plug-in's config folder.
        /// </summary>
        public static string MemoryPath => Path.Combine(BepInEx.Paths.ConfigPath, "InFalsusPractice.coaching.json");

        /// <summary>
        /// Drops the last run's report, including one still being analysed.
        /// </summary>
        public void NewRun()
        {
            lock (_gate) { _run++; _ready = null; _exclude = null; }
            CoachingView.Clear();
        }

        /// <summary>
        /// Called every frame on the game's thread; a finished report is shown here.
        /// </summary>
        public void Poll()
        {
            CoachingReport report;
            Func<CoachingReport, bool> exclude;
            lock (_gate)
            {
                if (_ready == null) return;
                report = _ready; exclude = _exclude;
                _ready = null; _exclude = null;
            }
            CoachingView.SetReport(report, exclude);
        }

        public void CloseView()
        {
            NewRun();
        }

        /// <summary>
        /// The analysis runs off the game's thread; its report is kept only if no new run or close
        /// came in meanwhile.
        /// </summary>
        public void Submit(CoachingRun run)
        {
            int id;
            lock (_gate) id = _run;
            Task.Run(() => Analyze(run, id));
        }

        void Analyze(CoachingRun run, int id)
        {
            try
            {
                string path = MemoryPath;
                CoachingMemory memory = CoachingMemoryStore.Load(path);
                CoachingMemory before = CoachingMemoryStore.Clone(memory);
                CoachingReport report = CoachingAnalysis.Analyze(run, memory, true);
                CoachingLibrary.Attach(run, report);
                if (report.Learned && !CoachingMemoryStore.Save(path, memory))
                {
                    Plugin.Logger.LogWarning("本次记忆保存失败：" + path);
                    report.ExcludedReason = CoachingAnalysis.Join(report.ExcludedReason, "长期记忆写入失败，本次只在内存中更新。");
                }
                // Excluding puts the memory back as it was before this run.
                Func<CoachingReport, bool> exclude = excluded =>
                {
                    if (excluded.MemoryExcluded || !CoachingMemoryStore.Save(path, before)) return false;
                    excluded.MemoryExcluded = true;
                    return true;
                };
                lock (_gate)
                {
                    if (id != _run) return;
                    _ready = report;
                    _exclude = report.Learned ? exclude : null;
                }
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("结算分析不可用：" + error.Message);
            }
        }
    }
}
