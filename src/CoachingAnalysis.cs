/*
 * Turns one recorded play of a chart into a coaching report: timing estimates, ranked practice
 * recommendations, side-lane error positions, and optionally an updated long-term pattern memory.
 * Notes are sorted by start time and cut into phrases of up to eight notes, and valid judgement
 * events become weighted samples that point back to their phrase. DetectTransient must run before
 * phrase totals are summed, because it lowers sample factors, and AnalyzeTiming must run after,
 * because it filters on phrase Observed and RawWeight. Phrases with the same key are pooled into
 * aggregates, which are scored against stored memory, trimmed to five recommendations and refined
 * by pattern descriptions.
 */
namespace InFalsusPractice;

public static class CoachingAnalysis
{
    /// <summary>
    /// MaximumNotes caps how many notes BuildPhrases reads. MaximumPatterns caps how many memory
    /// entries survive a learning pass, keeping the most recently updated.
    /// </summary>
    public const int MaximumNotes = 30000, MaximumPatterns = 256;
    /// <summary>
    /// Grade weights: Break 2.2, Near 1.0, SmallExact 0.35, anything else 0 (see Weight). A weight
    /// of at least 1.0 therefore marks a Near or Break, which is the "failing" test used
    /// throughout.
    /// </summary>
    private const double SmallWeight = 0.35, NearWeight = 1.0, BreakWeight = 2.2;

    /// <summary>
    /// The run is required. Memory is read for history weighting, and it is rewritten only when
    /// learn is true and the quality gates further down all pass.
    /// </summary>
    public static CoachingReport Analyze(CoachingRun run, CoachingMemory? memory = null, bool learn = true)
    {
        if (run == null) throw new ArgumentNullException(nameof(run));
        var report = new CoachingReport { SongTitle = run.SongTitle ?? "", ExcludedCaptureNotes = run.ExcludedCaptureNotes, MissingJudgementRecords = run.MissingJudgementRecords };
        // Run-level practice or seek flags contaminate the whole run. The event loop below can
        // also set this from per-event flags or a playback rate other than 1.
        bool contaminated = run.PracticeUsed || run.SeekUsed;
        // byNote maps each note index to its phrase and stays null for skipped notes. order lists
        // valid note indices sorted by start time, and phrase OrderOffset values index into it.
        var phrases = BuildPhrases(run.Notes ?? [], out var byNote, out var order);
        var samples = new List<Sample>();
        // Only the first matched event per note becomes a candidate sample. Later events for the
        // same note are counted as duplicates.
        var seen = new HashSet<int>();
        foreach (var item in run.Events ?? [])
        {
            if (item == null) continue;
            // Paused-boundary events are counted here, but their non-None flags also keep them out
            // of the samples.
            if ((item.Flags & CoachingFlags.PausedBoundary) != 0) report.InterruptedEvents++;
            if ((item.Flags & (CoachingFlags.Practice | CoachingFlags.Seek | CoachingFlags.Loop)) != 0 || !double.IsFinite(item.Rate) || Math.Abs(item.Rate - 1.0) > 0.001) contaminated = true;
            // An event is unmatched when its note index is out of range, when its note got no
            // phrase (non-finite data or beyond MaximumNotes), when its grade is Unknown, when its
            // chart time is not finite, or when it carries the Unmatched flag. A sample needs no
            // flags at all and a rate within 0.001 of 1.
            if (item.NoteIndex < 0 || item.NoteIndex >= byNote.Length || byNote[item.NoteIndex] == null || item.Grade == CoachingGrade.Unknown || !double.IsFinite(item.ChartTime) || (item.Flags & CoachingFlags.Unmatched) != 0)
                report.UnmatchedEvents++;
            else if (!seen.Add(item.NoteIndex))
                report.DuplicateEvents++;
            else if (item.Flags == CoachingFlags.None && !(Math.Abs(item.Rate - 1.0) > 0.001))
                samples.Add(new Sample { Event = item, Phrase = byNote[item.NoteIndex]!, Weight = Weight(item.Grade) });
        }
        // Chronological order is required: DetectTransient treats neighbours in this list as
        // adjacent in time.
        samples.Sort((a, b) => a.Event.ChartTime.CompareTo(b.Event.ChartTime));
        report.ObservedNotes = samples.Count;
        report.PracticeExcluded = contaminated;

        int expected = 0; foreach (var p in phrases) expected += p.Expected;
        // Coverage is samples over expected notes, capped at 1. For example, 180 samples against
        // 200 expected notes gives 0.90. With no phrases it is 0.
        report.CaptureCoverage = expected == 0 ? 0 : Math.Min(1.0, (double)samples.Count / expected);
        DetectTransient(run.Notes!, samples, report);
        foreach (var sample in samples)
        {
            // Weight includes the transient factor and RawWeight does not. Exposure rises in step
            // with Observed, one per sample.
            var p = sample.Phrase; p.Observed++; p.Exposure++; p.Weight += sample.Weight * sample.Factor; p.RawWeight += sample.Weight;
            var kind = run.Notes![sample.Event.NoteIndex].Kind;
            // Every sample, including grade None, is recorded by note kind both on its phrase and
            // report-wide.
            p.NoteOutcomes.Add(kind, sample.Event.Grade); report.NoteOutcomes.Add(kind, sample.Event.Grade);
            if (sample.Event.Grade == CoachingGrade.SmallExact) p.Small++;
            if (sample.Event.Grade == CoachingGrade.Near) p.Near++;
            if (sample.Event.Grade == CoachingGrade.Break) p.Break++;
        }

        var aggregates = new Dictionary<string, Aggregate>(StringComparer.Ordinal);
        foreach (var p in phrases)
        {
            // A phrase needs at least 3 samples and 80% of its notes. An 8-note phrase needs 7
            // samples, since 6 is below 6.4. Phrases of fewer than 3 notes can never qualify.
            if (p.Observed < 3 || p.Observed < p.Expected * 0.80) continue;
            if (!aggregates.TryGetValue(p.Key, out var a)) { a = new Aggregate { Key = p.Key, Label = p.Label }; aggregates.Add(p.Key, a); }
            a.Weight += p.Weight; a.Exposure += p.Exposure; a.Occurrences++; a.Small += p.Small; a.Near += p.Near; a.Break += p.Break;
            // A phrase counts as failing when its factored weight reaches 1.0. That takes one
            // unreduced Near or Break, or three small exacts (1.05).
            if (p.Weight >= 1.0) a.FailingOccurrences++;
            // Worst is the phrase with the highest weight per exposure. Because the comparison is
            // strict, ties keep the earlier phrase in chart order.
            if (a.Worst == null || p.Weight / Math.Max(1.0, p.Exposure) > a.Worst.Weight / Math.Max(1.0, a.Worst.Exposure)) a.Worst = p;
            // Learning totals come only from phrases where every note was observed.
            if (p.Observed == p.Expected)
            {
                a.LearnWeight += p.Weight; a.LearnExposure += p.Exposure; a.LearnOccurrences++; a.LearnNear += p.Near; a.LearnBreak += p.Break;
                if (a.LearnWorst == null || p.Weight / Math.Max(1.0, p.Exposure) > a.LearnWorst.Weight / Math.Max(1.0, a.LearnWorst.Exposure)) a.LearnWorst = p;
            }
        }
        AnalyzeTiming(run, samples, contaminated, report);
        // Below 65% coverage, any estimates made by AnalyzeTiming are withdrawn. Confidence is not
        // reset here; it is scaled by coverage afterwards.
        if (report.CaptureCoverage < 0.65)
        {
            report.HasOffsetEstimate = report.HasDirectionEstimate = report.SystematicBiasCandidate = false;
            report.TimingTitle = "延迟：有效覆盖不足";
            report.TimingEvidence = $"有效覆盖 {report.CaptureCoverage:0%}；排除中断或缺失数据后，剩余片段不足以代表整曲。";
            if (report.ObservedNotes == 0 && !string.IsNullOrWhiteSpace(run.CaptureNote))
            {
                report.TimingTitle = "延迟：尚无有效判定";
                report.TimingEvidence = "采集原因：" + Limit(run.CaptureNote, 100);
            }
        }
        // TimingDisplay is copied before the capture-count prefix is added, so it never contains
        // that prefix.
        report.TimingDisplay = report.TimingEvidence;
        if (run.Completed && run.CaptureIncomplete && report.ObservedNotes > 0)
            report.TimingEvidence = $"有效采集 {report.ObservedNotes}/{expected} 音符（{report.CaptureCoverage:0.0%}）；已排除 {run.ExcludedCaptureNotes} 个未完整采集音符。" + report.TimingEvidence;
        report.TimingConfidence *= report.CaptureCoverage;
        var map = MemoryMap(memory); double weighted = 0, exposure = 0;
        foreach (var item in aggregates.Values) { weighted += item.Weight; exposure += item.Exposure; }
        // Global rate is total weight over total exposure across all qualifying aggregates. It is
        // the baseline for the minor-only filter below.
        double globalRate = weighted / Math.Max(1.0, exposure);
        foreach (var item in aggregates.Values)
        {
            // This skips aggregates whose weight is 0.1 or less, such as those holding only None
            // grades. A single small exact (0.35) passes.
            if (item.Weight <= 0.1) continue;
            bool minorOnly = item.Near == 0 && item.Break == 0;
            // When a systematic bias is suspected, aggregates that have only small exacts and an
            // error rate at most 1.25 times the global rate get no recommendation.
            if (report.SystematicBiasCandidate && minorOnly && item.Weight / item.Exposure <= globalRate * 1.25) continue;
            map.TryGetValue(item.Key, out var memoryItem);
            // Support reaches 1 at 48 stored support and 3 songs. For example, support 24 with 1
            // song gives 0.5 × 0.333 ≈ 0.17.
            double support = memoryItem == null ? 0 : Math.Min(1, memoryItem.Support / 48.0) * Math.Min(1, memoryItem.Songs / 3.0);
            // History rises above 1 when the stored error average exceeds 0.16. Example with full
            // support: an average of 0.40 gives 1 + 0.24 × 1.7 = 1.408, and an average of 0 gives
            // 0.728, which the clamp lifts to 0.75.
            double history = 1.0 + (memoryItem == null ? 0 : (memoryItem.ErrorEwma - 0.16) * 1.7 * support);
            history = Math.Clamp(history, 0.75, 1.55);
            // Each failing phrase beyond the first adds 0.15, capped at +0.6, which is reached at
            // five failing phrases.
            double repeat = 1.0 + Math.Min(0.6, Math.Max(0, item.FailingOccurrences - 1) * 0.15);
            // Dividing by BreakWeight puts an all-Break aggregate at severity 1.0.
            double severity = item.Weight / Math.Max(1.0, item.Exposure) / BreakWeight;
            double evidence = Math.Min(1.0, item.Exposure / 16.0);
            var worst = item.Worst!;
            // Priority is 100 × severity × repeat × evidence factor × history, clamped to 0–100.
            // Example: severity 0.5, two failing phrases (repeat 1.15), 16 or more samples and no
            // history gives 57.5. The practice range pads the worst phrase by 0.6 s on each side,
            // never starts before 0, and ends no later than the larger of run duration and the
            // phrase end.
            var recommendation = new CoachingRecommendation
            {
                PatternKey = item.Key, Label = item.Label,
                Start = Math.Max(0, worst.Start - 0.6), End = Math.Min(Math.Max(run.Duration, worst.End), worst.End + 0.6),
                Priority = Math.Clamp(100 * severity * repeat * (0.5 + 0.5 * evidence) * history, 0, 100), HistoryWeight = history,
                SmallExact = worst.Small, Near = worst.Near, Break = worst.Break, HistorySongs = memoryItem?.Songs ?? 0,
                Occurrences = item.Occurrences, CoreStart = worst.Start, CoreEnd = worst.End, CoreNotes = worst.Observed,
                CoreExpectedNotes = worst.Expected, NoteOutcomes = worst.NoteOutcomes, SimilarSmallExact = item.Small,
                SimilarNear = item.Near, SimilarBreak = item.Break,
                SourceOffset = worst.OrderOffset, SourceCount = worst.Expected,
                Advice = PracticeAdvice(worst.NoteOutcomes, worst.Near, worst.Break),
                AnalysisDetail =
                    $"本核心段有效判定：小 E {worst.Small} · Near {worst.Near} · Break {worst.Break}。{TypeEvidence(worst.NoteOutcomes)}{(run.Completed && !contaminated && report.CaptureCoverage == 1.0 ? "全曲 Flick 按音符计：" : "有效样本 Flick 按音符计：")}{Counts(report.NoteOutcomes.Flick)}。" +
                    $"同类 {item.Occurrences} 段合计：小 E {item.Small} · Near {item.Near} · Break {item.Break}；明显失误 {item.FailingOccurrences} 段。" +
                    (item.FailingOccurrences >= 2 ? "多段复现，优先练习。" : item.FailingOccurrences == 1 ? "单段证据，暂不认定为稳定弱项。" : "目前仅轻微失误，暂不认定为稳定弱项。") +
                    (memoryItem == null ? "尚无历史对照。" : $"历史 {memoryItem.Songs} 次，权重 {history:0.00}×。") +
                    " 判定权重 0.35 / 1 / 2.2，短暂异常另行降权。" +
                    $"核心段 {worst.Start:0.0}–{worst.End:0.0} 秒，采集 {worst.Observed}/{worst.Expected} 个音符；" +
                    "建议区间含前后缓冲，缓冲音符不计入核心段。配置名描述组合，不等于该类型出错；长条取单音符最差判定，不等于官方持续判定总数。"
            };
            // Evidence is built last, because RecommendationText reads the counts and advice
            // filled in above.
            recommendation.Evidence = RecommendationText(recommendation);
            report.Recommendations.Add(recommendation);
        }
        report.Recommendations.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        // Only the five highest-priority recommendations are kept.
        if (report.Recommendations.Count > 5) report.Recommendations.RemoveRange(5, report.Recommendations.Count - 5);
        foreach (var item in report.Recommendations)
        {
            // The events passed on come from the worst phrase, matched by its unique OrderOffset,
            // with None grades left out.
            var graded = new List<CoachingEvent>(8);
            foreach (var sample in samples)
                if (sample.Phrase.OrderOffset == item.SourceOffset && sample.Event.Grade != CoachingGrade.None)
                    graded.Add(sample.Event);
            var detail = CoachingPatterns.Describe(run.Notes!, order, item.SourceOffset, item.SourceCount, graded);
            // An empty description name leaves the recommendation unchanged. Otherwise the range
            // widens to the described context padded by 0.10 s, still clamped like the original
            // range.
            if (detail.Name.Length > 0)
            {
                item.Configuration = detail;
                item.Start = Math.Min(item.Start, Math.Max(0, detail.ContextStart - 0.10));
                item.End = Math.Max(item.End, Math.Min(Math.Max(run.Duration, detail.ContextEnd), detail.ContextEnd + 0.10));
                int marker = item.Label.LastIndexOf(" · ", StringComparison.Ordinal);
                // Without a display name, the text after the last " · " is kept. For example,
                // "type · density" becomes Name plus " · density".
                item.Label = string.IsNullOrEmpty(detail.DisplayName) ? detail.Name + (marker >= 0 ? item.Label.Substring(marker) : "") : detail.DisplayName;
                item.Advice = detail.Drill;
                // Evidence is rebuilt because it now has to include the configuration drill and
                // recheck text.
                item.Evidence = RecommendationText(item);
            }
        }
        // Memory is written only when learning is requested and memory exists, and the run is
        // completed, uncontaminated, has at least 24 samples and reaches at least 85% coverage.
        if (learn && memory != null && run.Completed && !contaminated && samples.Count >= 24 && report.CaptureCoverage >= 0.85)
        {
            int learned = 0;
            foreach (var item in aggregates.Values)
            {
                // Aggregates need at least 8 fully observed samples to update memory.
                if (item.LearnExposure < 8) continue;
                if (!map.TryGetValue(item.Key, out var m)) { m = new CoachingMemoryEntry { Key = item.Key, Label = item.Label }; map.Add(item.Key, m); }
                // SmallWeight is reused here as a 0.35 penalty. It shrinks minor-only error rates
                // when a systematic bias is suspected.
                double noisePenalty = report.SystematicBiasCandidate && item.LearnNear == 0 && item.LearnBreak == 0 ? SmallWeight : NearWeight;
                // The per-song error rate is on the same 0–1 scale that MemoryMap requires of
                // ErrorEwma.
                double sample = Math.Clamp(item.LearnWeight / item.LearnExposure / BreakWeight * noisePenalty, 0, 1);
                double learnedSupport = Math.Min(24, item.LearnExposure);
                // The update rate runs from 0.12 up to 0.30 at 24 samples. For example, 12 samples
                // gives 0.12 + 0.09 = 0.21.
                double alpha = 0.12 + 0.18 * Math.Min(1.0, learnedSupport / 24.0);
                // A new entry with zero songs takes this song's rate directly instead of blending
                // it.
                m.ErrorEwma = m.Songs == 0 ? sample : m.ErrorEwma * (1 - alpha) + sample * alpha;
                // Support decays by 2% per learning pass and then gains up to 24. The caps of 240
                // and 9999 match MemoryMap's validation limits, so stored entries still load next
                // time.
                m.Support = Math.Min(240, m.Support * 0.98 + learnedSupport); m.Songs = Math.Min(9999, m.Songs + 1);
                m.Occurrences = Math.Min(99999, m.Occurrences + item.LearnOccurrences); m.LastSong = Limit(run.SongKey, 160);
                var learnedWorst = item.LearnWorst!;
                m.LastStart = Math.Max(0, learnedWorst.Start - 0.6); m.LastEnd = Math.Min(Math.Max(run.Duration, learnedWorst.End), learnedWorst.End + 0.6);
                // These ticks decide both the sort order below and which entry wins when MemoryMap
                // meets duplicate keys.
                m.UpdatedUtcTicks = DateTime.UtcNow.Ticks; learned++;
            }
            // The stored list becomes the whole map, including entries not touched this run.
            // Invalid entries that MemoryMap dropped are gone, and once the list is sorted newest
            // first, the oldest beyond MaximumPatterns are removed.
            memory.Patterns = new List<CoachingMemoryEntry>(map.Values);
            memory.Patterns.Sort((a, b) => b.UpdatedUtcTicks.CompareTo(a.UpdatedUtcTicks));
            if (memory.Patterns.Count > MaximumPatterns) memory.Patterns.RemoveRange(MaximumPatterns, memory.Patterns.Count - MaximumPatterns);
            report.Learned = learned > 0;
        }
        var sidePositions = new List<string>();
        foreach (var sample in samples)
        {
            var note = run.Notes![sample.Event.NoteIndex];
            // Only keyboard notes on the side surface with a real grade are listed, and small
            // exacts are included.
            if (!CoachingPatterns.KeyboardInput(note) || note.Surface != PracticeNoteSurface.Side || sample.Event.Grade == CoachingGrade.None) continue;
            sidePositions.Add($"{CoachingPatterns.Position(note)} {TimeSpan.FromSeconds(note.Start):mm\\:ss\\.ff} {(sample.Event.Grade == CoachingGrade.SmallExact ? "小E" : sample.Event.Grade.ToString())}");
        }
        report.SideErrors = sidePositions.Count == 0 ? "" : "侧轨失误位置：\n" + string.Join("；", sidePositions);
        report.HistoryPatterns = memory?.Patterns?.Count ?? 0;
        // The first matching case wins: contamination, then an unfinished run, then whether any
        // recommendation exists.
        report.Summary = contaminated ? "本局含练习／变速／跳转，仅供片段复盘，不用于延迟结论和正常游玩记忆。" : !run.Completed ? (run.CaptureIncomplete ? "部分判定未完整采集：仅供参考，本局不写入长期记忆。" : "未完整结算：仅供参考，本局不写入长期记忆。") : report.Recommendations.Count == 0 ? "本局没有足够的重复失误证据；继续正常游玩积累对照。" : "先练多次复现的配置；孤立失误已降权，后续同类表现会提高或降低优先级。";
        if (run.Completed && run.CaptureIncomplete && !contaminated) report.Summary += " 已排除未完整采集音符，配置记忆仅采用完整段。";
        // Join appends, so any reason already set by the timing analysis is kept in front.
        if (report.CaptureCoverage < 0.85) report.ExcludedReason = Join(report.ExcludedReason, $"有效覆盖 {report.CaptureCoverage:0%}，不足 85%，本局不更新配置记忆");
        if (report.InterruptedEvents > 0) report.ExcludedReason = Join(report.ExcludedReason, $"已排除中断附近 {report.InterruptedEvents} 个判定");
        if (!string.IsNullOrWhiteSpace(run.CaptureNote)) report.ExcludedReason = Join(report.ExcludedReason, Limit(run.CaptureNote, 240));
        return report;
    }

    /// <summary>
    /// Sorts valid notes by start time, cuts them into consecutive chunks of eight, and classifies
    /// each chunk into a pattern key and label. It also fills byNote so events can find their
    /// phrase.
    /// </summary>
    private static List<Phrase> BuildPhrases(List<PracticeNote> notes, out Phrase?[] byNote, out List<int> order)
    {
        int count = Math.Min(MaximumNotes, notes.Count); byNote = new Phrase?[count]; order = new List<int>(count);
        // Notes with a non-finite start, end or lane are left out of order, so their byNote entry
        // stays null.
        for (int i = 0; i < count; i++) if (double.IsFinite(notes[i].Start) && double.IsFinite(notes[i].End) && float.IsFinite(notes[i].Lane)) order.Add(i);
        order.Sort((a, b) => notes[a].Start.CompareTo(notes[b].Start));
        var phrases = new List<Phrase>();
        // Chunks start at multiples of 8 in sorted order, and the last chunk may be shorter.
        for (int start = 0; start < order.Count; start += 8)
        {
            int end = Math.Min(order.Count, start + 8);
            int jumps = 0, reversals = 0, stacks = 0, side = 0, holds = 0, sky = 0, flicks = 0, keyboard = 0;
            double directionSign = 0, endTime = 0; var spacing = new List<double>();
            float minLane = 99, maxLane = -99; PracticeNote previousNote = default; bool havePrevious = false;
            for (int k = start; k < end; k++)
            {
                var note = notes[order[k]]; endTime = Math.Max(endTime, Math.Max(note.Start, note.End));
                // A flick is counted only as a flick and never also as sky input.
                if (note.Kind == PracticeNoteKind.Flick) flicks++; else if (CoachingPatterns.SkyInput(note)) sky++;
                if (CoachingPatterns.KeyboardInput(note))
                {
                    keyboard++; minLane = Math.Min(minLane, note.Lane); maxLane = Math.Max(maxLane, note.Lane);
                    if (note.Surface == PracticeNoteSurface.Side) side++;
                    if (note.Kind == PracticeNoteKind.Hold) holds++;
                    if (havePrevious)
                    {
                        double dt = note.Start - previousNote.Start, direction = Math.Sign(note.Lane - previousNote.Lane);
                        // Keyboard notes less than 25 ms after the previous one count as stacked.
                        // Other gaps feed the median spacing.
                        if (dt < 0.025) stacks++; else spacing.Add(dt);
                        if (dt >= 0.025 && dt <= 0.32)
                        { if (direction == 0) jumps++; else { if (directionSign != 0 && direction != directionSign) reversals++; directionSign = direction; } }
                    }
                    previousNote = note; havePrevious = true;
                }
            }
            // With no spacing recorded, 0.5 s is assumed, which gives density 1.
            double interval = spacing.Count == 0 ? 0.5 : Median(spacing);
            // For example, a median gap of 0.15 s gives density 3, and 0.40 s gives density 1.
            int density = interval < 0.12 ? 4 : interval < 0.20 ? 3 : interval < 0.35 ? 2 : interval < 0.60 ? 1 : 0;
            // Densities 0 and 1 share the low label, while the key keeps the exact value.
            string densityLabel = density >= 3 ? "高密度" : density == 2 ? "中密度" : "低密度";
            // The first matching rule decides the type, so mixed sky and keyboard phrases are
            // always classed as combined, whatever their lane counts.
            string type = keyboard > 0 && sky + flicks > 0 ? "天地配合" : keyboard == 0 ? (flicks > 0 ? "Flick段" : "空域段") : side >= 3 ? "侧轨组合" : holds >= 3 ? "长键衔接" : stacks >= 3 ? "多押组合" : jumps >= 4 ? "同轨连打" : reversals >= 3 ? "交互连打" : maxLane - minLane >= 3 ? "跨轨移动" : "顺序短键";
            // Both context analyses look at the chunk span padded by 0.6 s on each side.
            var mouseContext = CoachingMouseContext.Analyze(notes, order, Math.Max(0, notes[order[start]].Start - 0.6), endTime + 0.6);
            var holdContext = CoachingHoldContext.Analyze(notes, order, Math.Max(0, notes[order[start]].Start - 0.6), endTime + 0.6);
            // Counts are capped at 2 so that similar phrases share a key. Equal keys pool into one
            // aggregate and one memory entry.
            var key = $"v4-holds/{type}/{density}/{Math.Min(2, stacks)}/{(keyboard > 0 && maxLane - minLane >= 3 ? 1 : 0)}/{Math.Min(2, holds)}/{Math.Min(2, sky)}/{Math.Min(2, flicks)}/{mouseContext.Key}/{holdContext.Key}";
            var label = $"{type} · {densityLabel}";
            var phrase = new Phrase { Key = key, Label = label, Start = notes[order[start]].Start, End = endTime, Expected = end - start, OrderOffset = start };
            phrases.Add(phrase);
            for (int k = start; k < end; k++) byNote[order[k]] = phrase;
        }
        return phrases;
    }

    private static string Counts(CoachingGradeCounts n) => $"小 E {n.SmallExact} / Near {n.Near} / Break {n.Break}";
    /// <summary>
    /// Lists only nonzero grades, and returns an empty string when all are zero.
    /// </summary>
    private static string NonzeroCounts(CoachingGradeCounts n)
    { string text = ""; if (n.SmallExact > 0) text = $"小E {n.SmallExact}"; if (n.Near > 0) text += (text.Length > 0 ? "、" : "") + $"Near {n.Near}"; if (n.Break > 0) text += (text.Length > 0 ? "、" : "") + $"Break {n.Break}"; return text; }

    /// <summary>
    /// The compact form uses the short drill and leaves out line breaks and the recheck text.
    /// </summary>
    public static string RecommendationText(CoachingRecommendation item, bool compact = false)
    {
        string outcomes = NonzeroCounts(new CoachingGradeCounts { SmallExact = item.SmallExact, Near = item.Near, Break = item.Break });
        string types = "";
        void Add(string name, CoachingGradeCounts grades) { string text = NonzeroCounts(grades); if (text.Length > 0) types += (types.Length > 0 ? "；" : "") + name + "：" + text; }
        Add("Flick", item.NoteOutcomes.Flick);
        Add("Tap", item.NoteOutcomes.Tap);
        Add("Hold", item.NoteOutcomes.Hold);
        Add("Field", item.NoteOutcomes.Field);

        string advice = item.Configuration != null ? "练法：" + (compact ? item.Configuration.ShortDrill : item.Advice)
            : string.IsNullOrEmpty(item.Advice) ? PracticeAdvice(item.NoteOutcomes, item.Near, item.Break) : item.Advice;
        if (!compact && !string.IsNullOrEmpty(item.Configuration?.Recheck)) advice += "\n\n" + item.Configuration.Recheck;
        return "本段判定：" + (outcomes.Length > 0 ? outcomes : "无明显失误") + "。"
            + (compact ? "" : "\n")
            + (types.Length > 0 ? "其中，" + types + "。\n" : "")
            + advice;
    }

    /// <summary>
    /// The first matching case wins: flick errors, then hold, then field, then any Break, then any
    /// Near. Small exacts alone fall to the default.
    /// </summary>
    private static string PracticeAdvice(CoachingTypeCounts types, int near, int breaks)
    {
        if (types.Flick.Break > 0 || types.Flick.Near > 0) return "建议：放慢确认 Flick 的鼠标滑动方向与落点，再接回整段。";
        if (types.Hold.Break > 0 || types.Hold.Near > 0) return "建议：分开练按下和松开，再接回整段。";
        if (types.Field.Break > 0 || types.Field.Near > 0) return "建议：让鼠标跟准空域范围与移动路径，再接回整段。";
        if (breaks > 0) return "建议：以 0.75× 练准落点，稳定后再恢复原速。";
        if (near > 0) return "建议：放慢拆清节奏，稳定后逐步提速。";
        return "建议：原速找准节奏，反复出错再慢练。";
    }

    private static string TypeEvidence(CoachingTypeCounts n) => $"本段分类型：Flick {Counts(n.Flick)}；Tap {Counts(n.Tap)}；Hold {Counts(n.Hold)}；Field {Counts(n.Field)}。";

    /// <summary>
    /// Looks for short runs of failing samples surrounded by good play in the same context. It
    /// lowers their Factor, which cuts their phrase weight and drops them from timing analysis.
    /// </summary>
    private static void DetectTransient(IReadOnlyList<PracticeNote> notes, List<Sample> samples, CoachingReport report)
    {
        // For each key, these sets hold the distinct phrases with any sample and the distinct
        // phrases with a failing sample.
        var total = new Dictionary<string, HashSet<Phrase>>(); var failed = new Dictionary<string, HashSet<Phrase>>();
        foreach (var s in samples)
        {
            if (!total.TryGetValue(s.Phrase.Key, out var set)) { set = new(); total[s.Phrase.Key] = set; }
            set.Add(s.Phrase);
            if (s.Weight >= 1.0)
            { if (!failed.TryGetValue(s.Phrase.Key, out var failedSet)) { failedSet = new(); failed[s.Phrase.Key] = failedSet; } failedSet.Add(s.Phrase); }
        }
        for (int i = 0; i < samples.Count; i++)
        {
            if (samples[i].Weight < 1.0) continue;
            // Failing samples chain while each gap is at most 1.2 s. For example, failures at
            // 10.0, 10.8 and 11.9 form one run of length 3 spanning 1.9 s.
            int j = i; while (j + 1 < samples.Count && samples[j + 1].Weight >= 1.0 && samples[j + 1].Event.ChartTime - samples[j].Event.ChartTime <= 1.2) j++;
            int length = j - i + 1; double seconds = samples[j].Event.ChartTime - samples[i].Event.ChartTime;
            // A run can only qualify with at least three samples on each side of it.
            bool surrounded = i >= 3 && j + 3 < samples.Count;
            string? clusterContext = surrounded ? CoachingScenario.DiscreteContext(notes, samples[i].Event.NoteIndex) : null;
            // A null context stops any down-weighting of this run.
            surrounded &= clusterContext != null;
            for (int k = i; k <= j && surrounded; k++) surrounded = CoachingScenario.DiscreteContext(notes, samples[k].Event.NoteIndex) == clusterContext;
            // Each of the three neighbours on both sides must be non-failing, within 4 s of the
            // run, and share its context.
            for (int k = 1; k <= 3 && surrounded; k++)
                surrounded = samples[i - k].Weight < 1.0 && samples[j + k].Weight < 1.0 &&
                    samples[i].Event.ChartTime - samples[i - k].Event.ChartTime < 4 && samples[j + k].Event.ChartTime - samples[j].Event.ChartTime < 4 &&
                    CoachingScenario.DiscreteContext(notes, samples[i - k].Event.NoteIndex) == clusterContext &&
                    CoachingScenario.DiscreteContext(notes, samples[j + k].Event.NoteIndex) == clusterContext;
            if (surrounded && length <= 6 && seconds <= 2.0)
            {
                for (int k = i; k <= j; k++)
                {
                    var s = samples[k]; var key = s.Phrase.Key;
                    // Keys that fail repeatedly are kept at full weight. For example, failures in
                    // 2 of 5 phrases with a key gives 0.40, which reaches 0.35, so those samples
                    // are skipped here.
                    if (total.TryGetValue(key, out var hit) && failed.TryGetValue(key, out var failedHit) && failedHit.Count >= 2 && (double)failedHit.Count / hit.Count >= 0.35) continue;
                    // Runs of one or two failures get factor 0.35, and longer runs get 0.6.
                    s.Factor = length <= 2 ? 0.35 : 0.6; report.TransientEvents++;
                }
            }
            // Jumping to the end of the run means each failing sample is examined in at most one
            // run.
            i = j;
        }
        report.SuspectedTransientRate = samples.Count == 0 ? 0 : (double)report.TransientEvents / samples.Count;
        report.TransientEvidence = $"短暂异常候选 {report.TransientEvents}/{samples.Count}（{report.SuspectedTransientRate:0.0%}）；仅同类输入、持键结构及当前天空任务类型前后较好的孤立／短串失误按 0.35／0.60 降权，不视作全任务恢复。不能从判定证明走神。";
    }

    /// <summary>
    /// Estimates a millisecond offset from exact timing values. With fewer than 24 usable values,
    /// it falls back to early/late direction counts.
    /// </summary>
    private static void AnalyzeTiming(CoachingRun run, List<Sample> samples, bool contaminated, CoachingReport report)
    {
        if (contaminated || !run.Completed)
        {
            report.TimingTitle = "延迟：本局不作估计"; report.ExcludedReason = contaminated ? "包含练习、变速、循环或跳转" : (run.CaptureIncomplete ? "判定采集不完整" : "尚未完整结算"); report.TimingEvidence = report.ExcludedReason; return;
        }
        var offsets = new List<Sample>(); var values = new List<double>();
        foreach (var s in samples)
        {
            // Usable values have valid timing within ±250 ms, a grade no later than SmallExact in
            // enum order, and no transient reduction. They must also come from a phrase with at
            // least 4 samples and a raw mean weight of at most 0.40. For example, 8 samples with
            // 1.7 total passes (0.21).
            var e = s.Event; if (!e.TimingValid || !double.IsFinite(e.OffsetMs) || Math.Abs(e.OffsetMs) > 250 || e.Grade > CoachingGrade.SmallExact || s.Factor < 1 || s.Phrase.Observed < 4 || s.Phrase.RawWeight / s.Phrase.Observed > 0.40) continue;
            offsets.Add(s); values.Add(e.OffsetMs);
        }
        if (values.Count < 24) { AnalyzeDirection(run, samples, report, values.Count); return; }
        double center = Median(values); var deviations = new List<double>(values.Count);
        foreach (var v in values) deviations.Add(Math.Abs(v - center));
        // The tolerance is the larger of 12 ms and three robust standard deviations (3 × 1.4826 ×
        // MAD). A MAD of 5 ms gives 22.2 ms.
        double spread = Median(deviations), tolerance = Math.Max(12, 4.4478 * spread);
        var stable = new List<double>(); var quarters = new[] { new List<double>(), new List<double>(), new List<double>(), new List<double>() };
        var families = new HashSet<string>();
        for (int i = 0; i < offsets.Count; i++)
        {
            var sample = offsets[i]; if (Math.Abs(sample.Event.OffsetMs - center) > tolerance) continue;
            // Chart time maps to a quarter of the song. Duration is treated as at least 1 s, and
            // the index is clamped to 0–3.
            stable.Add(sample.Event.OffsetMs); int quarter = (int)Math.Clamp(sample.Event.ChartTime / Math.Max(1, run.Duration) * 4, 0, 3);
            quarters[quarter].Add(sample.Event.OffsetMs); families.Add(sample.Phrase.Key);
        }
        report.TimingSamples = stable.Count;
        // Returning here leaves HasOffsetEstimate false.
        if (stable.Count < 24) { report.TimingTitle = "延迟：稳定样本不足"; report.TimingEvidence = $"去除异常后仅 {stable.Count} 个有效判定。"; return; }
        center = Median(stable); deviations.Clear(); foreach (var v in stable) deviations.Add(Math.Abs(v - center));
        spread = Median(deviations);
        int usable = 0; double first = 0, last = 0, low = double.PositiveInfinity, high = double.NegativeInfinity;
        // Only quarters with at least 5 stable values count. first and last are the medians of the
        // earliest and latest usable quarters.
        for (int i = 0; i < 4; i++) if (quarters[i].Count >= 5) { double q = Median(quarters[i]); if (usable == 0) first = q; last = q; usable++; low = Math.Min(low, q); high = Math.Max(high, q); }
        report.DriftMs = last - first; report.OffsetMs = center; report.SpreadMs = 1.4826 * spread;
        // Drift is flagged when usable quarter medians span more than max(18 ms, 1.5 × spread).
        bool drift = usable >= 3 && high - low > Math.Max(18, report.SpreadMs * 1.5);
        report.HasOffsetEstimate = usable >= 3;
        // Example: 100 stable values, 4 usable quarters, several keys, a spread of 20 ms and no
        // drift give 1 × 1 × 1 × 0.8 × 1 = 0.8.
        report.TimingConfidence = Math.Clamp((Math.Min(1, stable.Count / 100.0) * (usable / 4.0) * (families.Count > 1 ? 1 : .7) * (1 - Math.Min(.7, report.SpreadMs / 100)) * (drift ? .35 : 1)), 0, 1);
        report.SystematicBiasCandidate = report.HasOffsetEstimate && !drift && families.Count >= 2 && Math.Abs(center) > Math.Max(6, report.SpreadMs * .35) && report.TimingConfidence >= .35;
        string sign = run.SignKnown ? (center > 0 ? "偏晚" : "偏早") : "有符号偏移";
        report.TimingTitle = report.HasOffsetEstimate ? (drift ? "延迟：随进度变化" : (Math.Abs(center) <= Math.Max(6, report.SpreadMs * .35) ? "延迟：未见稳定偏移" : "延迟：稳定" + sign)) : "延迟：覆盖不足";
        // When the sign convention is unknown, a clear offset gets a direction-unconfirmed title
        // instead.
        if (!run.SignKnown && !drift && report.HasOffsetEstimate && Math.Abs(center) > Math.Max(6, report.SpreadMs * .35)) report.TimingTitle = "延迟：方向待确认";
        report.TimingEvidence = $"中位数 {center:+0.0;-0.0;0.0} ms，离散 {report.SpreadMs:0.0} ms；{stable.Count} 次，覆盖 {usable}/4 时段、{families.Count} 类配置。" + (drift ? $"前后变化 {report.DriftMs:+0.0;-0.0;0.0} ms，可能是熟练度／疲劳／音画漂移，单局无法区分。" : "稳定偏移也可能来自个人按键习惯，不能据此断定设备延迟。") + " 不自动修改设置。";
    }

    /// <summary>
    /// Counts early and late judgements per quarter, using the same phrase filters as the offset
    /// path. Break and Unknown grades, and direction values other than ±1, are skipped.
    /// </summary>
    private static void AnalyzeDirection(CoachingRun run, List<Sample> samples, CoachingReport report, int exactCount)
    {
        var early = new int[4]; var late = new int[4]; var families = new HashSet<string>();
        foreach (var sample in samples)
        {
            var e = sample.Event;
            if (sample.Factor < 1 || sample.Phrase.Observed < 4 || sample.Phrase.RawWeight / sample.Phrase.Observed > .40) continue;
            if (e.Grade == CoachingGrade.Break || e.Grade == CoachingGrade.Unknown || Math.Abs(e.TimingDirection) != 1) continue;
            int quarter = (int)Math.Clamp(e.ChartTime / Math.Max(1, run.Duration) * 4, 0, 3);
            if (e.TimingDirection < 0) { early[quarter]++; report.EarlyCount++; }
            else { late[quarter]++; report.LateCount++; }
            families.Add(sample.Phrase.Key);
        }
        int observed = report.EarlyCount + report.LateCount, usable = 0, majority = 0;
        // A tie counts as an early lean.
        bool lateMajor = report.LateCount > report.EarlyCount;
        for (int i = 0; i < 4; i++)
        {
            int total = early[i] + late[i]; if (total < 5) continue;
            // A usable quarter counts toward the majority when at least 65% of it matches the
            // overall lean.
            usable++; if ((double)(lateMajor ? late[i] : early[i]) / total >= .65) majority++;
        }
        // Ratio is the larger side's share. In the confidence product, (ratio − 0.5) × 2 turns
        // 0.75 into 0.5 and an even split into 0.
        double ratio = observed == 0 ? 0 : (double)Math.Max(report.EarlyCount, report.LateCount) / observed;
        report.TimingSamples = observed; report.HasDirectionEstimate = observed >= 24 && usable >= 3;
        report.TimingConfidence = Math.Clamp(Math.Min(1, observed / 80.0) * (usable / 4.0) * (families.Count > 1 ? 1 : .7) * Math.Max(0, (ratio - .5) * 2), 0, 1);
        // A lean is persistent only when every usable quarter agrees with it and the overall ratio
        // is at least 0.72.
        bool persistent = report.HasDirectionEstimate && ratio >= .72 && majority == usable;
        report.SystematicBiasCandidate = persistent && families.Count >= 2 && ratio >= .8;
        string label = lateMajor ? "晚" : "早";
        bool clearLean = observed >= 24 && ratio >= .65;
        report.TimingTitle = observed < 24 ? "早晚倾向：样本不足" :
            (persistent ? "早晚倾向：持续偏" + label :
            (clearLean ? "早晚倾向：" + (usable >= 3 ? "本局" : "局部") + "偏" + label :
            (ratio >= .55 ? "早晚倾向：略偏" + label : "早晚倾向：大致均衡")));
        // This overwrites any earlier reason. Analyze later appends to it with Join.
        report.ExcludedReason = $"当前只有 {exactCount} 个精确时差值，不能换算毫秒或建议偏移数值。";
        double latePercent = observed == 0 ? 0 : (double)report.LateCount / observed;
        report.TimingEvidence = (observed < 24
            ? $"已记录 {observed} 次早晚判定，样本较少，暂不作整体判断。"
            : $"早晚判定中 Late 占 {latePercent:0%}（Early {report.EarlyCount} / Late {report.LateCount}）。" +
              (persistent ? $"{usable} 个有效时段都偏{label}，倾向比较持续。"
                : (clearLean ? $"整体偏{label}；{usable} 个有效时段中 {majority} 个同向，部分段落的倾向不同。"
                    : "整体较为接近，部分段落仍可能有不同的早晚倾向。")) +
              (usable < 3 ? "样本集中在少数段落，还不能代表整首。" : "")) +
              ((clearLean || persistent) ? "建议：再对照几首熟悉的曲子；若持续同向，再检查偏移设置。" : "建议：先练推荐片段，节奏稳定后再看早晚倾向。") + "早晚等级不能换算毫秒，也不能单凭一局确定设备延迟。";
    }

    private static double Weight(CoachingGrade grade) => grade == CoachingGrade.Break ? BreakWeight : grade == CoachingGrade.Near ? NearWeight : grade == CoachingGrade.SmallExact ? SmallWeight : 0;
    /// <summary>
    /// Sorts the list in place. Returns 0 for an empty list, and averages the two middle values for
    /// an even count.
    /// </summary>
    private static double Median(List<double> values) { values.Sort(); int n = values.Count; return n == 0 ? 0 : (n % 2 != 0 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) * .5); }
    /// <summary>
    /// Drops entries that are null, have a bad key, or have values outside the bounds the learning
    /// step writes. For duplicate keys, it keeps the entry with the latest update ticks.
    /// </summary>
    private static Dictionary<string, CoachingMemoryEntry> MemoryMap(CoachingMemory? memory)
    {
        var result = new Dictionary<string, CoachingMemoryEntry>(StringComparer.Ordinal);
        if (memory?.Patterns == null) return result;
        foreach (var item in memory.Patterns)
        {
            if (item == null || string.IsNullOrEmpty(item.Key) || item.Key.Length > 160 || !double.IsFinite(item.ErrorEwma) ||
                item.ErrorEwma < 0 || item.ErrorEwma > 1 || !double.IsFinite(item.Support) || item.Support < 0 || item.Support > 240 ||
                item.Songs < 0 || item.Songs > 9999) continue;
            if (!result.TryGetValue(item.Key, out var existing) || item.UpdatedUtcTicks > existing.UpdatedUtcTicks) result[item.Key] = item;
        }
        return result;
    }
    /// <summary>
    /// Returns empty for null or empty text; otherwise keeps at most the first length characters.
    /// </summary>
    private static string Limit(string? text, int length) => string.IsNullOrEmpty(text) ? "" : (text.Length <= length ? text : text[..length]);
    internal static string Join(string first, string next) => string.IsNullOrEmpty(first) ? next : first + "；" + next;
    /// <summary>
    /// Factor stays 1 unless DetectTransient lowers it to 0.35 or 0.6.
    /// </summary>
    private sealed class Sample { public CoachingEvent Event = null!; public Phrase Phrase = null!; public double Weight; public double Factor = 1; }
    /// <summary>
    /// Expected is the number of notes in the chunk and Observed the number of samples. Weight
    /// carries transient factors and RawWeight does not.
    /// </summary>
    private sealed class Phrase { public string Key = ""; public string Label = ""; public double Start, End, Weight, RawWeight, Exposure; public int Observed, Expected, Small, Near, Break, OrderOffset; public CoachingTypeCounts NoteOutcomes = new(); }
    /// <summary>
    /// Totals are summed over qualifying phrases. Learn fields come only from fully observed
    /// phrases.
    /// </summary>
    private sealed class Aggregate { public string Key = ""; public string Label = ""; public double Weight, Exposure, LearnWeight, LearnExposure; public int Occurrences, Small, Near, Break, FailingOccurrences, LearnOccurrences, LearnNear, LearnBreak; public Phrase? Worst, LearnWorst; }
}
