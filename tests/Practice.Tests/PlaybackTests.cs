using HarmonyLib;
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;
using InFalsusPractice;
using Xunit;

namespace Practice.Tests;

/// <summary>Practice playback through the plug-in and the stand-in game, as a player drives it.</summary>
public class PlaybackTests
{
    static GameScene Scene => GameScene._xn;
    static double Audio => Scene._gN._miA();
    static bool Playing => Scene._gN._IiA();

    /// <summary>Practice on, the panel open, at a speed, keeping pitch or not (speed and pitch are remembered across runs).</summary>
    static void PracticeAt(string speed, bool keepPitch = false)
    {
        GameHost.PracticeWithPanel();
        Assert.True(Player.Click(speed));
        Player.Wait(0.05);
        if (UnityEngine.GUI.Drawn.Any(d => d.Text == "音高：不变调") != keepPitch) Assert.True(Player.Click("音高："));
        Player.Wait(0.3);
    }

    static void Normal()
    {
        Player.Click("1.00×");
        Player.Click("音高：不变调");
        Player.Wait(0.2);
    }

    [Fact]
    public void F9TurnsPracticeAndItsUpdateHookOnAndOff()
    {
        GameHost.Song();
        var update = AccessTools.Method(typeof(_E._VD), nameof(_E._VD.Advance));
        Player.Key("F9");
        Assert.Contains("练习开启：本局播放控制已接管", GameHost.Log);
        Assert.Single(Harmony.GetPatchInfo(update).Prefixes);
        Player.Key("F9");
        Assert.Contains("练习关闭：", GameHost.Log);
        Assert.Empty(Harmony.GetPatchInfo(update).Prefixes);
    }

    [Fact]
    public void ThreeQuarterSpeedRunsTheAudioSlowerAndScalesTheOffsets()
    {
        GameHost.Song();
        PracticeAt("0.75×");
        double start = Audio; var clock = System.Diagnostics.Stopwatch.StartNew();
        Player.Wait(0.6);
        double rate = (Audio - start) / clock.Elapsed.TotalSeconds;
        Assert.InRange(rate, 0.70, 0.80);
        Assert.Equal((-15, 23), (GameScene._DN._VEA, Scene.track._rnA));
        Normal();
        Assert.Equal((-20, 30), (GameScene._DN._VEA, Scene.track._rnA));
        Assert.Equal(1f, Scene._gN._DvA._IvA);
    }

    [Fact]
    public void KeepingPitchPutsTwoPitchShiftsOnTheChannel()
    {
        GameHost.Song();
        PracticeAt("0.75×", keepPitch: true);
        var dsps = Player.State().Split('\n').Where(line => line.Contains("(pitch shift)")).ToArray();
        Assert.Equal(2, dsps.Length);
        Assert.All(dsps, line => Assert.Contains($"pitch {Math.Sqrt(1 / 0.75):0.0000}, fft 512", line));
        Normal();
        Assert.Contains("channel DSPs: none", Player.State());
    }

    [Fact]
    public void PanelPauseHoldsAudioAndChartAndContinuesFromThere()
    {
        GameHost.Song();
        PracticeAt("1.00×");
        Assert.True(Player.Click("暂停"));
        Player.Wait(0.2);
        double held = Audio, chart = GameScene._DN._WEA;
        Player.Wait(0.4);
        Assert.False(Playing);
        Assert.Equal((held, chart), (Audio, GameScene._DN._WEA));
        Assert.True(Player.Click("继续播放"));
        Assert.True(GameHost.Until(() => Playing, 1));
        Assert.InRange(Audio - held, 0, 0.3);
    }

    [Fact]
    public void TheGamesResumeButtonCollapsesThePanel()
    {
        GameHost.Song();
        Player.Key("F8");
        Player.Pause();
        Assert.Contains("\"练习控制\"", Player.Screen());
        Player.Resume();
        Player.Wait(0.1);
        Assert.DoesNotContain("\"练习控制\"", Player.Screen());
    }

    [Fact]
    public void LoopPausesAtBCountsDownAndReturnsToA()
    {
        GameHost.Song();
        PracticeAt("1.00×");
        GameHost.ClickNth("设为预览", 0);
        double a = Audio;
        Player.Wait(0.8);
        GameHost.ClickNth("设为预览", 1);
        Assert.True(Player.Click("开启 A–B 循环"));
        Assert.True(GameHost.Until(() => !Playing, 2));
        var paused = System.Diagnostics.Stopwatch.StartNew();
        Assert.True(GameHost.Until(() => Playing, 4));
        Assert.InRange(paused.Elapsed.TotalSeconds, 1.7, 3.0);
        Assert.InRange(Audio + GameScene._DN._VEA * .001, a - 0.1, a + 0.3);
        Assert.Contains(UnityEngine.GUI.Drawn, d => d.Text != null && d.Text.Contains("循环 1 次"));
    }

    [Fact]
    public void ReturnToAJumpsBackAndCountsEarlierNotesAsDone()
    {
        GameHost.Song(seconds: 3.2);
        PracticeAt("1.00×");
        Player.Click("设为预览");
        GameHost.ClickNth("设为预览", 0);
        Assert.True(Player.Click("回到 A"));
        Assert.True(GameHost.Until(() => GameHost.Log.Contains("练习回跳完成"), 4));
        Assert.Matches("练习回跳完成，时钟与显示复位已同步：[0-9.]+ 秒，跳过 [1-9][0-9]* / 18 个判定", GameHost.Log);
        var chart = ifapp.Game.LogicalNotePlayer._Qe._ve;
        var records = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<_K._cH>(chart._cd._object.Pointer);
        double target = GameScene._DN._WEA;
        Assert.All(records.Where(r => r.AbsoluteMs < target * 1000 - 300), r => Assert.Equal(1, r.Finalized));
    }

    [Fact]
    public void PractisedRunsAreNotSavedAndNormalRunsAre()
    {
        GameHost.Song(GameHost.ShortChart);
        Assert.True(GameHost.Until(() => Song.Current?.From?.Chart.BaseName == "short_etude" && GameScene._xn == null, 6));
        Assert.Contains("result short_etude:1", string.Join(";", Saves.Saved));
        lock (Saves.Saved) Saves.Saved.Clear();
        GameHost.Song(GameHost.ShortChart, 0.3);
        Player.Key("F9");
        Assert.True(GameHost.Until(() => GameScene._xn == null, 8));
        Assert.Contains("练习成绩已拦截", GameHost.Log);
        Assert.Empty(Saves.Saved);
    }

    [Fact]
    public void TheSongsEndRestoresWhatTheGameHad()
    {
        GameHost.Song(GameHost.ShortChart, 0.9);
        PracticeAt("0.75×", keepPitch: true);
        Assert.False(GameScene._DN._UEA._aCb);
        var scene = Scene;
        Assert.True(GameHost.Until(() => scene._lN == GameScene._nB.Ended, 8));
        Player.Wait(0.2);
        Assert.Equal((-20, 30), (GameScene._DN._VEA, scene.track._rnA));
        Assert.True(GameScene._DN._UEA._aCb);
        Assert.Contains("channel DSPs: none", Player.State());
        Player.Key("F8");
        Assert.Contains(UnityEngine.GUI.Drawn, d => d.Text != null && d.Text.Contains("本局区间已清除"));
        Assert.True(GameHost.Until(() => GameScene._xn == null, 3));
        GameHost.Song();
        Player.Key("F8");
        Normal();
    }

    [Fact]
    public void TransportClampsSpeedAndKeepsSeeksBeforeTheEnd()
    {
        var scene = GameHost.Song();
        var transport = new GameTransport(scene);
        void Settle() => GameHost.Until(() => { transport.AdvanceControls(true, false); return !transport.BlocksGameplay; }, 3);
        transport.SetSpeed(5);
        Settle();
        Assert.Equal(1.2f, scene._gN._DvA._IvA);
        transport.Seek(100);
        Assert.Equal(15.999, transport.SeekTarget, 6);
        Assert.True(GameHost.Until(() => { transport.AdvanceControls(true, false); return scene._lN == GameScene._nB.Ended; }, 2));
        transport.Restore();
    }
}
