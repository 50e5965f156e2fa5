/*
 * Binds the plug-in's settings from the loader's config file, applies the stored language, then
 * patches scene, results, judgement, track, pause and screenshot methods with static handlers
 * looked up by name on PracticeBehaviour, and finally registers and adds that behaviour. The score
 * guard is tried once at load and again from EnableControlHooks, which also adds the gameplay
 * prefix that DisableControlHook removes, with UpdateHooked recording whether it is in place. The
 * static Harmony instance, config file and setting entries are assigned in Load, so every other
 * member depends on Load having run first.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ifapp.Game.Runtime;
using ifapp.Game.Scenes;
using Il2CppInterop.Runtime.Injection;

namespace InFalsusPractice;

/// <summary>
/// What the mod loader calls: binds the settings, applies the saved language, patches the game's
/// methods with PracticeBehaviour's handlers and adds the behaviour.
/// </summary>
[BepInPlugin(Guid, "InFalsus Practice", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Serves as the plug-in guid and the Harmony id; DisableControlHook unpatches by this id, so
    /// it removes only prefixes owned by this plug-in.
    /// </summary>
    public const string Guid = "InFalsusPractice";
    private static Harmony _harmony = null!;
    private static ConfigFile _config = null!;
    private static ConfigEntry<string> _languageSetting = null!;
    public static ManualLogSource Logger = null!;
    public static ConfigEntry<bool> EnabledSetting = null!;
    public static ConfigEntry<double> SpeedSetting = null!;
    public static ConfigEntry<double> CountdownSetting = null!;
    public static ConfigEntry<bool> PreservePitchSetting = null!;
    public static ConfigEntry<bool> RightSideSetting = null!;
    public static ConfigEntry<bool> HideOnScreenshotSetting = null!;
    public static ConfigEntry<bool> HideStatusFromCaptureSetting = null!;
    public static ConfigEntry<bool> ProjectionHiddenSetting = null!;
    public static ConfigEntry<double> ProjectionSetting = null!;
    public static ConfigEntry<bool> CoachingSetting = null!;
    public static ConfigEntry<string>[] ShortcutSettings = null!;

    /// <summary>
    /// True while the per-frame gameplay prefix is patched.
    /// </summary>
    public static bool UpdateHooked { get; private set; }

    /// <summary>
    /// Looked up anew on each access; enabling and disabling must resolve the same method so the
    /// unpatch hits the prefix added earlier.
    /// </summary>
    private static MethodInfo GameUpdate => AccessTools.Method(typeof(_E._VD), nameof(_E._VD.Advance));

    public override void Load()
    {
        Logger = Log;
        _config = Config;
        EnabledSetting = Config.Bind("Practice", "Enabled", false, "练习模式（每次启动时关闭）");
        SpeedSetting = Config.Bind("Practice", "Speed", 1.0, "练习倍速，0.4–1.2");
        CountdownSetting = Config.Bind("Practice", "Countdown", 2.0, "循环间倒计时秒数，0–5");
        PreservePitchSetting = Config.Bind("Practice", "PreservePitch", false, "变速时保持音高");
        RightSideSetting = Config.Bind("Interface", "RightSide", false, "预览与面板放在右侧");
        HideOnScreenshotSetting = Config.Bind("Interface", "HideOnScreenshot", true, "按截图键时自动隐藏界面");
        HideStatusFromCaptureSetting = Config.Bind("Interface", "HideStatusFromCapture", true, "练习状态画在不被截图的浮层里");
        _languageSetting = Config.Bind("Interface", "Language", "zh-CN", "界面语言：zh-CN / en / ja");
        ProjectionHiddenSetting = Config.Bind("Projection", "Hidden", false, "隐藏谱面预览");
        ProjectionSetting = Config.Bind("Projection", "Seconds", 2.5, "谱面预览的时间跨度，0.5–8 秒");
        CoachingSetting = Config.Bind("Coaching", "Enabled", true, "结算时显示游玩复盘");
        // One entry per shortcut; PracticeShortcuts.ConfigKeys, Names and Default are indexed in
        // step with this array, so each must cover Count entries.
        ShortcutSettings = new ConfigEntry<string>[PracticeShortcuts.Count];
        for (int index = 0; index < ShortcutSettings.Length; index++)
            ShortcutSettings[index] = Config.Bind("Shortcuts", PracticeShortcuts.ConfigKeys[index],
                PracticeShortcuts.Default(index).ConfigText, PracticeShortcuts.Names[index]);
        // Parse turns the stored code into a language, and SaveLanguage later writes one back
        // through CodeFor.
        LocalText.Set(LocalText.Parse(_languageSetting.Value));

        _harmony = new Harmony(Guid);
        Patch(typeof(GameScene), nameof(GameScene.BeginRun), postfix: nameof(PracticeBehaviour.SceneEntered));
        Patch(typeof(GameScene), nameof(GameScene.Leave), prefix: nameof(PracticeBehaviour.SceneLeaving));
        Patch(typeof(ResultsScene), nameof(ResultsScene.Refresh), postfix: nameof(PracticeBehaviour.ResultsObserved));
        Patch(typeof(ResultsScene), nameof(ResultsScene.Close), prefix: nameof(PracticeBehaviour.ResultsLeaving));
        Patch(typeof(_E._VD), nameof(_E._VD.SettleJudgements), postfix: nameof(PracticeBehaviour.JudgementsObserved));
        // The track and judgement-scan prefixes stay on: they let the game run unless the
        // transport or a paused practice session holds it.
        Patch(typeof(TrackView), nameof(TrackView.Advance), prefix: nameof(PracticeBehaviour.BeforeTrackUpdate));
        Patch(typeof(_E._VD), nameof(_E._VD.ScanJudgements), prefix: nameof(PracticeBehaviour.BeforeJudgementScan));
        Patch(typeof(PauseLayer), nameof(PauseLayer.ResumeClicked), prefix: nameof(PracticeBehaviour.OfficialResumeClicked));
        Patch(typeof(ScreenshotTaker), nameof(ScreenshotTaker.Capture), prefix: nameof(PracticeBehaviour.GameScreenshotStarted));
        // Steps is an iterator method, so the hooks go on its enumerator's MoveNext: the postfix
        // runs after each step, and the finalizer sees an exception thrown inside a step.
        var step = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ScreenshotTaker), nameof(ScreenshotTaker.Steps)));
        _harmony.Patch(step, postfix: Handler(nameof(PracticeBehaviour.GameScreenshotStepFinished)),
            finalizer: Handler(nameof(PracticeBehaviour.GameScreenshotFailed)));
        Patch(typeof(ScreenshotTaker), nameof(ScreenshotTaker.Finished), postfix: nameof(PracticeBehaviour.GameScreenshotEnded));
        // A failure here does not stop loading; EnableControlHooks tries the install again when
        // practice is turned on.
        try { ScoreGuard.Install(_harmony); }
        catch (Exception error) { Log.LogWarning("成绩保护暂未就绪，开启练习时重试：" + error.Message); }

        // The managed type has to be registered with the IL2CPP runtime before AddComponent can
        // create an instance of it.
        ClassInjector.RegisterTypeInIl2Cpp<PracticeBehaviour>();
        AddComponent<PracticeBehaviour>();
        Log.LogInfo($"练习模组已载入：{PracticeShortcuts.Default(0).ConfigText} 控制面板，{PracticeShortcuts.Default(1).ConfigText} 练习开关");
    }

    /// <summary>
    /// The name has to match a static handler on PracticeBehaviour.
    /// </summary>
    private static HarmonyMethod Handler(string name) => new(typeof(PracticeBehaviour), name);

    /// <summary>
    /// A null name adds no handler of that kind, so each call sets just the hooks it names.
    /// </summary>
    private static void Patch(Type type, string method, string? prefix = null, string? postfix = null) =>
        _harmony.Patch(AccessTools.Method(type, method),
            prefix: prefix == null ? null : Handler(prefix),
            postfix: postfix == null ? null : Handler(postfix));

    public static void LogInfo(string message) => Logger.LogInfo(message);

    /// <summary>
    /// Saves the ten bindings into the [Shortcuts] section, then reloads the config file so that the
    /// bound entries hold them and a later save of another setting does not write old shortcuts back.
    /// </summary>
    public static bool SaveShortcuts(ShortcutChord[] bindings)
    {
        try
        {
            // Writes straight to the file rather than through the bound entries; an exception from
            // either the write or the reload is logged and reported as false.
            ShortcutPersistence.Save(_config.ConfigFilePath, bindings);
            _config.Reload();
            return true;
        }
        catch (Exception error)
        {
            Logger.LogWarning("快捷键保存失败：" + error.Message);
            return false;
        }
    }

    public static void SaveLanguage(UiLanguage language)
    {
        // Stores the code of LocalText.Language after Set rather than of the argument, so the
        // saved code matches the language that is actually in effect.
        LocalText.Set(language);
        _languageSetting.Value = LocalText.CodeFor(LocalText.Language);
    }

    /// <summary>
    /// Installs the score guard (retrying until it is ready) and the gameplay prefix; safe to call
    /// again. False when either fails, so practice stays off.
    /// </summary>
    public static bool EnableControlHooks()
    {
        try
        {
            // The second check is needed because Install can return without the guard reporting
            // ready, and practice must then stay off.
            if (!ScoreGuard.Ready) ScoreGuard.Install(_harmony);
            if (!ScoreGuard.Ready) return false;
            // The flag keeps a repeated call from adding the same prefix a second time.
            if (!UpdateHooked)
            {
                _harmony.Patch(GameUpdate, prefix: Handler(nameof(PracticeBehaviour.BeforeGameUpdate)));
                UpdateHooked = true;
            }
            return true;
        }
        catch (Exception error)
        {
            Logger.LogWarning("成绩保护未就绪：" + error.Message);
            return false;
        }
    }

    public static void DisableControlHook()
    {
        if (!UpdateHooked) return;
        // Removes only this id's prefixes on that method, leaving patches from other owners in
        // place.
        try { _harmony.Unpatch(GameUpdate, HarmonyPatchType.Prefix, _harmony.Id); }
        catch (Exception error) { Logger.LogWarning("移除练习控制钩子失败：" + error.Message); }
        // Cleared even when unpatching throws, so a later enable adds the prefix again instead of
        // trusting a stale flag.
        UpdateHooked = false;
    }
}
