using System;
using System.Runtime.InteropServices;

namespace InFalsusPractice
{
    public enum UiLanguage
    {
        Chinese,
        English,
        Japanese
    }

    public enum PracticeCommandType
    {
        TogglePractice,
        TogglePanel,
        PanelClosed,
        ToggleSide,
        ToggleHideOnScreenshot,
        HideInterface,
        ToggleProjection,
        SetProjectionSeconds,
        TogglePreservePitch,
        ToggleShortcuts,
        SetLanguage,
        BeginShortcutCapture,
        CancelShortcutCapture,
        ClearShortcut,
        ResetShortcuts,
        SetSpeed,
        SetA,
        SetB,
        Seek,
        ToggleLoop,
        SetCountdown,
        TogglePause,
        RestartLoop
    }

    /// <summary>
    /// Stored in two bits of PracticeNote, so values must stay within 0 to 3.
    /// </summary>
    public enum PracticeNoteKind : byte
    {
        Tap,
        Hold,
        Flick,
        Sky
    }

    /// <summary>
    /// One byte keeps PracticeNote at 32 bytes.
    /// </summary>
    public enum PracticeNoteSurface : byte
    {
        All,
        Floor,
        Side,
        Air
    }

    /// <summary>
    /// Exact is None (no mistake); SmallExact, Near and Break order after it, so grades above
    /// SmallExact are the misses.
    /// </summary>
    public enum CoachingGrade
    {
        None,
        Exact = None,
        SmallExact,
        Near,
        Break,
        Unknown
    }

    [Flags]
    public enum CoachingFlags
    {
        None = 0,
        PausedBoundary = 1,
        Practice = 2,
        Seek = 4,
        Loop = 8,
        Unmatched = 16
    }

    [Flags]
    public enum ShortcutModifiers : byte
    {
        None = 0,
        Ctrl = 1,
        Alt = 2,
        Shift = 4
    }

    /// <summary>
    /// In the order of PracticeShortcuts.ConfigKeys.
    /// </summary>
    public enum ShortcutAction
    {
        ControlPanel,
        Practice,
        Visibility,
        Pause,
        ReturnA,
        ConfirmSeek,
        SetA,
        SetB,
        Loop,
        Projection
    }

    public enum ProjectionSelectionMode
    {
        Preview,
        SetA,
        SetB
    }

    /// <summary>
    /// The game scene's state; 0 to 2 come before play.
    /// </summary>
    public enum GameSceneState
    {
        Playing = 3
    }

    public enum CoachingPracticeScope
    {
        Segment,
        WholeChart
    }

    /// <summary>
    /// Stored as one byte, so values must stay within 0 to 255.
    /// </summary>
    public enum SkyEdgeCurve : byte
    {
        Linear,
        SineOut,
        SineIn
    }

    /// <summary>
    /// Explicit layout fixes the size at 12 bytes; offsets 4 to 7 hold no field, so tempo and
    /// measure data stay apart.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct TimingHeader
    {
        [FieldOffset(0)]
        public float Bpm;

        [FieldOffset(8)]
        public float BeatsPerMeasure;
    }
}
