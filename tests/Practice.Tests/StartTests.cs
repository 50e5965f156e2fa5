/*
 * Starts the plug-in as the mod loader does. Each test either runs it twice in one folder to check
 * that the panel side and the language persist, or loads a song and checks the log and the drawn
 * panel.
 */
using ifapp.Game.Runtime;
using Xunit;

namespace Practice.Tests;

/// <summary>The start: the plug-in loaded as the mod loader loads it, on a song of the stand-in game.</summary>
public class StartTests
{
    [Fact]
    public void PanelSideIsThereAtTheNextStart()
    {
        var folder = Path.Combine(GameHost.Root, "restart-side");
        // Only the second run shows whether the side chosen with "→" was saved. That run must show
        // "←" and no "→".
        var first = GameHost.Run(folder, "wait 1.2", "key F8", "wait 0.2", "click →", "wait 0.2");
        Assert.Contains("练习模组已载入", first);
        var second = GameHost.Run(folder, "wait 1.2", "key F8", "wait 0.2", "screen");
        Assert.Contains("\"←\"", second);
        Assert.DoesNotContain("\"→\"", second);
    }

    [Fact]
    public void EnglishStaysAfterARestart()
    {
        var folder = Path.Combine(GameHost.Root, "restart-language");
        GameHost.Run(folder, "wait 1.2", "key F8", "wait 0.2", "click 设置", "wait 0.2", "click English", "wait 0.2");
        var second = GameHost.Run(folder, "wait 1.2", "key F8", "wait 0.2", "screen");
        Assert.Contains("\"Practice\"", second);
        Assert.DoesNotContain("\"练习控制\"", second);
    }

    [Fact]
    public void SongIsFoundAndItsChartRead()
    {
        GameHost.Song();
        Assert.Contains("载入练习谱面 sample_etude:2，时长 16.00 秒", GameHost.Log);
        Assert.Contains("谱面小节时序已载入：8 个小节区间", GameHost.Log);
    }

    [Fact]
    public void F8OpensMovesAndClosesThePanel()
    {
        GameHost.Song();
        Player.Key("F8");
        Assert.Contains("\"练习控制\"", Player.Screen());
        // Remembers the title's x so the test can see the panel move right after "→", which takes
        // effect within the 0.1 s wait.
        float left = UnityEngine.GUI.Drawn.Last(d => d.Text == "练习控制").Rect.x;
        Assert.True(Player.Click("→"));
        Player.Wait(0.1);
        Assert.True(UnityEngine.GUI.Drawn.Last(d => d.Text == "练习控制").Rect.x > left);
        Assert.True(Player.Click("←"));
        Player.Key("F8");
        Assert.DoesNotContain("\"练习控制\"", Player.Screen());
    }
}
