using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace InFalsusPractice;

[BepInPlugin("InFalsusPractice", "InFalsusPractice", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    public static ManualLogSource Logger = null!;
    public static ConfigEntry<bool> EnabledSetting = null!;
    public static ConfigEntry<double> SpeedSetting = null!;
    public static ConfigEntry<double> RestSetting = null!;
    public static ConfigEntry<bool> PreservePitchSetting = null!;
    public static ConfigEntry<bool> RightSideSetting = null!;
    public static ConfigEntry<bool> HideOnScreenshotSetting = null!;
    public static ConfigEntry<bool> HideStatusFromCaptureSetting = null!;
    public static ConfigEntry<bool> ProjectionHiddenSetting = null!;
    public static ConfigEntry<double> ProjectionSetting = null!;
    public static ConfigEntry<bool> CoachingSetting = null!;
    public static ConfigEntry<string>[] ShortcutSettings = null!;
    public static bool UpdateHooked { get; private set; }

    public override void Load() { Logger = Log; }

    public static void LogInfo(string message) => Logger.LogInfo(message);

    public static bool SaveShortcuts(ShortcutChord[] bindings) => false;

    public static void SaveLanguage(UiLanguage language) { }

    public static bool EnableControlHooks() => false;

    public static void DisableControlHook() { }
}
