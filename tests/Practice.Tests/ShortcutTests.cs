/*
 * Drives the whole plug-in through GameHost and Player: keys, clicks, waits and screenshots.
 * Results are read from the config file, from the text drawn in the GUI and from the log. Two runs
 * in the same folder show that settings survive a restart. The last two tests exercise
 * ScreenshotVisibility and PracticeShortcuts directly. For the shortcuts they supply a fake
 * held-key set and a save callback whose result the test controls.
 */
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;
using InFalsusPractice;
using UnityEngine;
using Xunit;

namespace Practice.Tests;

/// <summary>The shortcut editor, hiding the interface, screenshots and the status overlay.</summary>
public class ShortcutTests
{
    static bool Shown(string text) => GameHost.Shown(text);
    static string Config => File.ReadAllText(GameHost.ConfigFile);

    [Fact]
    public void EditorBindsRefusesCancelsClearsAndResets()
    {
        GameHost.Song();
        Player.Pause();
        Player.Key("F8");
        Assert.True(Player.Click("设置"));
        // Picks the fourth "修改" button, which edits slot 3. In the config that slot is written as
        // Pause.
        GameHost.ClickNth("修改", 3);
        Player.Key("Ctrl+P");
        Assert.Contains("Pause = Ctrl+P", Config);
        Assert.True(Shown("已保存：暂停 / 继续练习"));
        GameHost.ClickNth("修改", 4);
        // Slot 4 is offered the chord slot 3 already holds. It is refused with a conflict message,
        // and after Esc its config line still reads ReturnA = None.
        Player.Key("Ctrl+P");
        Assert.True(Shown("与“暂停 / 继续练习”冲突"));
        Player.Key("Esc");
        Assert.True(Shown("已取消，原绑定保持。"));
        Assert.Contains("ReturnA = None", Config);
        GameHost.ClickNth("清除", 0);
        Assert.Contains("Pause = None", Config);
        Assert.True(Player.Click("恢复默认"));
        Assert.True(Shown("已恢复默认 F8 / F9 / F10。"));
        Assert.Contains("ControlPanel = F8", Config);
        Player.Resume();
    }

    [Fact]
    public void ABoundChordWorksAfterARestart()
    {
        var folder = Path.Combine(GameHost.Root, "restart-shortcut");
        // Both runs share one folder, so the chord saved by the first run is loaded again by the
        // second.
        GameHost.Run(folder, "wait 1.2", "pause", "key F8", "click 设置", "wait 0.2", "click 1107 181", "key Ctrl+P", "wait 0.2");
        var second = GameHost.Run(folder, "wait 1.2", "key F9", "key Ctrl+P", "wait 0.3", "state", "wait 0.3", "state");
        var states = second.Split("scene: song").Skip(1).ToArray();
        Assert.Equal(2, states.Length);
        Assert.All(states, state => Assert.Contains(", paused", state));
        // Two state dumps 0.3 s apart are both paused and show the same start of position, so the
        // bound Ctrl+P paused playback.
        Assert.Equal(states[0].Split("position")[1][..8], states[1].Split("position")[1][..8]);
    }

    [Fact]
    public void HidingKeysAndTheGamesScreenshotHideEverything()
    {
        GameHost.Song();
        Player.Key("F10");
        Assert.Empty(GUI.Drawn);
        Player.Key("F10");
        Assert.NotEmpty(GUI.Drawn);
        // F12 hides everything, and the interface returns by itself within the 1.6 s wait.
        Player.Key("F12");
        Assert.Empty(GUI.Drawn);
        Player.Wait(1.6);
        Assert.NotEmpty(GUI.Drawn);
        Player.Key("F8");
        Assert.True(Player.Click("截图自动隐藏：开"));
        // Clicking the toggle turns HideOnScreenshot off and saves it. After that, PrintScreen
        // leaves the interface drawn.
        Assert.Contains("HideOnScreenshot = false", Config);
        Player.Key("PrintScreen");
        Assert.NotEmpty(GUI.Drawn);
        Assert.True(Player.Click("截图自动隐藏：关"));
        Player.Key("F8");
        Player.Screenshot();
        Assert.Empty(GUI.Drawn);
        Player.Wait(0.1);
        Assert.NotEmpty(GUI.Drawn);
        // The interface is hidden while a screenshot is taken and comes back 0.1 s later, even
        // when the capture fails.
        Player.Screenshot(fail: true);
        Assert.Empty(GUI.Drawn);
        Player.Wait(0.1);
        Assert.NotEmpty(GUI.Drawn);
    }

    [Fact]
    public void TheStatusGoesToTheOverlayUnlessThatIsTurnedOff()
    {
        GameHost.Song();
        // While the status is kept from capture, it is not drawn in the GUI, even though the
        // overlay failed to start.
        Assert.Contains("练习状态浮层失败：RegisterClass: 0", string.Join("\n", GameHost.AllLog));
        Assert.False(Shown("练习未启用"));
        Plugin.HideStatusFromCaptureSetting.Value = false;
        try
        {
            Player.Wait(0.1);
            Assert.True(Shown("练习未启用"));
        }
        finally { Plugin.HideStatusFromCaptureSetting.Value = true; }
    }

    [Fact]
    public void CaptureVisibilityFollowsItsTiming()
    {
        var visibility = new ScreenshotVisibility();
        // A capture seen at 10 hides until between 11.4 and 11.6. A capture with false first
        // leaves the interface shown, as does any capture while AutoHide is off.
        visibility.ObserveCapture(true, true, 10);
        Assert.True(visibility.Hidden(11.4));
        Assert.False(visibility.Hidden(11.6));
        visibility.ObserveCapture(false, true, 20);
        Assert.False(visibility.Hidden(20.1));
        visibility.AutoHide = false;
        visibility.ObserveCapture(true, true, 30);
        Assert.False(visibility.Hidden(30.1));
        // A game screenshot hides regardless of time until EndGameScreenshot. Hide keeps the
        // interface hidden on its own.
        visibility.BeginGameScreenshot();
        Assert.True(visibility.Hidden(40));
        visibility.EndGameScreenshot();
        visibility.Hide();
        Assert.True(visibility.Hidden(50));
    }

    [Fact]
    public void CaptureTakesAChordWithModifiersAndKeepsTheRequiredBindings()
    {
        var held = new HashSet<int>();
        ShortcutChord[] saved = null;
        bool saving = true;
        var shortcuts = new PracticeShortcuts(key => held.Contains(key), values => { saved = values; return saving; });
        void Poll(params int[] keys) { held.Clear(); held.UnionWith(keys); shortcuts.Poll(true, true); }
        shortcuts.OpenEditor();
        // Clearing slot 0 is refused, because that binding is required.
        Assert.False(shortcuts.Clear(0, true));
        shortcuts.BeginCapture(4, true);
        // Holding 17 and 16 with 'R' builds Ctrl+Shift+R. Nothing is saved while any key is still
        // held, and the chord is committed on the empty poll that follows.
        Poll(); Poll(17, 16); Poll(17, 16, 'R'); Poll(17);
        Assert.Null(saved);
        Poll();
        Assert.Equal("Ctrl+Shift+R", shortcuts.Binding(4).ConfigText);
        Assert.Equal("Ctrl+Shift+R", saved[4].ConfigText);
        shortcuts.BeginCapture(5, true);
        // 27 cancels the capture but leaves the editor open.
        Poll(); Poll(27);
        Assert.False(shortcuts.Capturing);
        Assert.True(shortcuts.EditorOpen);
        saving = false;
        // When the save callback returns false, the slot keeps its old None and a failure message
        // is set.
        shortcuts.BeginCapture(5, true);
        Poll(); Poll('T'); Poll();
        Assert.Equal("None", shortcuts.Binding(5).ConfigText);
        Assert.Equal("保存失败，原绑定已保留。", shortcuts.Message);
    }
}
