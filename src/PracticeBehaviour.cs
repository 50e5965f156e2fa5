/*
 * Runs a practice mode inside a Unity game scene as a single MonoBehaviour. Static hook methods
 * forward game events to the live instance. Update detects new runs, attaches a GameTransport to
 * the PracticeSession, reads chart notes in small time slices and applies queued commands. OnGUI
 * draws the view from the shared PracticeSnapshot. Commands from the view and shortcuts are
 * stamped with the run id and panel and shortcut epochs, and TryTake is given the current values.
 * ScoreGuard.BlockCurrentRun is raised or OR-ed with the session's Tainted flag wherever practice
 * touches playback, and song end runs FinishSong, whose transport cleanup waits for the next
 * CompleteSongCleanup.
 */
using BepInEx.Logging;
using ifapp.Game;
using ifapp.Game.Scenes;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using UnityEngine;

namespace InFalsusPractice;

public sealed class PracticeBehaviour : MonoBehaviour
{
    /// <summary>
    /// Reached by every static hook method. Awake sets it and OnDestroy clears it only if it still
    /// points here; each hook returns early or does nothing while it is null.
    /// </summary>
    private static PracticeBehaviour? _instance;
    private readonly PracticeSession _session = new();
    /// <summary>
    /// Monotonic seconds used as "now" for every throttle timestamp below and for session ticks.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly PracticeCommandRouter _commands = new();
    private readonly SeekRequests _seekRequests = new();
    private PracticeSnapshot _snapshot = new();
    /// <summary>
    /// An empty list means notes are not loaded yet. Update keeps trying to load while Count is
    /// zero, and the coaching capture hook ignores the run until then.
    /// </summary>
    private IReadOnlyList<PracticeNote> _notes = [];
    private readonly ChartCache _chartCache = new(8, 4194304L);
    private readonly GameMirrorState _mirror = new();
    private readonly SongHudObserver _songHud = new();
    private readonly TrackOutlineObserver _trackOutline = new();
    private readonly GameIntroObserver _intro = new();
    private readonly PracticeInterfaceState _interface = new();
    private readonly ScreenshotVisibility _visibility = new();
    private readonly CoachingModule _coaching = new();
    /// <summary>
    /// Loaded lazily. A null result is retried one second later, and an exception is retried five
    /// seconds later.
    /// </summary>
    private MusicalTimeline? _timing;
    private double _nextTimingRead;
    private string _chartKey = "";
    private string _title = "";
    private string _status = "进入歌曲后可开启练习模式";
    /// <summary>
    /// Together with _loadingNotes this holds an in-progress incremental chart read. Both are set
    /// together, cleared together when the reader runs out, and disposed in Leave.
    /// </summary>
    private System.Collections.Generic.IEnumerator<PracticeNote>? _noteReader;
    private NoteBufferBuilder? _loadingNotes;
    /// <summary>
    /// When true, the next Update with an active scene resets all per-run state. Coaching capture
    /// and pause observation skip the run while it is set.
    /// </summary>
    private bool _newRun = true;
    private GameScene? _scene;
    /// <summary>
    /// Native pointer of the attached scene, compared against live scene pointers to detect a
    /// replaced scene; IntPtr.Zero means no run is attached.
    /// </summary>
    private IntPtr _scenePointer;
    private bool _panelVisible;
    private bool _rightSide;
    private bool _songEnded;
    /// <summary>
    /// Set by FinishSong so that CompleteSongCleanup does its work once, at the start of the next
    /// Update or inside Leave.
    /// </summary>
    private bool _finishPending;
    private PracticeShortcuts _shortcuts = null!;
    private double _nextRead;
    private double _nextErrorLog;
    private double _nextObservation;
    private double _duration;
    /// <summary>
    /// Incremented at each new run and stamped onto commands and the snapshot.
    /// </summary>
    private int _runId;
    /// <summary>
    /// Created once in Awake and handed to PracticeView.Draw on every OnGUI call.
    /// </summary>
    private Action<PracticeCommand>? _enqueueAction;

    public PracticeBehaviour(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Win32 call; the high bit (0x8000) of the result is set when the key is down at the moment of
    /// the call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Loads persisted settings into the session and shortcuts. Practice never starts enabled:
    /// EnabledSetting is forced false whatever was saved.
    /// </summary>
    public void Awake()
    {
        _instance = this;
        _rightSide = Plugin.RightSideSetting.Value;
        _panelVisible = false;
        _visibility.AutoHide = Plugin.HideOnScreenshotSetting.Value;
        _enqueueAction = EnqueueCommand;
        // The shortcut poller gets a key-down predicate built on the high bit, plus
        // Plugin.SaveShortcuts as its persist callback.
        _shortcuts = new PracticeShortcuts(key => (GetAsyncKeyState(key) & 0x8000) != 0, Plugin.SaveShortcuts);
        string[] labels = new string[PracticeShortcuts.Count];
        // Labels are copied by index, so ShortcutSettings must have at least
        // PracticeShortcuts.Count entries.
        for (int index = 0; index < labels.Length; index++) labels[index] = Plugin.ShortcutSettings[index].Value;
        _shortcuts.Load(labels);
        _snapshot.Shortcuts = _shortcuts;
        StatusOverlay.Start(message => Plugin.Logger.LogInfo(message));
        _session.SetSpeed(Plugin.SpeedSetting.Value);
        _session.SetCountdown(Plugin.CountdownSetting.Value);
        _session.SetPreservePitch(Plugin.PreservePitchSetting.Value);
        Plugin.EnabledSetting.Value = false;
    }

    [HideFromIl2Cpp]
    public static void SceneEntered(GameScene __instance)
    {
        if (_instance == null) return;
        _instance.ExitResults();
        _instance._newRun = true;
        _instance._nextRead = 0;
        _instance.PrepareRunInterface();
    }

    [HideFromIl2Cpp]
    public static void SceneLeaving(GameScene __instance)
    {
        if (_instance == null) return;
        // If the integer from __instance._lN equals 4, the run is marked ended and coaching
        // Pending is set before Leave tears everything down.
        _instance.ObserveSongEnd((int)__instance._lN);
        _instance.Leave();
    }

    [HideFromIl2Cpp]
    public static void ResultsObserved(ResultsScene __instance)
    {
        // Passes whether the run reached the ended state, so the results can be told apart from an
        // abandoned run.
        if (_instance != null && Plugin.CoachingSetting.Value)
            _instance._coaching.Results.Observe(__instance, _instance._songEnded);
    }

    [HideFromIl2Cpp]
    public static void JudgementsObserved(_E._VD __instance)
    {
        // The static is copied to a local so every check below uses one reference.
        PracticeBehaviour? instance = _instance;
        if (instance == null || !Plugin.CoachingSetting.Value ||
            instance._songEnded || instance._newRun ||
            instance._scenePointer == IntPtr.Zero || __instance is null) return;
        try
        {
            GameScene? scene = instance._scene;
            // Acts only when the stored scene is still the attached one and the hook's object is
            // the same native object as GameScene._DN.
            if (scene == null || scene.Pointer != instance._scenePointer ||
                GameScene._DN?.Pointer != __instance.Pointer) return;
            int state = (int)scene._lN;
            // Captures only while the state equals GameSceneState.Playing. Also required: a
            // GameTransport that is not blocking gameplay, loaded notes, and scene._gN matching
            // the transport's AudioPointer.
            if (state != (int)GameSceneState.Playing || instance._session.Transport is not GameTransport transport ||
                instance._notes.Count == 0 || transport.BlocksGameplay ||
                (scene._gN?.Pointer ?? IntPtr.Zero) != transport.AudioPointer) return;
            double capturedTime = transport.ObservedTime;
            instance._coaching.Capture.Observe(LogicalNotePlayer._Qe,
                instance._notes, capturedTime, state);
            // LastPlayingTime only grows; non-finite captured times are ignored.
            if (double.IsFinite(capturedTime))
                instance._coaching.LastPlayingTime = Math.Max(
                    instance._coaching.LastPlayingTime, capturedTime);
            string captureError = instance._coaching.Capture.LastError;
            // An error is logged only when it differs from the last logged one, so a repeating
            // error logs once.
            if (captureError.Length > 0 &&
                captureError != instance._coaching.CaptureErrorLogged)
            {
                instance._coaching.CaptureErrorLogged = captureError;
                Plugin.Logger.LogWarning("只读判定采集：" + captureError);
            }
            if (!instance._coaching.CaptureStartedLogged &&
                instance._coaching.Capture.CapturedRecords > 0)
            {
                instance._coaching.CaptureStartedLogged = true;
                Plugin.LogInfo("只读判定采集已开始，实际判定已写入本局托管快照。");
            }
        }
        catch (Exception error)
        {
            // Any exception invalidates the capture instead of propagating into the game's call.
            instance._coaching.Capture.Invalidate(error.Message);
        }
    }

    [HideFromIl2Cpp]
    public static void ResultsLeaving(ResultsScene __instance)
    {
        // Results are exited only if the leaving scene is the one coaching is tracking.
        if (_instance != null && _instance._coaching.Results.IsCurrent(__instance))
            _instance.ExitResults();
    }

    [HideFromIl2Cpp]
    private void ExitResults()
    {
        _visibility.EndGameScreenshot();
        _coaching.ExitResults();
    }

    [HideFromIl2Cpp]
    public static void GameScreenshotStarted() =>
        _instance?._visibility.BeginGameScreenshot();

    [HideFromIl2Cpp]
    public static void GameScreenshotStepFinished(bool __result)
    {
        // A false __result ends the screenshot state.
        if (!__result) GameScreenshotEnded();
    }

    [HideFromIl2Cpp]
    public static void GameScreenshotFailed(Exception? __exception)
    {
        // Only a non-null exception ends the screenshot state.
        if (__exception is not null) GameScreenshotEnded();
    }

    [HideFromIl2Cpp]
    public static void GameScreenshotEnded() =>
        _instance?._visibility.EndGameScreenshot();

    [HideFromIl2Cpp]
    public static void OfficialResumeClicked() => _instance?.CloseControlsForResume();

    [HideFromIl2Cpp]
    private void PrepareRunInterface()
    {
        _shortcuts?.CloseEditor();
        _interface.ResetForRun();
        _intro.Reset();
        _panelVisible = false; _snapshot.PanelVisible = false;
        _snapshot.IntroVisible = true; _snapshot.InGameplay = false;
        _snapshot.HasChart = false;
        _snapshot.Notes = [];
        _nextObservation = 0;
        PracticeView.EndSong();
    }

    [HideFromIl2Cpp]
    private void CloseControlsForResume()
    {
        // CloseOnResume decides whether anything needs collapsing; nothing changes when it returns
        // false.
        if (!_interface.CloseOnResume(true)) return;
        ApplyCollapsedControls();
    }

    [HideFromIl2Cpp]
    private void ApplyCollapsedControls()
    {
        _shortcuts?.CloseEditor();
        _panelVisible = false;
        _snapshot.PanelVisible = false;
        _nextObservation = 0;
        PracticeView.CollapseControls();
    }

    [HideFromIl2Cpp]
    private void ObservePauseInterface()
    {
        if (_scene == null || _newRun || _songEnded) return;
        // Passes whether the pause layer is active and whether scene._jN is set; the interface
        // state decides whether controls collapse.
        if (_interface.ObservePause(
            _scene.pauseLayer?.isActiveAndEnabled == true, _scene._jN is not null))
            ApplyCollapsedControls();
    }

    [HideFromIl2Cpp]
    public static bool BeforeGameUpdate()
    {
        // With no instance the game runs normally. Returns false while the transport blocks
        // gameplay, checked before and again after the tick, since the tick can change it.
        if (_instance == null) return true;
        if (_instance._session.Transport is GameTransport busyTransport &&
            busyTransport.BlocksGameplay) return false;
        if (!_instance._session.Enabled) return true;
        try
        {
            (_instance._session.Transport as GameTransport)?.RefreshCalibration();
            // The session is not ticked while a seek request is waiting, matching the rule in
            // Update.
            if (!_instance._seekRequests.Pending)
                _instance._session.Tick(_instance._clock.Elapsed.TotalSeconds);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError("循环控制：" + error.Message);
            // On error practice is disabled. The inner try swallows a second failure so the hook
            // still returns a value.
            try { _instance._session.SetEnabled(false); } catch { }
        }
        return (_instance._session.Transport as GameTransport)?.BlocksGameplay != true;
    }

    [HideFromIl2Cpp]
    public static bool BeforeTrackUpdate()
    {
        return (_instance?._session.Transport as GameTransport)?.BlocksGameplay != true;
    }

    /// <summary>
    /// True unless the session explicitly blocks the judgement scan; with no instance it is true.
    /// </summary>
    [HideFromIl2Cpp]
    public static bool BeforeJudgementScan() => _instance?._session.BlocksJudgementScan != true;

    public void Update()
    {
        double now = _clock.Elapsed.TotalSeconds;
        try
        {
            _coaching.Poll();
            // Deferred cleanup from a FinishSong in the previous frame runs first, before any
            // new-run detection.
            CompleteSongCleanup();
            PollKeys(now);
            if (!_session.Enabled) _seekRequests.Cancel();
            // When practice is off, the control hook is removed. This waits while the transport
            // still blocks gameplay, so a blocked game is not left without its control.
            if (!_session.Enabled && Plugin.UpdateHooked &&
                (_session.Transport as GameTransport)?.BlocksGameplay != true)
                Plugin.DisableControlHook();

            var scene = GameScene._xn;
            // With no active scene, the attached run is left, but commands are still processed and
            // an out-of-game snapshot is published.
            if (scene == null || !scene.isActiveAndEnabled)
            {
                if (_scenePointer != IntPtr.Zero) Leave();
                ProcessCommands(now);
                MakeSnapshot(false, now);
                return;
            }
            int sceneState = (int)scene._lN;

            // A state change that the interface state flags during an attached run starts a new
            // run.
            if (!_newRun && _scenePointer == scene.Pointer &&
                _interface.ObserveSceneState(sceneState))
            {
                _newRun = true;
                PrepareRunInterface();
            }
            // The audio counts as changed when scene._gN no longer matches the transport's
            // AudioPointer, but not while the state equals 4.
            bool audioChanged = sceneState != 4 &&
                _session.Transport is GameTransport currentTransport &&
                (scene._gN?.Pointer ?? IntPtr.Zero) != currentTransport.AudioPointer;
            // A full reset happens on a new scene pointer, a flagged new run, changed audio, or a
            // state leaving 4 after the song ended.
            if (_scenePointer != scene.Pointer || _newRun || audioChanged ||
                (_songEnded && sceneState != 4))
            {
                // Leave handles an attached run. Without one, only the session's song state is
                // ended.
                if (_scenePointer != IntPtr.Zero) Leave(); else _session.EndSong();
                Plugin.EnabledSetting.Value = false;
                _scene = scene; _scenePointer = scene.Pointer; _newRun = false;
                _chartKey = ""; _notes = []; _nextRead = 0;
                _songEnded = false; _runId++; _timing = null; _nextTimingRead = 0;
                _coaching.NewRun(); _mirror.Reset(); _songHud.Reset(); _trackOutline.Reset();
                PrepareRunInterface(); _nextObservation = 0; _duration = 0;
            }
            _interface.ObserveSceneState(sceneState);
            ObservePauseInterface();
            ObserveCoachingInterruptions(sceneState, now);

            if (_session.Transport is null)
            {
                // A transport is built each frame until one reports Ready; only a ready one is
                // attached.
                var transport = new GameTransport(scene);
                if (transport.Ready)
                {
                    _chartKey = ChartOverview.ChartKey(scene);
                    _title = ChartOverview.Title(scene);
                    bool enabled = _session.Enabled;
                    // The block is set from the enabled flag before Attach and then OR-ed with
                    // Tainted, so a tainted session stays blocked.
                    ScoreGuard.BlockCurrentRun = enabled;
                    _session.Attach(_chartKey, transport, enabled);
                    Plugin.EnabledSetting.Value = _session.Enabled;
                    ScoreGuard.BlockCurrentRun |= _session.Tainted;
                    _duration = transport.Duration;
                    _status = _session.Enabled
                        ? "练习中 · 本局成绩不保存"
                        : $"{_shortcuts.PracticeKey} 开启练习 · {_shortcuts.PanelKey} 收起面板";
                    Plugin.LogInfo($"载入练习谱面 {_chartKey}，时长 {transport.Duration:F2} 秒");
                }
                else _status = "正在等待音乐与谱面载入…";
            }
            if (!_songEnded && _session.Transport is not null) _mirror.Observe();
            ObserveSongEnd(sceneState);
            // Notes are loaded once per run: a cache hit is used at once; otherwise a reader is
            // started, at most once per second.
            if (!_songEnded && _session.Transport is not null && _notes.Count == 0)
            {
                if (_chartCache.TryGetValue(_chartKey, out var cachedNotes)) _notes = cachedNotes;
                else
                {
                    if (_noteReader is null && now >= _nextRead)
                    {
                        _nextRead = now + 1.0;
                        var logical = LogicalNotePlayer._Qe;
                        if (logical != null)
                        {
                            _noteReader = ChartOverview.Read(logical).GetEnumerator();
                            _loadingNotes = new NoteBufferBuilder(ChartOverview.SourceCount(logical));
                        }
                    }
                    if (_noteReader is not null)
                    {
                        // Time slice: up to 128 notes per frame, checking the clock after every
                        // fourth note (read 3, 7, 11, ...) against a 0.75 ms deadline.
                        double deadline = _clock.Elapsed.TotalSeconds + 0.00075;
                        for (int read = 0; read < 128; read++)
                        {
                            if (!_noteReader.MoveNext())
                            {
                                _noteReader.Dispose();
                                _noteReader = null;
                                var buffer = _loadingNotes!.Finish();
                                _notes = buffer;
                                _loadingNotes = null;
                                // An empty result is not cached, so _notes stays empty and another
                                // read starts a second later.
                                if (_notes.Count > 0) _chartCache.Add(_chartKey, buffer);
                                break;
                            }
                            _loadingNotes!.Add(_noteReader.Current);
                            if ((read & 3) == 3 && _clock.Elapsed.TotalSeconds >= deadline) break;
                        }
                    }
                }
            }
            if (!_songEnded && _session.Transport is not null && _timing is null && now >= _nextTimingRead)
            {
                _nextTimingRead = now + 1.0;
                try
                {
                    _timing = ChartOverview.ReadTimeline(LogicalNotePlayer._Qe, _duration);
                    if (_timing is not null)
                        Plugin.LogInfo($"谱面小节时序已载入：{_timing.MeasureCount} 个小节区间；预览按实际时间匀速滚动。");
                }
                catch (Exception error)
                {
                    Plugin.Logger.LogWarning("谱面小节时序尚不可用：" + error.Message);
                    // After an exception the retry is pushed five seconds out instead of one.
                    _nextTimingRead = now + 5.0;
                }
            }

            ProcessCommands(now);
            // A seek runs only when the request store hands back a target. It is applied after
            // ProcessCommands so a Seek queued this frame can be taken.
            if (_session.Enabled && _seekRequests.TryTake(now, out double seekTarget))
                _session.Seek(seekTarget);
            // While the transport blocks gameplay, it is advanced with whether no seek is waiting
            // and whether a user pause or countdown is holding playback.
            if (_session.Transport is GameTransport controlled && controlled.BlocksGameplay)
                controlled.AdvanceControls(!_seekRequests.Pending,
                    _session.UserPaused || _session.CountingDown);
            if (!_seekRequests.Pending) _session.Tick(now);
            ScoreGuard.BlockCurrentRun |= _session.Tainted;
            // A full snapshot is built at most 30 times a second; other frames refresh only the
            // playback fields.
            if (now >= _nextObservation)
            {
                MakeSnapshot(true, now); _nextObservation = now + 1.0 / 30.0;
            }
            else if (!_songEnded) RefreshPlaybackSnapshot(now);
            if (!_songEnded && sceneState == (int)GameSceneState.Playing && double.IsFinite(_snapshot.Time))
                _coaching.LastPlayingTime = Math.Max(
                    _coaching.LastPlayingTime, _snapshot.Time);
        }
        catch (Exception error)
        {
            _status = "练习控制异常，已暂停操作；请查看模组日志";
            // On any error the block still absorbs Tainted, practice is disabled, and the error is
            // logged at most once every five seconds.
            ScoreGuard.BlockCurrentRun |= _session.Tainted;
            if (now >= _nextErrorLog)
            {
                _nextErrorLog = now + 5;
                Plugin.Logger.LogError(error);
            }
            try { _session.SetEnabled(false); } catch { }
            MakeSnapshot(_scenePointer != IntPtr.Zero, now);
        }
    }

    [HideFromIl2Cpp]
    private void PollKeys(double now)
    {
        _visibility.AutoHide = Plugin.HideOnScreenshotSetting.Value;
        // Capture detection runs here and again in OnGUI, using focus and two fixed virtual-key
        // codes.
        _visibility.ObserveCapture(Application.isFocused, CaptureKeyDown(), now);
        if (_visibility.Hidden(now) || !_panelVisible) _shortcuts.CloseEditor();
        // Shortcuts are disabled during unpaused gameplay without the pause layer, and while the
        // transport is busy.
        bool controlsEnabled = !(_snapshot.InGameplay && !_session.UserPaused &&
            _scene?.pauseLayer?.isActiveAndEnabled != true) &&
            ((_session.Transport as GameTransport)?.Busy != true);
        var action = _shortcuts.Poll(Application.isFocused, controlsEnabled);
        CoachingView.VisibilityShortcut = _shortcuts.VisibilityHint;
        if (action == ShortcutAction.Visibility)
        {
            _shortcuts.CloseEditor();
            // When coaching results are readable, the visibility key acts on the coaching view. If
            // the practice UI was manually hidden, it is shown along with coaching; otherwise
            // coaching toggles.
            if (Plugin.CoachingSetting.Value && _coaching.Results.Read(now))
            {
                bool showPractice = _visibility.ManualHidden;
                _visibility.Show();
                if (showPractice) CoachingView.Show();
                else CoachingView.ToggleVisible();
            }
            else
            {
                if (_visibility.ManualHidden) _visibility.Show();
                else _visibility.Hide();
                _nextObservation = 0;
            }
        }
        else if (action is not null && PracticeView.TryShortcut(
            action.Value, _snapshot, out var commandNow)) EnqueueCommand(commandNow);
    }

    [HideFromIl2Cpp]
    private static bool CaptureKeyDown() =>
        (GetAsyncKeyState(0x7B) & 0x8000) != 0 || (GetAsyncKeyState(0x2C) & 0x8000) != 0;

    [HideFromIl2Cpp]
    private void ProcessCommands(double now)
    {
        // TryTake receives the current run id, shortcut epoch and editor state to judge each
        // queued command against.
        while (_commands.TryTake(_runId, _shortcuts.Epoch, _shortcuts.EditorOpen,
            out var queued))
        {
            var command = queued.Command;
            switch (command.Type)
            {
                case PracticeCommandType.ToggleShortcuts:
                    // These continue statements skip to the next queued command. The toggle is
                    // ignored if the panel is hidden or reopened since the command was queued.
                    if (!_panelVisible) continue;
                    if (queued.PanelEpoch != _interface.PanelEpoch) continue;
                    PracticeView.CollapseControls();
                    if (_shortcuts.EditorOpen) _shortcuts.CloseEditor();
                    else _shortcuts.OpenEditor();
                    break;
                case PracticeCommandType.SetLanguage:
                    if (!LocalText.CanSelect(command.Value, _panelVisible,
                        _shortcuts.EditorOpen, _shortcuts.Capturing,
                        queued.PanelEpoch, _interface.PanelEpoch)) break;
                    Plugin.SaveLanguage((UiLanguage)(int)command.Value);
                    break;
                case PracticeCommandType.BeginShortcutCapture:
                    // Shortcut editing is gated by CanEditShortcuts from the last snapshot, not
                    // recomputed here.
                    _shortcuts.BeginCapture((int)command.Value,
                        _snapshot.CanEditShortcuts);
                    break;
                case PracticeCommandType.CancelShortcutCapture:
                    _shortcuts.CancelCapture();
                    break;
                case PracticeCommandType.ClearShortcut:
                    _shortcuts.Clear((int)command.Value, _snapshot.CanEditShortcuts);
                    break;
                case PracticeCommandType.ResetShortcuts:
                    _shortcuts.ResetDefaults(_snapshot.CanEditShortcuts);
                    break;
                case PracticeCommandType.TogglePanel:
                    // TogglePanel checks the command's panel epoch; an ignored toggle leaves
                    // everything unchanged.
                    if (!_interface.TogglePanel(queued.PanelEpoch,
                        _visibility.ManualHidden)) break;
                    if (_visibility.ManualHidden) _visibility.Show();
                    _panelVisible = _interface.PanelVisible;
                    _snapshot.PanelVisible = _panelVisible;
                    _nextObservation = 0;
                    if (!_panelVisible) _shortcuts.CloseEditor();
                    break;
                case PracticeCommandType.ToggleSide:
                    _rightSide = !_rightSide;
                    Plugin.RightSideSetting.Value = _rightSide;
                    break;
                case PracticeCommandType.ToggleHideOnScreenshot:
                    Plugin.HideOnScreenshotSetting.Value =
                        !Plugin.HideOnScreenshotSetting.Value;
                    _visibility.AutoHide = Plugin.HideOnScreenshotSetting.Value;
                    _nextObservation = 0;
                    break;
                case PracticeCommandType.HideInterface:
                    _shortcuts.CloseEditor();
                    _visibility.Hide();
                    _nextObservation = 0;
                    break;
                case PracticeCommandType.ToggleProjection:
                    Plugin.ProjectionHiddenSetting.Value =
                        !Plugin.ProjectionHiddenSetting.Value;
                    _snapshot.ProjectionHidden = Plugin.ProjectionHiddenSetting.Value;
                    PracticeView.Projection.ReleaseInput();
                    _nextObservation = 0;
                    break;
                case PracticeCommandType.SetProjectionSeconds:
                    if (!double.IsFinite(command.Value)) break;
                    Plugin.ProjectionSetting.Value =
                        ProjectionWindow.ClampSpan(command.Value);
                    break;
                case PracticeCommandType.TogglePreservePitch:
                    _session.SetPreservePitch(!_session.PreservePitch);
                    Plugin.PreservePitchSetting.Value = _session.PreservePitch;
                    _nextObservation = 0;
                    Plugin.LogInfo(_session.PreservePitch
                        ? "音高模式：不变调，开启音高补偿"
                        : "音高模式：随速度自然变调，关闭音高补偿");
                    break;
                case PracticeCommandType.TogglePractice:
                    // Practice can be toggled only during an attached run that has not ended.
                    if (_songEnded || _scenePointer == IntPtr.Zero)
                    { _status = "进入歌曲后可手动开启练习"; break; }
                    // Enabling requires the control hooks to install; on failure the status
                    // explains and nothing changes.
                    if (!_session.Enabled && !Plugin.EnableControlHooks())
                    { _status = "成绩保护未就绪，练习模式暂不可用"; break; }
                    // The run is blocked before enabling when the transport is ready, so it is
                    // never enabled unblocked.
                    if (!_session.Enabled && _session.Transport?.Ready == true)
                        ScoreGuard.BlockCurrentRun = true;
                    _session.SetEnabled(!_session.Enabled);
                    Plugin.EnabledSetting.Value = _session.Enabled;
                    if (!_session.Enabled)
                    {
                        _seekRequests.Cancel();
                        if ((_session.Transport as GameTransport)?.BlocksGameplay != true)
                            Plugin.DisableControlHook();
                    }
                    Plugin.LogInfo(_session.Enabled ? "练习开启：本局播放控制已接管" : "练习关闭：播放控制已恢复，只读投影继续显示");
                    _nextObservation = 0;
                    _status = _session.Enabled ? "练习中 · 本局成绩不保存"
                        : _session.Tainted ? "已关闭练习 · 本局仍不保存成绩"
                        : $"正常游玩 · {_shortcuts.PracticeKey} 开启练习";
                    break;
                // All playback commands need practice enabled and a ready transport, and any of
                // them blocks the run's score.
                default:
                    if (!_session.Enabled) break;
                    if (_session.Transport?.Ready != true) break;
                    ScoreGuard.BlockCurrentRun = true;
                    switch (command.Type)
                    {
                        case PracticeCommandType.SetSpeed:
                            _session.SetSpeed(command.Value);
                            Plugin.SpeedSetting.Value = _session.Speed;
                            break;
                        case PracticeCommandType.SetA:
                            _session.SetA(command.Value); break;
                        case PracticeCommandType.SetB:
                            _session.SetB(command.Value); break;
                        case PracticeCommandType.Seek:
                            // Seek is only recorded here; Update applies it after ProcessCommands.
                            _seekRequests.Request(command.Value, now);
                            _nextObservation = 0; break;
                        case PracticeCommandType.ToggleLoop:
                            _session.SetLoop(!_session.LoopEnabled); break;
                        case PracticeCommandType.SetCountdown:
                            _session.SetCountdown(command.Value);
                            Plugin.CountdownSetting.Value = _session.CountdownSeconds; break;
                        case PracticeCommandType.TogglePause:
                            _session.SetPaused(!_session.UserPaused, now); break;
                        case PracticeCommandType.RestartLoop:
                            _session.RestartLoop(now); break;
                    }
                    break;
            }
        }
    }

    [HideFromIl2Cpp]
    private void MakeSnapshot(bool inGame, double now)
    {
        // After the song ends, the snapshot is treated as out of game whatever the caller passed.
        inGame = inGame && !_songEnded;
        var transport = _session.Transport;
        var state = _snapshot;
        state.RunId = _runId; state.InGameplay = inGame; state.PanelVisible = _panelVisible;
        state.RightSide = _rightSide; state.HasChart = inGame && transport is not null && transport.Ready;
        state.SongTitle = _title; state.Status = _status;
        state.IntroVisible = inGame && _intro.Waiting(_scene);
        state.PreservePitch = _session.PreservePitch;
        state.SongHud = inGame ? _songHud.Read(_scene!, now) : default;
        state.TopButtons = _songHud.ReadTopButtons(now);
        _trackOutline.Read(inGame ? _scene : null, now, out state.LeftTrack, out state.RightTrack);
        state.PauseButtons = inGame ? _songHud.ReadPauseButtons(_scene!, now) : default;
        state.SmallPauseFrame = inGame ? _songHud.SmallPauseFrame : default;
        state.HideOnScreenshot = Plugin.HideOnScreenshotSetting.Value;
        state.UiHidden = _visibility.Hidden(now);
        state.HideStatusFromCapture = Plugin.HideStatusFromCaptureSetting.Value;
        state.Shortcuts = _shortcuts;
        RefreshPlaybackSnapshot(now);
        // Status precedence: seeking, then transport busy. A seek error then overrides either;
        // otherwise an external pause overrides busy but not seeking.
        if (state.Seeking) state.Status = $"正在跳转至 {state.Time:0.0} 秒…";
        else if (transport is GameTransport busyTransport && busyTransport.Busy)
            state.Status = "正在同步音乐与谱面…";
        if ((transport as GameTransport)?.SeekError is not null)
            state.Status = "跳转失败，播放已暂停；重新开启练习后可再次确认，或退出本局。";
        else if (state.ExternalPaused && !state.Seeking)
            state.Status = "游戏暂停中；点游戏菜单“再開”后继续练习。";
        state.ProjectionHidden = Plugin.ProjectionHiddenSetting.Value;
        state.Timing = inGame ? _timing : null;
        // Preview notes pass through the mirror state; outside gameplay the list is empty.
        state.Notes = inGame ? _mirror.Preview(_notes) : [];
        state.ProjectionSeconds = ProjectionWindow.ClampSpan(Plugin.ProjectionSetting.Value);
        state.CalibrationMs = (transport as GameTransport)?.BaseCalibrationMs ?? 0;
        state.EffectiveCalibrationMs = (transport as GameTransport)?.EffectiveCalibrationMs ?? 0;
        PracticeView.PrepareProjection(state);
    }

    [HideFromIl2Cpp]
    private void Leave()
    {
        _shortcuts?.CloseEditor();
        FinishSong();
        CompleteSongCleanup();
        _seekRequests.Cancel();
        _noteReader?.Dispose(); _noteReader = null;
        _loadingNotes?.Dispose(); _loadingNotes = null;
        try { _session.Detach(); }
        catch (Exception error) { Plugin.Logger.LogWarning("退出练习时恢复播放设置：" + error.Message); }
        _scene = null; _scenePointer = IntPtr.Zero; _notes = [];
        _chartKey = ""; _title = ""; _status = "进入歌曲后可开启练习模式";
        _panelVisible = false;
        _mirror.Reset();
        _timing = null;
        _snapshot.Timing = null;
        _snapshot.Notes = [];
        _snapshot.InGameplay = false; _snapshot.HasChart = false; _snapshot.IntroVisible = false;
        _songHud.Reset();
        _trackOutline.Reset();
    }

    [HideFromIl2Cpp]
    private void CollapseSongInterface()
    {
        _shortcuts?.CloseEditor();
        _interface.ResetForRun();
        _panelVisible = false;
        // The command queue is cleared so commands queued for the ended song are never applied.
        _commands.Clear();
        _seekRequests.Cancel();
        _snapshot.PanelVisible = false;
        _snapshot.InGameplay = false;
        _snapshot.HasChart = false;
        _snapshot.IntroVisible = false;
        _snapshot.Notes = [];
        _nextObservation = 0;
        PracticeView.EndSong();
    }

    [HideFromIl2Cpp]
    private void ObserveSongEnd(int sceneState)
    {
        // Runs once per run, when the state equals 4. Coaching is marked pending only if the
        // setting is on and a transport was attached.
        if (_songEnded || sceneState != 4) return;
        _coaching.Pending = Plugin.CoachingSetting.Value && _session.Transport is not null;
        _songEnded = true;
        FinishSong();
    }

    [HideFromIl2Cpp]
    private void FinishSong()
    {
        CollapseSongInterface();
        ScoreGuard.BlockCurrentRun |= _session.Tainted;
        _session.StopRunState(); _finishPending = true;
        _snapshot.Enabled = false; _snapshot.HasA = _snapshot.HasB = false;
        _snapshot.A = _snapshot.B = 0; _snapshot.LoopEnabled = false;
        _snapshot.LoopCount = 0; _snapshot.CountdownRemaining = 0; _snapshot.IsPaused = false;
        _snapshot.Seeking = false; _snapshot.Speed = _session.Speed;
        _status = "本局区间已清除 · 倍速已记忆，请手动开启";
        _snapshot.Status = _status;
    }

    [HideFromIl2Cpp]
    private void CompleteSongCleanup()
    {
        // Each step has its own try, so one failure does not skip the others; EnabledSetting is
        // cleared in finally.
        if (!_finishPending) return;
        _finishPending = false;
        _coaching.Finish(_chartKey, _title, _duration, _session.Tainted,
            _mirror.Mirrored);
        try { (_session.Transport as GameTransport)?.CancelSeek(); }
        catch (Exception error) { Plugin.Logger.LogWarning("结束练习时取消跳转：" + error.Message); }
        try { _session.EndSong(); }
        catch (Exception error) { Plugin.Logger.LogWarning("结束练习时恢复播放设置：" + error.Message); }
        finally
        {
            try { Plugin.EnabledSetting.Value = false; }
            catch (Exception error) { Plugin.Logger.LogWarning("结束练习时保存关闭状态：" + error.Message); }
        }
    }

    [HideFromIl2Cpp]
    private void ObserveCoachingInterruptions(int state, double now)
    {
        // Interruptions are observed only during Playing, before the song ends and after the
        // intro. The time comes from GameScene._DN._WEA, with the snapshot time as a fallback.
        if (!Plugin.CoachingSetting.Value || state != (int)GameSceneState.Playing || _songEnded ||
            _intro.Waiting(_scene, state)) return;
        _coaching.Interruptions.Observe(
            GameScene._DN?._WEA ?? _snapshot.Time,
            now,
            _scene?.pauseLayer?.isActiveAndEnabled == true,
            Application.isFocused);
    }

    public void OnGUI()
    {
        try
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (!_newRun && _scenePointer != IntPtr.Zero && _scene != null)
            {
                int state = (int)_scene._lN;
                var currentScene = GameScene._xn;
                // && binds tighter than ||. The condition is: a different live scene, or an ended
                // song with a state from 0 up to below Playing, or a state change flagged by the
                // interface. ObserveSceneState runs only when the earlier parts are false.
                if (currentScene != null &&
                    currentScene.Pointer != _scenePointer ||
                    (_songEnded && state >= 0 && state < (int)GameSceneState.Playing ||
                    _interface.ObserveSceneState(state)))
                {
                    _newRun = true;
                    PrepareRunInterface();
                }
                else if (!_songEnded)
                {
                    ObserveSongEnd(state);
                    if (!_songEnded) _snapshot.IntroVisible =
                        _intro.Waiting(_scene, state);
                }
            }
            // During a pending new run the intro is shown regardless of earlier checks.
            if (_newRun) _snapshot.IntroVisible = true;
            ObservePauseInterface();
            _visibility.ObserveCapture(Application.isFocused, CaptureKeyDown(), now);
            _snapshot.UiHidden = _visibility.Hidden(now);
            PracticeView.Draw(_snapshot, _enqueueAction!);
            _coaching.Draw(now, _snapshot.UiHidden, Plugin.CoachingSetting.Value);
        }
        catch (Exception error)
        {
            // Drawing errors hide the status overlay and are logged at most every five seconds.
            StatusOverlay.Hide();
            double now = _clock.Elapsed.TotalSeconds;
            if (now >= _nextErrorLog)
            { _nextErrorLog = now + 5; Plugin.Logger.LogError("练习界面：" + error); }
        }
    }

    [HideFromIl2Cpp]
    private void EnqueueCommand(PracticeCommand command) =>
        _commands.Enqueue(command, _runId, _interface.PanelEpoch, _shortcuts?.Epoch ?? 0);

    public void OnApplicationQuit() => StatusOverlay.Stop();

    public void OnDestroy()
    {
        // Leave runs before the cache and theme are released, and the static is cleared only if it
        // still points here.
        StatusOverlay.Stop(); Leave(); _chartCache.Clear(); PracticeView.ReleaseTheme();
        if (_instance == this) _instance = null;
    }

    [HideFromIl2Cpp]
    private void RefreshPlaybackSnapshot(double now)
    {
        var state = _snapshot;
        var transport = _session.Transport;
        var controlled = transport as GameTransport;
        state.UiTime = now;
        state.Enabled = _session.Enabled;
        state.Speed = _session.Speed;
        state.ExternalPaused = transport?.ExternalPaused == true ||
            _scene?.pauseLayer?.isActiveAndEnabled == true;
        state.IsPaused = _session.UserPaused || state.ExternalPaused;
        // Shortcuts are editable outside gameplay or while paused, and never while the transport
        // is busy.
        state.CanEditShortcuts = (!state.InGameplay || state.IsPaused) &&
            controlled?.Busy != true;
        // When practice is on, the time comes from the session transport; otherwise from the
        // transport's observed time, or 0 without one.
        state.Time = _session.Enabled
            ? transport?.Time ?? 0 : controlled?.ObservedTime ?? 0;
        state.Duration = transport is null ? 0 : _duration;
        state.Seeking = _seekRequests.Pending || controlled?.Seeking == true;
        // While seeking, the shown time is the pending request target, or the transport's own seek
        // target.
        if (state.Seeking) state.Time = _seekRequests.Pending
            ? _seekRequests.Target : controlled?.SeekTarget ?? state.Time;
        state.A = _session.A; state.B = _session.B;
        state.HasA = _session.HasA; state.HasB = _session.HasB;
        state.LoopEnabled = _session.LoopEnabled;
        state.LoopCount = _session.LoopCount;
        state.CountdownSeconds = _session.CountdownSeconds;
        state.CountdownRemaining = _session.CountdownRemaining(now);
    }
}
