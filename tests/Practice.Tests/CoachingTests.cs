using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;
using InFalsusPractice;
using Xunit;

namespace Practice.Tests;

/// <summary>The coaching review of a run's judgements on the results screen, and the rules it rests on.</summary>
public class CoachingTests
{
    static bool Shown(string start) => GameHost.Shown(start);

    static void PlayToResults(string chart)
    {
        GameHost.Song(chart, 0.3);
        Assert.True(GameHost.Until(() => GameScene._xn == null && Song.Current.isActiveAndEnabled, 14));
        Player.Wait(0.6);
    }

    [Fact]
    public void ResultsReviewShowsItsTabsLearnsAndCanBeExcluded()
    {
        GameHost.Start();
        var memory = CoachingController.MemoryPath;
        File.Delete(memory);
        PlayToResults(GameHost.MistakesChart);
        Assert.True(Shown("游玩复盘"));
        Assert.True(Shown("早晚倾向"));
        // Dragging the title moves the panel; its band leaves it a few pixels of room upwards here.
        var title = UnityEngine.GUI.Drawn.Last(d => d.Text == "游玩复盘").Rect;
        UnityEngine.GameLoop.Frame(new[] { (UnityEngine.EventType.MouseDown, 0), (UnityEngine.EventType.MouseDrag, 8), (UnityEngine.EventType.MouseUp, 8) }
            .Select(e => new UnityEngine.Event { type = e.Item1, mousePosition = new(title.x + 10, title.y + 10 - e.Item2) }));
        Assert.Equal(title.y - 8, UnityEngine.GUI.Drawn.Last(d => d.Text == "游玩复盘").Rect.y, 0.01f);
        Assert.True(Player.Click("推荐练习"));
        Assert.True(Shown("练法："));
        Assert.True(Shown("本段判定：Near 1、Break 1。"));
        Assert.True(Player.Click("同配置曲"));
        Assert.Contains(UnityEngine.GUI.Drawn, d => d.Text != null && d.Text.Contains("Sample Etude"));
        Assert.True(Player.Click("记忆"));
        Assert.True(Shown("记忆已更新"));
        Assert.True(Shown("L侧键 00:04.96 Near"));
        Assert.DoesNotContain(UnityEngine.GUI.Drawn, d => d.Text != null && d.Text.Contains("Exact"));
        string learned = File.ReadAllText(memory);
        Assert.Contains("\"Songs\":1", learned);
        Player.Leave();
        Assert.False(Shown("游玩复盘"));

        PlayToResults(GameHost.MistakesChart);
        Assert.True(Player.Click("记忆"));
        Assert.True(Shown("记忆已更新"));
        Assert.Contains("\"Songs\":2", File.ReadAllText(memory));
        Assert.True(Player.Click("本局不计入长期记忆"));
        Assert.True(Shown("本局已排除长期记忆"));
        Assert.Equal(learned, File.ReadAllText(memory));
        Player.Leave();

        Plugin.CoachingSetting.Value = false;
        try
        {
            PlayToResults(GameHost.ShortChart);
            Assert.False(Shown("游玩复盘"));
            Assert.DoesNotContain("只读判定采集已开始", GameHost.Log);
        }
        finally { Plugin.CoachingSetting.Value = true; Player.Leave(); }
    }

    [Fact]
    public void InterruptionsCoverPausesAndStallsAndMergeNearbyRanges()
    {
        var interruptions = new CoachingInterruptions();
        interruptions.Observe(1.0, 100.0, false, true);
        interruptions.Observe(1.1, 100.1, true, true);
        interruptions.Observe(1.1, 103.0, false, true);
        interruptions.Observe(1.2, 103.1, false, true);
        Assert.True(interruptions.Contains(2.0));
        Assert.False(interruptions.Contains(2.2));
        interruptions.Observe(5.0, 103.5, false, true);
        Assert.True(interruptions.Contains(4.5));
        Assert.Equal(2, interruptions.Count);
        double wall = 104;
        for (int i = 0; i < 70; i++)
            foreach (var (chart, paused) in new[] { (10 + i * 3.0, true), (10.1 + i * 3, false), (11 + i * 3.0, false) })
                interruptions.Observe(chart, wall += 0.1, paused, true);
        Assert.True(interruptions.Overflowed);
    }

    static PracticeNote Tap(double time, float lane) => new() { Start = time, End = time, Lane = lane, EndLane = lane, Surface = PracticeNoteSurface.Floor, Kind = PracticeNoteKind.Tap };

    /// <summary>Four phrases of an alternating 2/3 trill; the player misses in three of them.</summary>
    static CoachingRun TrillRun()
    {
        var run = new CoachingRun { SongKey = "trill:1", SongTitle = "Trill", Duration = 8, Completed = true, SignKnown = true };
        for (int i = 0; i < 32; i++) run.Notes.Add(Tap(0.5 + i * 0.15, i % 2 == 0 ? 2 : 3));
        for (int i = 0; i < 32; i++)
            run.Events.Add(new CoachingEvent { NoteIndex = i, ChartTime = run.Notes[i].Start, Rate = 1, Grade = i is 5 or 13 or 29 ? CoachingGrade.Near : i == 14 ? CoachingGrade.Break : CoachingGrade.Exact });
        return run;
    }

    [Fact]
    public void RepeatedMistakesBecomeTheTopRecommendationAndAreLearnedOnlyFromCleanRuns()
    {
        var memory = new CoachingMemory();
        var report = CoachingAnalysis.Analyze(TrillRun(), memory);
        var top = report.Recommendations[0];
        Assert.True(top.Occurrences >= 3);
        Assert.Contains("多段复现", top.AnalysisDetail);
        Assert.True(report.Learned);
        Assert.Equal(1, memory.Patterns.Single().Songs);
        var practised = TrillRun(); practised.PracticeUsed = true;
        var untouched = CoachingMemoryStore.Clone(memory);
        var second = CoachingAnalysis.Analyze(practised, memory);
        Assert.False(second.Learned);
        Assert.True(second.PracticeExcluded);
        Assert.Equal(JsonSerializer.Serialize(untouched, new JsonSerializerOptions { IncludeFields = true }), JsonSerializer.Serialize(memory, new JsonSerializerOptions { IncludeFields = true }));
    }

    [Fact]
    public void MemoryStoreKeepsTheNewestValidEntriesWithinItsLimits()
    {
        var path = Path.Combine(GameHost.Root, "memory-" + Guid.NewGuid().ToString("N") + ".json");
        var memory = new CoachingMemory();
        memory.Patterns.Add(new CoachingMemoryEntry { Key = "a", ErrorEwma = 0.2, Support = 8, Songs = 1, UpdatedUtcTicks = 1 });
        memory.Patterns.Add(new CoachingMemoryEntry { Key = "a", ErrorEwma = 0.4, Support = 8, Songs = 2, UpdatedUtcTicks = 5 });
        memory.Patterns.Add(new CoachingMemoryEntry { Key = "bad", ErrorEwma = 3, Support = 8, Songs = 1, UpdatedUtcTicks = 9 });
        Assert.True(CoachingMemoryStore.Save(path, memory));
        var loaded = CoachingMemoryStore.Load(path);
        Assert.Equal(2, loaded.Patterns.Single().Songs);
        for (int i = 0; i < 257; i++) memory.Patterns.Add(new CoachingMemoryEntry { Key = "k" + i, UpdatedUtcTicks = i });
        Assert.False(CoachingMemoryStore.Save(path, memory));
        File.WriteAllText(path, "{\"Version\":2,\"Patterns\":[]}");
        Assert.Empty(CoachingMemoryStore.Load(path).Patterns);
        File.WriteAllText(path, new string(' ', 600 * 1024));
        Assert.Empty(CoachingMemoryStore.Load(path).Patterns);
        File.WriteAllText(path, "{ not json");
        Assert.Empty(CoachingMemoryStore.Load(path).Patterns);
        File.Delete(path);
    }

    static MemoryStream Catalog(string magic, string key, object entry)
    {
        var member = new MemoryStream();
        using (var gzip = new GZipStream(member, CompressionLevel.Fastest, true)) gzip.Write(JsonSerializer.SerializeToUtf8Bytes(entry));
        var output = new MemoryStream(); var writer = new BinaryWriter(output);
        var name = Encoding.UTF8.GetBytes(key);
        writer.Write(Encoding.ASCII.GetBytes(magic)); writer.Write(1); writer.Write(name.Length); writer.Write(name);
        writer.Write(8L + 4 + 4 + name.Length + 8 + 4); writer.Write((int)member.Length); writer.Write(member.ToArray());
        output.Position = 0;
        return output;
    }

    [Fact]
    public void LibraryReportsMissingChangedAndCorruptCatalogs()
    {
        var run = TrillRun();
        var report = CoachingAnalysis.Analyze(run);
        Assert.NotEmpty(report.Recommendations);
        Assert.Throws<InvalidDataException>(() => CoachingLibrary.Attach(run, report, Catalog("IFPCAT02", "trill:1", new { Key = "trill:1" })));
        CoachingLibrary.Attach(run, report, Catalog("IFPCAT01", "other:1", new { Key = "other:1" }));
        Assert.Equal("此谱面尚未收录", report.LibraryStatus);
        CoachingLibrary.Attach(run, report, Catalog("IFPCAT01", "trill:1", new { Key = "trill:1", Identity = "stale", Constant = 5.0 }));
        Assert.Equal("谱面已变化，等待配置库更新", report.LibraryStatus);
        CoachingLibrary.Attach(run, report, Catalog("IFPCAT01", "trill:1", new { Key = "trill:1", Identity = CatalogIdentity.Of(run.Notes), Constant = 0.0 }));
        Assert.Equal("缺少这张谱面的难度资料", report.LibraryStatus);
        CoachingLibrary.Attach(run, report);
        Assert.Equal("此谱面尚未收录", report.LibraryStatus);
        Assert.All(report.Recommendations, r => Assert.Empty(r.RelatedCharts));
    }

    [Fact]
    public void ContextsDescribeKeysMouseTasksAndScenarios()
    {
        var side = new PracticeNote { Lane = 0, EndLane = 0, Surface = PracticeNoteSurface.Side, Kind = PracticeNoteKind.Tap };
        var wide = new PracticeNote { Lane = 2.5f, EndLane = 2.5f, Width = 2, Surface = PracticeNoteSurface.Floor, Kind = PracticeNoteKind.Hold, Start = 1, End = 3 };
        Assert.Equal(1, CoachingConstraints.KeyboardMask(side));
        Assert.Equal(0b1100, CoachingConstraints.KeyboardMask(wide));
        Assert.Equal(0, CoachingConstraints.KeyboardMask(new PracticeNote { Surface = PracticeNoteSurface.Air, Kind = PracticeNoteKind.Sky }));

        PracticeNote Hold(float lane) => new() { Start = 1, End = 3, Lane = lane, EndLane = lane, Surface = PracticeNoteSurface.Floor, Kind = PracticeNoteKind.Hold };
        var six = new List<PracticeNote> { Hold(1), Hold(2), Hold(3), Tap(2, 4), new() { Start = 2, End = 2, Lane = 0, Surface = PracticeNoteSurface.Side }, new() { Start = 2, End = 2, Lane = 5, EndLane = 5, Surface = PracticeNoteSurface.Side } };
        var order = Enumerable.Range(0, six.Count).ToList();
        var constraint = CoachingConstraints.Describe(six, order, 3);
        Assert.Equal(63, constraint.RequiredMask);
        Assert.Equal("掐缝 · 六键占用", constraint.Name);
        Assert.Equal("若1+2对应相邻实体键，试同指压住；其余L+3+4+R保持原时序。", constraint.ShortDrill);
        var trill = new List<PracticeNote> { Hold(1), Hold(2), Tap(1.8, 3), Tap(2, 4), Tap(2.2, 3) };
        constraint = CoachingConstraints.Describe(trill, Enumerable.Range(0, 5).ToList(), 3);
        Assert.Equal("多键保持夹交互", constraint.Name);
        Assert.Equal("先保持1+2，单练插入的3→4→3；各长条按自己的尾部松开。", constraint.Drill);
        Assert.Null(CoachingConstraints.Describe(trill, Enumerable.Range(0, 5).ToList(), 2));

        var fixedField = new PracticeNote { Start = 1, End = 2, Lane = 2, EndLane = 2.2f, Width = 1, EndWidth = 1, Surface = PracticeNoteSurface.Air, Kind = PracticeNoteKind.Sky };
        var moving = new PracticeNote { Start = 1, End = 2, Lane = 1, EndLane = 4, Width = 0.5f, EndWidth = 0.5f, Surface = PracticeNoteSurface.Air, Kind = PracticeNoteKind.Sky };
        var mouse = CoachingMouseContext.Analyze(new[] { fixedField }, new[] { 0 }, 0, 3);
        Assert.True(mouse.Field && mouse.FixedField && !mouse.Flick);
        mouse = CoachingMouseContext.Analyze(new[] { fixedField, moving }, new[] { 0, 1 }, 0, 3);
        Assert.False(mouse.FixedField);
        Assert.StartsWith("本段连同前后衔接需要鼠标", mouse.Advice);
        Assert.NotEqual(mouse.Key, CoachingMouseContext.Analyze(new[] { fixedField }, new[] { 0 }, 0, 3).Key);
        Assert.Equal("h22", CoachingHoldContext.Analyze(trill, Enumerable.Range(0, 5).ToList(), 0, 4).Key);

        Assert.Equal("s1:keyboard-0:6:", CoachingScenario.At(trill, 3));
        Assert.Equal("s1:keyboard-0:0:", CoachingScenario.At(new[] { Tap(1, 2) }, 0));
        Assert.Equal("s1:keyboard-0:0:c", CoachingScenario.At(new[] { Tap(1, 2), Tap(1, 3) }, 0));
        Assert.Null(CoachingScenario.At(trill, -1));
        Assert.Equal(CoachingScenario.DiscreteContext(trill, 2), CoachingScenario.DiscreteContext(trill, 4));
        Assert.NotEqual(CoachingScenario.DiscreteContext(trill, 3), CoachingScenario.DiscreteContext(new[] { Tap(1, 2) }, 0));
    }
}
