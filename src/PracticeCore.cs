/*
 * Holds the practice mode's core model: a compact note record, the snapshot the UI reads, commands
 * and their queued form, panel visibility tracking, a transport abstraction, the A/B loop session
 * and keyboard shortcut chords. PracticeSession drives an IPracticeTransport, pushing speed and
 * pitch only while practice is enabled and the transport is Ready. Tick is polled with real time
 * to run the countdown and the loop restart, and Detach, SetEnabled(false) and EndSong undo the
 * transport changes. PracticeInterfaceState bumps PanelEpoch on each close or reset, so panel
 * toggles carrying an older epoch are refused.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace InFalsusPractice;

/// <summary>
/// Packs kind, sky edge curves and flick flags into one byte and the end width into a 16-bit
/// fixed-point field, so each note stays small.
/// </summary>
public struct PracticeNote {
    public double Start, End;
    public float Lane, EndLane, Width;
    // Bit 0-1：Normal/Flick/Sky。Bit 2-3/4-5：天键左右端点。Bit 6：右滑原始形状镜像。Bit 7：右滑水平方向。
    private byte _kindAndVariant;
    /// <summary>
    /// Runs for new PracticeNote() only; default(PracticeNote) and fresh array slots skip it,
    /// leaving Width and the other fields at their zero values.
    /// </summary>
    public PracticeNote() {
        Start = End = 0;
        Lane = EndLane = 0;
        Width = 1;
        _kindAndVariant = 0;
        Surface = PracticeNoteSurface.All;
        _endWidth = 0;
    }
    public PracticeNoteKind Kind {
        get => (PracticeNoteKind)(_kindAndVariant & 3);
        // Masks the incoming value to two bits and keeps bits 2–7, so setting Kind never disturbs
        // the curve or flick flags.
        set => _kindAndVariant = (byte)((_kindAndVariant & 0b1111_1100) | ((byte)value & 3));
    }
    public bool RightFlick {
        get => (_kindAndVariant & 0x80) != 0;
        set => _kindAndVariant = value ? (byte)(_kindAndVariant | 0x80) : (byte)(_kindAndVariant & ~0x80);
    }
    internal bool FlickMirrorInvariant {
        get => (_kindAndVariant & 0x40) != 0;
        set => _kindAndVariant = value ? (byte)(_kindAndVariant | 0x40) : (byte)(_kindAndVariant & ~0x40);
    }
    public SkyEdgeCurve LeftCurve {
        get => (SkyEdgeCurve)((_kindAndVariant >> 2) & 3);
        // Same read-modify-write as Kind, on bits 2–3; RightCurve below uses bits 4–5.
        set => _kindAndVariant = (byte)((_kindAndVariant & 0b1111_0011) | (((byte)value & 3) << 2));
    }
    public SkyEdgeCurve RightCurve {
        get => (SkyEdgeCurve)((_kindAndVariant >> 4) & 3);
        set => _kindAndVariant = (byte)((_kindAndVariant & 0b1100_1111) | (((byte)value & 3) << 4));
    }
    public PracticeNoteSurface Surface;
    private ushort _endWidth;
    /// <summary>
    /// Stored in 1/4096 steps, with 0 meaning "same as Width": setting 0.5 stores 2048 and reads
    /// back 0.5. The setter clamps to at least 1, so once assigned, EndWidth never falls back to
    /// Width; the largest storable value is 65535/4096, about 16.
    /// </summary>
    public float EndWidth { get => _endWidth == 0 ? Width : _endWidth / 4096f; set => _endWidth = (ushort)Math.Clamp((int)Math.Round(value * 4096), 1, ushort.MaxValue); }
}

/// <summary>
/// Mutable state bag for the UI; the initializers here are what it shows before anything fills the
/// fields in.
/// </summary>
public sealed class PracticeSnapshot {
    public bool Enabled, PanelVisible, RightSide, LoopEnabled, IsPaused, HasChart, HasA, HasB, Seeking, PreservePitch, ExternalPaused, UiHidden, IntroVisible, HideOnScreenshot = true, HideStatusFromCapture = true;
    public MusicalTimeline Timing;
    public double UiTime, Time, Duration, A, B;
    public double CountdownRemaining, CountdownSeconds = 2, ProjectionSeconds = 2.5, Speed = 1;
    public int LoopCount, RunId, CalibrationMs, EffectiveCalibrationMs;
    public bool ProjectionHidden;
    public bool InGameplay;
    public PracticeShortcuts Shortcuts;
    public bool CanEditShortcuts;
    public HudArea SongHud, PauseButtons, TopButtons, SmallPauseFrame;
    public TrackOutline LeftTrack, RightTrack;
    public string SongTitle = "", Status = "";
    public IReadOnlyList<PracticeNote> Notes = Array.Empty<PracticeNote>();
}

public readonly struct PracticeCommand {
    public readonly PracticeCommandType Type;
    public readonly double Value;
    /// <summary>
    /// Value defaults to 0 for commands that carry no argument.
    /// </summary>
    public PracticeCommand(PracticeCommandType type, double value = 0) { Type = type; Value = value; }
}

// Keeps the panel in step with the game's UI lifecycle.
public sealed class PracticeInterfaceState {
    /// <summary>
    /// _paused is the last pause flag seen; _pauseObserved says one has been seen at all;
    /// _resumeClosed marks that the panel was already closed for the current pause.
    /// </summary>
    private bool _seenPlayable, _pauseObserved, _paused, _resumeClosed;
    public bool PanelVisible { get; private set; }
    public int PanelEpoch { get; private set; }
    /// <summary>
    /// Incrementing PanelEpoch makes every TogglePanel call carrying the old epoch a no-op.
    /// </summary>
    public void ResetForRun() { PanelVisible = false; PanelEpoch++; _seenPlayable = _pauseObserved = _paused = _resumeClosed = false; }
    public bool ObserveSceneState(int state) {
        // Only after Playing has been seen does a drop to a lower non-negative state count as
        // leaving the run; negative states are ignored. Returns true when it reset.
        if (_seenPlayable && state >= 0 && state < (int)GameSceneState.Playing) { ResetForRun(); return true; }
        if (state == (int)GameSceneState.Playing) _seenPlayable = true;
        return false;
    }
    public bool CloseOnResume(bool explicitClick = false) {
        // Close click can coincide with its own resume; a prolonged pause requires an explicit second click.
        if (_resumeClosed && !explicitClick) return false;
        PanelVisible = false;
        PanelEpoch++;
        _resumeClosed = true;
        // Consume that resume so the next click opens the refreshed panel.
        _pauseObserved = true;
        _paused = true;
        return true;
    }
    public bool ObservePause(bool paused, bool resuming) {
        // A fresh pause entered without a resume re-arms closing, so the next resume may close the
        // panel again.
        if (paused && !_paused && !resuming) _resumeClosed = false;
        // Closing needs an earlier observed pause followed by an unpause or a resume signal:
        // (true,false) then (false,false) closes, but the very first call never closes.
        var closed = _pauseObserved && _paused && (!paused || resuming);
        _pauseObserved = true; _paused = paused;
        return closed && CloseOnResume();
    }
    public bool TogglePanel(int epoch, bool restoreHidden) {
        // A toggle from an older epoch is stale and is ignored.
        if (epoch != PanelEpoch) return false;
        // Explicit restoration must never become a toggle while its own
        // initial reveal is still draining through commands and Unity UI.
        if (restoreHidden) { PanelVisible = true; return true; }
        PanelVisible = !PanelVisible;
        return true;
    }
}

public readonly struct QueuedPracticeCommand {
    public readonly PracticeCommand Command;
    public readonly int RunId, PanelEpoch, ShortcutEpoch;
    /// <summary>
    /// ShortcutEpoch defaults to 0.
    /// </summary>
    public QueuedPracticeCommand(PracticeCommand command, int runId, int panelEpoch, int shortcutEpoch = 0) { Command = command; RunId = runId; PanelEpoch = panelEpoch; ShortcutEpoch = shortcutEpoch; }
}

/// <summary>
/// Default members let simple transports skip external pause, busy state and pitch handling; by
/// default Restore only resets speed to 1.
/// </summary>
public interface IPracticeTransport {
    bool Ready { get; }
    double Time { get; }
    double Duration { get; }
    bool IsPaused { get; }
    bool ExternalPaused => false;
    bool Busy => false;
    void SetSpeed(double speed);
    void SetPreservePitch(bool preservePitch) { }
    void SetPaused(bool paused);
    void Restore() => SetSpeed(1);
    void Seek(double time);
}

public sealed class PracticeSession {
    /// <summary>
    /// Speed is clamped to [0.4, 1.2], and the loop span is at least 0.25 seconds, or the whole
    /// song if that is shorter.
    /// </summary>
    public const double MinimumSpeed = 0.4, MaximumSpeed = 1.2, MinimumLoop = 0.25;
    public IPracticeTransport Transport { get; private set; }
    public string ChartKey { get; private set; }
    public bool Enabled { get; private set; }
    /// <summary>
    /// Set once practice has pushed any setting or position to the transport; while it is false,
    /// Tick pushes speed and pitch.
    /// </summary>
    public bool Tainted { get; private set; }
    public bool LoopEnabled { get; private set; }
    public bool UserPaused { get; private set; }
    public double Speed { get; private set; } = 1;
    public double CountdownSeconds { get; private set; } = 2;
    public bool PreservePitch { get; private set; }
    public double A { get; private set; }
    public double B { get; private set; }
    public bool HasA { get; private set; }
    public bool HasB { get; private set; }
    // Counts restart cycles only.
    public int LoopCount { get; private set; }
    public bool CountingDown => _deadline.HasValue;
    /// <summary>
    /// Busy blocks scanning even when practice is off; the pause and countdown reasons count only
    /// while Enabled.
    /// </summary>
    public bool BlocksJudgementScan => Transport?.Busy == true || Enabled && (UserPaused || CountingDown || Transport?.ExternalPaused == true);
    /// <summary>
    /// While paused by the player or the game, the remainder is frozen at the value captured then;
    /// otherwise it counts down to the deadline and stops at 0. For example, deadline 102 at
    /// realTime 101.5 gives 0.5.
    /// </summary>
    public double CountdownRemaining(double realTime) => _deadline is { } deadline ? UserPaused ? _remainingAtPause : _externalPauseAt.HasValue ? _remainingExternal : Math.Max(0, deadline - realTime) : 0;
    /// <summary>
    /// Non-null exactly while a loop countdown runs; holds the real time at which FinishLoop fires.
    /// </summary>
    private double? _deadline;
    /// <summary>
    /// Real time when Tick first saw the game's own pause; _remainingExternal is the countdown left
    /// at that moment.
    /// </summary>
    private double? _externalPauseAt;
    private double _remainingExternal;
    private double _remainingAtPause;
    // A transport we paused/played solely for the loop/seek machinery — distinct from the
    // player's own UserPaused — so leaving practice can release it back to the game rather
    // than leaving the song stalled at whatever point the loop logic had reached.
    private bool _pausedByUs;
    // Whether we have actually changed the transport from its unpatched state, so that
    // turning practice off or leaving the round can restore it.
    private bool _changedTransport;
    /// <summary>
    /// An earlier transport is detached first, so its changes are undone before the new one is
    /// taken; bounds, pause and countdown state start clean.
    /// </summary>
    public void Attach(string chartKey, IPracticeTransport transport, bool enableRequested = false) {
        if (Transport != null) Detach();
        Transport = transport; ChartKey = chartKey; Enabled = false; ClearRunBounds();
        Tainted = false; UserPaused = false; _deadline = null; _externalPauseAt = null; _changedTransport = false;
        if (enableRequested) SetEnabled(true);
    }
    public void Detach() {
        var restore = Transport;
        // The finally clears session state even if the transport throws in Restore or SetPaused.
        try {
            if (_changedTransport && restore is { }) { restore.Restore(); if (_pausedByUs && restore.Ready) restore.SetPaused(false); }
        } finally { Transport = null; ChartKey = null; Enabled = false; ClearRunBounds(); _deadline = null; _externalPauseAt = null; _pausedByUs = false; UserPaused = false; _changedTransport = false; }
    }
    public void SetEnabled(bool enabled) {
        if (Enabled == enabled) return; Enabled = enabled;
        if (enabled) {
            // If the transport is not Ready yet, nothing is pushed here; Tick pushes speed and
            // pitch later while Tainted is still false.
            if (Transport?.Ready == true) {
                Tainted = true; _changedTransport = true;
                Transport.SetPreservePitch(PreservePitch); Transport.SetSpeed(Speed);
            }
        }
        else {
            // Turning practice off drops any countdown and player pause, returns the transport to
            // normal, and unpauses it only if the session held it.
            _deadline = null; _externalPauseAt = null; UserPaused = false;
            if (_changedTransport && Transport is { }) {
                Transport.Restore();
                if (_pausedByUs && Transport.Ready) Transport.SetPaused(false);
                _changedTransport = false;
            }
            _pausedByUs = false;
        }
    }
    // Ends practice at song finish while keeping the transport attached.
    public void EndSong() {
        // Unlike SetEnabled, this runs even when practice is already off, and StopRunState also
        // clears the loop bounds.
        try {
            Enabled = false;
            if (_changedTransport && Transport is { }) {
                Transport.Restore();
                if (_pausedByUs && Transport.Ready) Transport.SetPaused(false);
            }
            _changedTransport = false;
        } finally { StopRunState(); }
    }
    // Clears the interactive run state without detaching the transport.
    public void StopRunState() {
        Enabled = false; ClearRunBounds(); UserPaused = false; _deadline = null; _externalPauseAt = null; _pausedByUs = false;
    }
    private void ClearRunBounds() { A = B = 0; HasA = HasB = false; LoopEnabled = false; LoopCount = 0; }
    public void SetSpeed(double speed) {
        if (!double.IsFinite(speed)) return;
        // Clamped, then rounded to hundredths: 1.237 becomes 1.24, 2 becomes 1.2 and 0.1 becomes
        // 0.4. The value is kept while disabled and pushed on enable.
        Speed = Math.Round(Math.Clamp(speed, MinimumSpeed, MaximumSpeed), 2);
        if (Enabled && Transport?.Ready == true) { Tainted = true; _changedTransport = true; Transport.SetSpeed(Speed); }
    }
    /// <summary>
    /// Clamped to 0–5 seconds in tenths, so 2.34 becomes 2.3; non-finite input is ignored.
    /// </summary>
    public void SetCountdown(double seconds) { if (double.IsFinite(seconds)) CountdownSeconds = Math.Round(Math.Clamp(seconds, 0, 5), 1); }
    public void SetPreservePitch(bool preservePitch) {
        if (PreservePitch == preservePitch) return;
        PreservePitch = preservePitch;
        if (Enabled && Transport?.Ready == true) {
            Tainted = true; _changedTransport = true; Transport.SetPreservePitch(preservePitch);
        }
    }
    public void SetBounds(double a, double b) {
        if (Transport == null || !double.IsFinite(a) || !double.IsFinite(b)) return;
        // min is the loop span, shortened to the duration for very short songs. A is clamped so
        // that A + min still fits, which keeps the range of the second Clamp valid. For example,
        // duration 10, a 9.9 and b 5 give A 9.75 and B 10.
        var duration = Math.Max(0, Transport.Duration); var min = Math.Min(MinimumLoop, duration);
        A = Math.Clamp(a, 0, Math.Max(0, duration - min));
        B = Math.Clamp(b, A + min, duration); HasA = HasB = true;
    }
    public void SetA(double time) {
        if (Transport == null || !double.IsFinite(time)) return;
        // With B already set, a new A pushes B forward to keep the span: A 8 with B 5 calls
        // SetBounds(8, 8.25).
        if (HasB) SetBounds(time, Math.Max(B, time + MinimumLoop));
        else { A = Math.Clamp(time, 0, Math.Max(0, Transport.Duration - Math.Min(MinimumLoop, Transport.Duration))); HasA = true; }
    }
    public void SetB(double time) {
        if (Transport == null || !double.IsFinite(time)) return;
        var nextB = Math.Clamp(time, Math.Min(MinimumLoop, Transport.Duration), Transport.Duration);
        // With A set, A is pulled back when needed so B stays at least 0.25 after it; without A,
        // only B is stored.
        if (HasA) SetBounds(Math.Min(A, nextB - MinimumLoop), nextB); else { B = nextB; HasB = true; }
    }
    public void SetLoop(bool enabled) {
        // The loop can only be on when both bounds exist and B > A. Turning it off during a
        // countdown cancels the countdown and releases our hold, unless the player has paused;
        // the game's own pause is kept.
        LoopEnabled = enabled && HasA && HasB && B > A;
        if (!LoopEnabled && _deadline.HasValue) {
            _deadline = null; _remainingAtPause = _remainingExternal = 0;
            // Re-applies the game's own pause, so releasing our hold does not resume a song the
            // game has paused.
            if (_pausedByUs && !UserPaused && Transport?.Ready == true) { Transport.SetPaused(Transport.ExternalPaused); _pausedByUs = false; }
        }
    }
    public void SetPaused(bool paused, double realTime) {
        if (!Enabled || Transport?.Ready != true) return;
        if (UserPaused == paused) return;
        // During a countdown, pausing captures the remainder and unpausing schedules a new
        // deadline from it: paused with 1.2 s left and resumed at realTime 50 gives a deadline of
        // 51.2.
        if (_deadline.HasValue) {
            if (paused) _remainingAtPause = CountdownRemaining(realTime);
            else {
                _deadline = realTime + _remainingAtPause;
                if (_externalPauseAt.HasValue) _remainingExternal = _remainingAtPause;
            }
        }
        UserPaused = paused; _changedTransport = true;
        // The transport stays held while a countdown runs or the game is paused, even after the
        // player unpauses.
        Transport.SetPaused(paused || CountingDown || Transport.ExternalPaused);
        _pausedByUs = paused || CountingDown;   // a PAUSE is deliberate, so owned pause becomes the user's pause
    }
    public void Seek(double time) {
        if (!Enabled || Transport?.Ready != true || !double.IsFinite(time)) return;
        Tainted = true;
        _deadline = null; _changedTransport = true;
        // Kept 1 ms before the end, so a seek to Duration still lands inside the song; a target
        // outside [A, B) turns the loop off.
        var clamped = Math.Clamp(time, 0, Math.Max(0, Transport.Duration - .001));
        if (LoopEnabled && (clamped < A || clamped >= B)) LoopEnabled = false;
        Transport.SetPaused(true); _pausedByUs = true;   // hold across the whole seek→restore window below
        // Restore speed first, then the user's real pause state, so none of the
        // intermediate writes can start the song.
        Transport.Seek(clamped); Transport.SetSpeed(Speed);
        Transport.SetPaused(UserPaused || Transport.ExternalPaused);
        _pausedByUs = UserPaused;   // back to tracking only the player's own pause
    }
    public void RestartLoop(double realTime) {
        // Restarting needs only A; B is not required.
        if (!Enabled || !HasA || Transport?.Ready != true) return;
        BeginCountdown(realTime);
    }
    private void BeginCountdown(double realTime) {
        Tainted = true;   // countdown/repositioning touches the transport
        _changedTransport = true;
        Transport.SetPaused(true); _pausedByUs = true;   // hold for the countdown window
        _externalPauseAt = null; _remainingExternal = 0;
        // _remainingAtPause is seeded with the full countdown, so a player pause taken before any
        // Tick still resumes with a valid remainder.
        _deadline = realTime + CountdownSeconds; _remainingAtPause = CountdownSeconds;
        // A countdown started during the game's own pause starts frozen at its full length.
        if (Transport.ExternalPaused) { _externalPauseAt = realTime; _remainingExternal = CountdownSeconds; }
        // A zero-second countdown finishes at once unless a pause is active; otherwise Tick
        // finishes it once the deadline has passed after resuming.
        if (CountdownSeconds == 0 && !UserPaused && !Transport.ExternalPaused) FinishLoop();
    }
    private void FinishLoop() {
        // Jumps back to A and leaves the transport paused only if the player paused; each
        // completed restart adds one to LoopCount.
        Transport.Seek(A); Transport.SetSpeed(Speed); Transport.SetPaused(UserPaused);
        _pausedByUs = UserPaused;   // back to tracking only the player's own pause once the loop releases hold
        _deadline = null; LoopCount++;
    }
    public void Tick(double realTime) {
        if (!Enabled || Transport?.Ready != true || !double.IsFinite(realTime)) return;
        // While the game holds its own pause, the countdown remainder is captured once and nothing
        // else runs.
        if (Transport.ExternalPaused) {
            if (!_externalPauseAt.HasValue) {
                _remainingExternal = CountdownRemaining(realTime);
                _externalPauseAt = realTime;
            }
            return;
        }
        if (_externalPauseAt.HasValue) {
            _externalPauseAt = null;
            // Shifts the deadline by the length of the game pause: paused at 101 with 1 s left and
            // resumed at 110 gives a deadline of 111.
            if (_deadline.HasValue) _deadline = realTime + _remainingExternal;
            if (UserPaused || CountingDown) Transport.SetPaused(true);
            else if (Transport.IsPaused) Transport.SetPaused(false);
        }
        // Leave the transport alone while it is busy.
        if (Transport.Busy) return;
        if (!Tainted) {
            Tainted = true; _changedTransport = true; Transport.SetPreservePitch(PreservePitch); Transport.SetSpeed(Speed);
        }
        if (UserPaused) return;
        // With a 2 s countdown begun at 100, the first Tick at or after 102 restarts the loop;
        // earlier ticks just wait.
        if (_deadline.HasValue) { if (realTime >= _deadline.Value) FinishLoop(); return; }
        if (Transport.IsPaused) return;
        // Reaching B while playing starts the countdown, which pauses the transport and, when it
        // ends, seeks back to A.
        if (LoopEnabled && B > A && Transport.Time >= B) BeginCountdown(realTime);
    }
}

public readonly struct ShortcutChord : IEquatable<ShortcutChord> {
    public readonly int Key;
    public readonly ShortcutModifiers Modifiers;
    public ShortcutChord(int key, ShortcutModifiers modifiers = ShortcutModifiers.None) { Key = key; Modifiers = modifiers; }
    public bool Equals(ShortcutChord other) => Key == other.Key && Modifiers == other.Modifiers;
    public override bool Equals(object other) => other is ShortcutChord chord && Equals(chord);
    public override int GetHashCode() => Key * 8 + (byte)Modifiers;
    /// <summary>
    /// Key 0 yields the placeholder text; otherwise modifiers are written in Ctrl, Alt, Shift order
    /// before the key name.
    /// </summary>
    public string Text => Key == 0 ? "未绑定" : (Modifiers.HasFlag(ShortcutModifiers.Ctrl) ? "Ctrl+" : "") + (Modifiers.HasFlag(ShortcutModifiers.Alt) ? "Alt+" : "") + (Modifiers.HasFlag(ShortcutModifiers.Shift) ? "Shift+" : "") + KeyName(Key);
    public string ConfigText => Key == 0 ? "None" : Text;
    /// <summary>
    /// Shortens long key names for display only; ConfigText keeps the full names so TryParse can
    /// read them back.
    /// </summary>
    public string DisplayText => Text.Replace("NumMultiply", "Num*").Replace("NumAdd", "Num+").Replace("NumSubtract", "Num−").Replace("NumDecimal", "Num.").Replace("NumDivide", "Num/").Replace("Backspace", "Bksp").Replace("PageDown", "PgDn").Replace("PageUp", "PgUp").Replace("CapsLock", "Caps").Replace("ScrollLock", "Scroll").Replace("LeftBracket", "[").Replace("RightBracket", "]").Replace("Semicolon", ";").Replace("Backquote", "`").Replace("Backslash", "\\");
    public static bool IsModifier(int key) => key is 16 or 17 or 18 or 91 or 92 or >= 160 and <= 165;
    /// <summary>
    /// Letters and digits map to themselves, 112–135 to F1–F24 and 96–105 to Num0–Num9; unknown
    /// codes give an empty string, which Allowed rejects.
    /// </summary>
    public static string KeyName(int key) => key switch {
        >= 65 and <= 90 or >= 48 and <= 57 => ((char)key).ToString(),
        >= 112 and <= 135 => "F" + (key - 111).ToString(System.Globalization.CultureInfo.InvariantCulture),
        >= 96 and <= 105 => "Num" + (key - 96).ToString(System.Globalization.CultureInfo.InvariantCulture),
        106 => "NumMultiply", 107 => "NumAdd", 109 => "NumSubtract", 110 => "NumDecimal", 111 => "NumDivide", 144 => "NumLock", 145 => "ScrollLock",
        186 => "Semicolon", 187 => "Equals", 188 => "Comma", 189 => "Minus", 190 => "Period", 191 => "Slash", 192 => "Backquote", 219 => "LeftBracket", 220 => "Backslash", 221 => "RightBracket", 222 => "Quote",
        8 => "Backspace", 9 => "Tab", 13 => "Enter", 19 => "Pause", 20 => "CapsLock", 32 => "Space", 33 => "PageUp", 34 => "PageDown", 35 => "End", 36 => "Home", 37 => "Left", 38 => "Up", 39 => "Right", 40 => "Down", 45 => "Insert", 46 => "Delete", _ => "" };
    /// <summary>
    /// Rejects unbound and unnamed keys, key 123 (F12 by KeyName), any modifier bit beyond Ctrl,
    /// Alt and Shift, Alt with key 115 (F4), and Ctrl+Alt with Delete.
    /// </summary>
    public static bool Allowed(ShortcutChord chord) => chord.Key != 0 && KeyName(chord.Key).Length > 0 && chord.Key != 123 && ((byte)chord.Modifiers & ~(int)(ShortcutModifiers.Ctrl | ShortcutModifiers.Alt | ShortcutModifiers.Shift)) == 0 && !(chord.Key == 115 && chord.Modifiers.HasFlag(ShortcutModifiers.Alt)) && !(chord.Key == 46 && (chord.Modifiers & (ShortcutModifiers.Ctrl | ShortcutModifiers.Alt)) == (ShortcutModifiers.Ctrl | ShortcutModifiers.Alt));
    public static bool TryParse(string value, out ShortcutChord chord) {
        chord = default;
        // Empty text, "None" or the placeholder label parse successfully as the unbound chord with
        // key 0.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("None", StringComparison.OrdinalIgnoreCase) || value.Trim() == "未绑定") return true;
        var modifiers = ShortcutModifiers.None;
        var key = 0;
        foreach (var raw in value.Trim().Split('+')) {
            var part = raw.Trim();
            var modifier = part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase) ? ShortcutModifiers.Ctrl : part.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? ShortcutModifiers.Alt : part.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? ShortcutModifiers.Shift : ShortcutModifiers.None;
            // A repeated modifier such as "Ctrl+Ctrl+A" fails.
            if (modifier != ShortcutModifiers.None) { if ((modifiers & modifier) != 0) return false; modifiers |= modifier; continue; }
            // A second key or an empty part, as in "Ctrl++", fails.
            if (key != 0 || part.Length == 0) return false;
            // Matches names case-insensitively by scanning codes 8–255, so "shift+num1" yields key
            // 97 with Shift.
            for (var candidate = 8; candidate <= 255; candidate++) if (part.Equals(KeyName(candidate), StringComparison.OrdinalIgnoreCase)) { key = candidate; break; }
            if (key == 0) return false;
        }
        chord = new ShortcutChord(key, modifiers);
        // A well-formed chord can still fail here, as "Alt+F4" does.
        return Allowed(chord);
    }
}
