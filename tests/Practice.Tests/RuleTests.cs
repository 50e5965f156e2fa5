/*
 * Checks the plug-in's rules without the game by driving its plain types directly: PracticeSession
 * over a fake transport, the command router, chord parsing, shortcut loading and saving,
 * LocalText, ChartCache and PlaybackPlan. Each test builds fresh objects and asserts on the values
 * they report back. Apart from the language setting that one test restores, nothing is shared
 * between tests.
 */
using InFalsusPractice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Practice.Tests;

/// <summary>Rules the jobs rest on that run without the game.</summary>
public class RuleTests
{
    /// <summary>
    /// Fake transport that is always ready, has a 100 s duration and logs each speed, pause and
    /// seek call in order. ExternalPaused plays the game's own pause, which the session has to
    /// respect.
    /// </summary>
    sealed class Transport : IPracticeTransport
    {
        public bool Ready => true;
        public double Time { get; set; }
        public double Duration { get; set; } = 100;
        public bool IsPaused { get; set; }
        public bool ExternalPaused { get; set; }
        public readonly List<string> Calls = new();
        public void SetSpeed(double speed) => Calls.Add("speed " + speed);
        public void SetPaused(bool paused) { IsPaused = paused; Calls.Add("paused " + paused); }
        public void Seek(double time) { Time = time; Calls.Add("seek " + time); }
    }

    [Fact]
    public void SessionKeepsBoundsOrderedWithTheMinimumLoop()
    {
        var session = new PracticeSession();
        session.Attach("song:2", new Transport());
        // A B below A is not swapped. The pair ends against the 100 s duration with the 0.25 s
        // minimum loop between the two ends.
        session.SetBounds(99.9, 50);
        Assert.Equal((99.75, 100.0), (session.A, session.B));
        session.SetBounds(10, 20);
        // Moving A past B pushes B to A + 0.25. Moving B below A pulls A to B − 0.25.
        session.SetA(25);
        Assert.Equal((25.0, 25.25), (session.A, session.B));
        session.SetB(5);
        Assert.Equal((4.75, 5.0), (session.A, session.B));
        session.SetLoop(true);
        Assert.True(session.LoopEnabled);
    }

    [Fact]
    public void SessionClampsSpeedAndCountdown()
    {
        var session = new PracticeSession();
        // Speed is rounded to two decimals and kept within 0.4 to 1.2. NaN leaves the previous
        // value, which is 0.4 here.
        session.SetSpeed(0.756); Assert.Equal(0.76, session.Speed);
        session.SetSpeed(2); Assert.Equal(1.2, session.Speed);
        session.SetSpeed(0.1); Assert.Equal(0.4, session.Speed);
        session.SetSpeed(double.NaN); Assert.Equal(0.4, session.Speed);
        // The countdown is capped at 5 s, rounded to tenths and floored at 0.
        session.SetCountdown(7); Assert.Equal(5, session.CountdownSeconds);
        session.SetCountdown(1.26); Assert.Equal(1.3, session.CountdownSeconds);
        session.SetCountdown(-1); Assert.Equal(0, session.CountdownSeconds);
    }

    [Fact]
    public void PausedCountdownIsFrozenAndRebasedOnResume()
    {
        var transport = new Transport();
        var session = new PracticeSession();
        session.Attach("song:2", transport, enableRequested: true);
        session.SetBounds(10, 20);
        session.RestartLoop(0);
        // The countdown pauses after 0.5 s and reports 1.5 s left at time 5. That remaining time
        // is frozen while paused, so the countdown runs 2 s in all.
        session.SetPaused(true, 0.5);
        Assert.Equal(1.5, session.CountdownRemaining(5));
        // Resuming at 5 rebases the countdown. At 6 it is still running, and at 6.5 its 1.5 s are
        // up, so the transport seeks to A = 10.
        session.SetPaused(false, 5);
        session.Tick(6);
        Assert.True(session.CountingDown);
        session.Tick(6.5);
        Assert.Equal(10, transport.Time);
        Assert.True(session.BlocksJudgementScan == false);
    }

    [Fact]
    public void TheGamesPauseHoldsWhenThePlayerResumesOrTheCountdownIsCancelled()
    {
        var transport = new Transport();
        var session = new PracticeSession();
        session.Attach("song:2", transport, enableRequested: true);
        session.SetPaused(true, 0);
        transport.ExternalPaused = true;
        session.Tick(0.5);
        // The player resuming does not lift the game's own pause. The transport only unpauses on
        // the first Tick after ExternalPaused clears.
        session.SetPaused(false, 1);
        Assert.True(transport.IsPaused);
        transport.ExternalPaused = false;
        session.Tick(2);
        Assert.False(transport.IsPaused);
        session.SetBounds(10, 20);
        session.RestartLoop(3);
        transport.ExternalPaused = true;
        session.Tick(3.5);
        // Cancelling the loop countdown during the game's pause also leaves the transport paused.
        session.SetLoop(false);
        Assert.True(transport.IsPaused);
    }

    [Fact]
    public void RouterDropsStaleCommandsAndFiltersWhileTheEditorIsOpen()
    {
        var router = new PracticeCommandRouter();
        // An unknown command type and a SetSpeed with NaN are both refused at Enqueue.
        Assert.False(router.Enqueue(new PracticeCommand((PracticeCommandType)999), 1, 0, 0));
        Assert.False(router.Enqueue(new PracticeCommand(PracticeCommandType.SetSpeed, double.NaN), 1, 0, 0));
        router.Enqueue(new PracticeCommand(PracticeCommandType.TogglePractice), 1, 0, 0);
        router.Enqueue(new PracticeCommand(PracticeCommandType.TogglePanel), 2, 0, 0);
        router.Enqueue(new PracticeCommand(PracticeCommandType.ToggleSide), 2, 0, 1);
        // Only the entry whose values match those given to TryTake is returned. The two others are
        // dropped rather than kept, which leaves the queue empty.
        Assert.True(router.TryTake(2, 1, false, out var taken));
        Assert.Equal(PracticeCommandType.ToggleSide, taken.Command.Type);
        Assert.Equal(0, router.Count);

        var editing = new[] { PracticeCommandType.ToggleShortcuts, PracticeCommandType.BeginShortcutCapture, PracticeCommandType.CancelShortcutCapture, PracticeCommandType.ClearShortcut, PracticeCommandType.ResetShortcuts, PracticeCommandType.SetLanguage, PracticeCommandType.TogglePanel, PracticeCommandType.HideInterface };
        // While the editor flag is true, TryTake passes only the editing commands, in their queued
        // order. TogglePractice at the front and SetSpeed at the end are dropped.
        foreach (var type in editing.Prepend(PracticeCommandType.TogglePractice).Append(PracticeCommandType.SetSpeed))
            router.Enqueue(new PracticeCommand(type), 3, 0, 0);
        var through = new List<PracticeCommandType>();
        while (router.TryTake(3, 0, true, out taken)) through.Add(taken.Command.Type);
        Assert.Equal(editing, through);
    }

    [Fact]
    public void ChordsParseAndPrintAsConfigText()
    {
        // Parsing ignores case and the order of modifiers. ConfigText always prints Ctrl before
        // Shift.
        Assert.True(ShortcutChord.TryParse("shift+ctrl+k", out var chord));
        Assert.Equal("Ctrl+Shift+K", chord.ConfigText);
        Assert.True(ShortcutChord.TryParse(" None ", out chord));
        Assert.Equal("None", chord.ConfigText);
        Assert.False(ShortcutChord.TryParse("Ctrl+", out _));
        Assert.False(ShortcutChord.TryParse("Ctrl+Ctrl+K", out _));
        // Alt+F4 is refused, yet the parsed chord is still written to the out value.
        Assert.False(ShortcutChord.TryParse("Alt+F4", out chord));
        Assert.Equal(new ShortcutChord(115, ShortcutModifiers.Alt), chord);
        Assert.False(ShortcutChord.TryParse("F12", out _));
        // DisplayText can differ from the spelling used in the config.
        Assert.Equal("Num+", new ShortcutChord(107).DisplayText);
    }

    [Fact]
    public void LoadingResetsClashingAndEmptyRequiredBindings()
    {
        var shortcuts = new PracticeShortcuts();
        // Slot 0's "None" is replaced by its default F8, because that binding is required. The
        // clashing Ctrl+P pair resets slot 2 to F10 and slot 3 to None. "bogus" in slot 5 becomes
        // None, while Q stays.
        shortcuts.Load(new[] { "None", "F9", "Ctrl+P", "Ctrl+P", "Q", "bogus", "", "", "", "" });
        Assert.Equal("F8", shortcuts.Binding(0).ConfigText);
        Assert.Equal("F10", shortcuts.Binding(2).ConfigText);
        Assert.Equal("None", shortcuts.Binding(3).ConfigText);
        Assert.Equal("Q", shortcuts.Binding(4).ConfigText);
        Assert.Equal("None", shortcuts.Binding(5).ConfigText);
        // Swapped and duplicated keys all fall back to the defaults F8, F9, F10 and None.
        shortcuts.Load(new[] { "F9", "F8", "F10", "F8" });
        Assert.Equal(new[] { "F8", "F9", "F10", "None" }, Enumerable.Range(0, 4).Select(i => shortcuts.Binding(i).ConfigText));
    }

    [Fact]
    public void SavingShortcutsRewritesOnlyTheirSection()
    {
        var path = Path.Combine(Path.GetTempPath(), "practice-" + Guid.NewGuid().ToString("N") + ".cfg");
        // Writes a config with a byte order mark, CRLF line ends, a comment line and sections on
        // either side of Shortcuts, to show that Save keeps all of them.
        File.WriteAllText(path, "\uFEFF[General]\r\nSpeed = 0.75\r\n\r\n[Shortcuts]\r\n## keep me\r\nPause = F5\r\n\r\n[Zeta]\r\nX = 1\r\n");
        var bindings = Enumerable.Range(0, 10).Select(PracticeShortcuts.Default).ToArray();
        bindings[3] = new ShortcutChord('P', ShortcutModifiers.Ctrl);
        ShortcutPersistence.Save(path, bindings);
        var bytes = File.ReadAllBytes(path);
        var text = File.ReadAllText(path);
        File.Delete(path);
        Assert.Equal(0xEF, bytes[0]);
        // Only the Pause line is rewritten. Keys that were missing, such as ControlPanel and
        // Projection, are added within the Shortcuts section, and Zeta stays at the end.
        Assert.StartsWith("[General]\r\nSpeed = 0.75\r\n\r\n[Shortcuts]\r\n## keep me\r\nPause = Ctrl+P\r\n", text);
        Assert.Contains("ControlPanel = F8\r\n", text);
        Assert.Contains("Projection = None\r\n", text);
        Assert.EndsWith("[Zeta]\r\nX = 1\r\n", text);
        bindings[4] = bindings[3];
        // Save throws ArgumentException on a duplicate chord, and again when required slot 0 is
        // left unbound.
        Assert.Throws<ArgumentException>(() => ShortcutPersistence.Save(path, bindings));
        bindings[4] = default; bindings[0] = default;
        Assert.Throws<ArgumentException>(() => ShortcutPersistence.Save(path, bindings));
    }

    [Fact]
    public void TemplatesTranslateWithTheirValue()
    {
        // The language is static, so the finally block puts back Chinese, the language the last
        // assertion relies on.
        try
        {
            LocalText.Set(UiLanguage.English);
            // The time value 01:12.5 inside the Chinese template is carried into the English and
            // Japanese translations.
            Assert.Equal("Start with the mistake around 01:12.5.", LocalText.T("先练 01:12.5 附近的失误处。"));
            LocalText.Set(UiLanguage.Japanese);
            Assert.Equal("まず01:12.5付近のミスを練習。", LocalText.T("先练 01:12.5 附近的失误处。"));
            // Parse trims and ignores case. An unknown code falls back to Chinese.
            Assert.Equal(UiLanguage.Japanese, LocalText.Parse(" JA-jp "));
            Assert.Equal(UiLanguage.Chinese, LocalText.Parse("xx"));
        }
        finally { LocalText.Set(UiLanguage.Chinese); }
        Assert.Equal("先练 01:12.5 附近的失误处。", LocalText.T("先练 01:12.5 附近的失误处。"));
    }

    /// <summary>
    /// Builds a buffer of count notes with starts 0, 1, 2, …, so a larger count gives a larger
    /// StorageBytes.
    /// </summary>
    static NoteBuffer Notes(int count)
    {
        var builder = new NoteBufferBuilder(count);
        for (int i = 0; i < count; i++) builder.Add(new PracticeNote { Start = i });
        return builder.Finish();
    }

    [Fact]
    public void ChartCacheEvictsTheLeastRecentByCountAndBytes()
    {
        // The cache allows at most 2 entries and 1000 bytes.
        var cache = new ChartCache(2, 1000);
        cache.Add("a", Notes(4)); cache.Add("b", Notes(4));
        // Reading "a" makes it the most recent, so adding "c" evicts "b" instead.
        Assert.True(cache.TryGetValue("a", out _));
        cache.Add("c", Notes(4));
        Assert.False(cache.TryGetValue("b", out _));
        Assert.True(cache.TryGetValue("a", out _) && cache.TryGetValue("c", out _));
        // A 40-note "a" is expected not to fit the byte limit. The old "a" is gone as well, which
        // leaves only "c".
        cache.Add("a", Notes(40));
        Assert.False(cache.TryGetValue("a", out _));
        Assert.Equal(1, cache.Count);
        Assert.Equal(Notes(4).StorageBytes, cache.ResidentBytes);
    }

    [Fact]
    public void PlaybackPlanTurnsEarlyTimeIntoLead()
    {
        // One second before the start at speed 0.5 gives 2 s of lead. At rate 100 that adds 200 to
        // 1000, making the anchor 1200 with audio starting at 0.
        var plan = PlaybackPlan.Resume(-1, 0.5, 1000, 100, 0.068);
        Assert.Equal((0.0, 1200L), (plan.AudioBase, plan.Anchor));
        plan = PlaybackPlan.Resume(3, 1, 1000, 100, 0.068);
        Assert.Equal((3.0, 1007L), (plan.AudioBase, plan.Anchor));
        // Only the first call is expected to count as a future start. Lowering the first value to
        // 1 or raising the second to 0.5 makes it false.
        Assert.True(PlaybackPlan.IsFutureStart(2, 0, 1001, 1000));
        Assert.False(PlaybackPlan.IsFutureStart(1, 0, 1001, 1000));
        Assert.False(PlaybackPlan.IsFutureStart(2, 0.5, 1001, 1000));
    }
}
