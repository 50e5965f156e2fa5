using System.Globalization;
using System.Text.RegularExpressions;
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;
using InFalsusPractice;
using UnityEngine;
using Xunit;

namespace Practice.Tests;

/// <summary>The chart preview beside the track: drawing, browsing, choosing A/B on it, seeking.</summary>
public class PreviewTests
{
    static bool Tiles => GUI.Drawn.Any(d => d.Texture != null && d.Text == null && d.Texture.height > 1000);
    static string Text(string start) => GUI.Drawn.LastOrDefault(d => d.Text != null && d.Text.StartsWith(start))?.Text;
    static double Seconds(string text) => TimeSpan.ParseExact(Regex.Match(text, @"\d\d:\d\d\.\d").Value, @"mm\:ss\.f", CultureInfo.InvariantCulture).TotalSeconds;

    [Fact]
    public void PreviewDrawsTheChartAndKeepsItsSpanAndHiding()
    {
        GameHost.Song();
        Player.Wait(0.2);
        Assert.True(Tiles);
        Assert.Contains(GUI.Drawn, d => d.Text == "▶");
        Assert.Contains(GUI.Drawn, d => d.Text is "2" or "3" && d.Rect.x < 59);
        Player.Key("F8");
        Assert.True(Player.Click("+"));
        Assert.Equal("3 秒", Text("3 秒"));
        Assert.Contains("Seconds = 3", File.ReadAllText(GameHost.ConfigFile));
        Assert.True(Player.Click("−"));
        Assert.True(Player.Click("隐藏预览"));
        Player.Wait(0.1);
        Assert.False(Tiles);
        Assert.Contains("Hidden = true", File.ReadAllText(GameHost.ConfigFile));
        Assert.True(Player.Click("显示预览"));
        Player.Key("F8");
        Assert.True(Tiles);
    }

    [Fact]
    public void WheelBrowsesWithoutTouchingTheGame()
    {
        GameHost.Song();
        GameHost.PracticeWithPanel();
        double before = GameScene._xn._gN._miA();
        Player.Wheel(200, 400, 3);
        var browsed = Text("预览  ");
        Assert.NotNull(browsed);
        Assert.True(Seconds(browsed) > before + 0.3);
        Assert.InRange(GameScene._xn._gN._miA() - before, 0, 0.5);
        Assert.True(Player.Click("取消预览"));
        Assert.Null(Text("预览  "));
        Assert.NotNull(Text("点击／滚轮选择预览位置"));
    }

    [Fact]
    public void ShiftAndControlClicksOnThePreviewSetAAndB()
    {
        GameHost.Song();
        GameHost.PracticeWithPanel();
        Player.Click(200, 520, shift: true);
        Player.Click(200, 380, control: true);
        double a = Seconds(Text("A  ")), b = Seconds(Text("B  "));
        Assert.True(b > a);
        Assert.True(Player.Click("设置 A"));
        Player.Click(200, 450);
        Assert.InRange(Seconds(Text("A  ")), a + 0.1, b);
    }

    [Fact]
    public void ConfirmingABrowsedPositionSeeksThere()
    {
        GameHost.Song();
        GameHost.PracticeWithPanel();
        Player.Wheel(200, 400, 9);
        double target = Seconds(Text("预览  "));
        Assert.True(Player.Click("确认跳转"));
        Assert.True(GameHost.Until(() => GameHost.Log.Contains("练习回跳完成"), 3));
        Assert.InRange(GameScene._DN._WEA, target - 0.1, target + 0.4);
    }

    [Fact]
    public void LayoutKeepsTheRailBelowTheHudAndAboveTheTrack()
    {
        var hud = new HudArea(1400, 20, 1900, 200);
        var free = new ProjectionLayout(1920, 1080, 1.2f, false, hud);
        Assert.Equal(200 + 8 * 1.2f, free.Top, 3);
        Assert.Equal((1080 * 0.68f - 2 * 1.2f - free.Top) / 1.2f, free.ProjectionHeight, 3);
        var track = new TrackOutline(new[] { 40f, 560f, 760f }, new[] { 1080f, 560f, 300f });
        Assert.Equal(1080 - (300 - 40), track.CeilingOver(14, 300), 2);
        Assert.True(float.IsPositiveInfinity(track.CeilingOver(800, 900)));
        Assert.False(default(TrackOutline).Valid);
        var bounded = new ProjectionLayout(1920, 1080, 1.2f, false, hud, track: track);
        Assert.Equal((track.CeilingOver(bounded.Left, bounded.Left + 272 * 1.2f) - 2 * 1.2f - bounded.Top) / 1.2f, bounded.ProjectionHeight, 2);
        var right = new ProjectionLayout(1920, 1080, 1.2f, true, hud);
        Assert.Equal(1920 - 284 * 1.2f, right.Left, 3);
        Assert.True(right.PanelLeft + ProjectionLayout.ControlWidth * right.PanelScale <= right.Left);
    }

    [Fact]
    public void SelectionModesAndConfirmFollowTheirRules()
    {
        var selection = new PreviewSelection();
        selection.Observe(1, true, true, false, 5);
        selection.SelectMode((ProjectionSelectionMode)7);
        Assert.Equal(ProjectionSelectionMode.Preview, selection.Mode);
        selection.SelectMode(ProjectionSelectionMode.SetB);
        Assert.Equal(10.0, selection.PointerTime(12, 10));
        selection.Browse(double.NaN);
        Assert.Null(selection.SelectedTime);
        selection.Browse(7);
        Assert.True(selection.TryConfirm(out var target) && target == 7);
        Assert.False(selection.TryConfirm(out _));
        selection.Observe(1, true, true, true, 7);
        Assert.Null(selection.SelectedTime);
        Assert.Equal(ProjectionSelectionMode.SetB, selection.Mode);
        selection.Observe(2, true, true, false, 0);
        Assert.Equal(ProjectionSelectionMode.Preview, selection.Mode);
        Assert.Equal(ProjectionWindow.MinimumSpan, ProjectionWindow.ClampSpan(0.1));
        Assert.Equal(ProjectionWindow.MaximumSpan, ProjectionWindow.ClampSpan(20));
        Assert.Equal(ProjectionWindow.DefaultSpan, ProjectionWindow.ClampSpan(double.NaN));
    }
}
