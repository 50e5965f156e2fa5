// Stand-in for the game's own assemblies (the readable ifapp.* namespaces and the obfuscated _b, _E,
// _J, _K, _k ones): not the real game. Members are the ones
// the plug-in reads and writes, each a plain field, list or clock. Types that the plug-in reaches only
// through members have plain names here, in ifapp.Game.Runtime.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ifapp.Game.Runtime;
using UnityEngine;

namespace ifapp.NativeTime
{
    /// <summary>The audio scheduler's clock, in ticks of Frequency per second.</summary>
    public static class NativeStopwatch
    {
        public static long GetTimestamp() => System.Diagnostics.Stopwatch.GetTimestamp();
        public static long Frequency => System.Diagnostics.Stopwatch.Frequency;
    }
}

namespace ifapp.Game.Data
{
    public sealed class SongInfo : Il2CppSystem.Object
    {
        public string BaseName { get; set; }
    }

    public struct CardInstance { public int Id; public int Level; }

    /// <summary>The saved results; its native TryUpdate (see Saves) stores a run's result.</summary>
    public sealed class GameResultsV4 : Il2CppSystem.Object
    {
        public GameResultsV4() { }
        public GameResultsV4(IntPtr pointer) : base(pointer) { }
        public long UpdateId;
        public long GetUpdateId() => Find(Pointer) is GameResultsV4 known ? known.UpdateId : UpdateId;
    }

    /// <summary>The encounter (battle) results; its native UpdateEncounterResult stores a run's encounter.</summary>
    public sealed class EncounterResults : Il2CppSystem.Object { }
}

namespace ifapp.Game.UI.Common
{
    public sealed class UIButton : Il2CppSystem.Object
    {
        public Collider ButtonCollider { get; set; }
    }

    public sealed class Constrained2D : MonoBehaviour
    {
        public Constrained2DTransform constrained2DTransform { get; set; }
    }
}

namespace ifapp.Game.Scenes
{
    using ifapp.Game.UI.Common;

    public sealed class CoreScene : MonoBehaviour
    {
        public static CoreScene _Xl { get; set; }
        public Camera MainCamera { get; set; }
        public UiSettingsLayer uiSettingsLayer { get; set; }
    }

    public sealed class ResultsScene : MonoBehaviour
    {
        public GameScene From;
        /// <summary>The results screen's frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
        public void Update() => Refresh();
        /// <summary>Leaves the results screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.active = false; Destroy(this); }
        public UIButton quitButton { get; set; }
        public UIButton retryButton { get; set; }
        public ResultsJacketContainer resultsJacketContainer { get; set; }
        public ResultsTextMapping textMapping { get; set; }
        public ResultsCharacterContainer characterContainer { get; set; }
        public ResultsBottomBannerContainer resultsBottomBannerContainer { get; set; }
        public TopBar topBar { get; set; }
    }

    public sealed class GameScene : MonoBehaviour
    {
        /// <summary>Scene state: 0-2 before play, 3 playing, 4 the song's end.</summary>
        public enum _nB { Loading = 0, Intro = 1, Ready = 2, _AA = 3, Ended = 4 }
        public static GameScene _xn { get; set; }
        public static _E._VD _DN { get; set; }
        public static GameContext _dN { get; set; }
        public _nB _lN { get; set; }
        public _J._Dg _gN { get; set; }
        public TrackView track { get; set; }
        public PauseLayer pauseLayer { get; set; }
        public Il2CppSystem.Object _jN { get; set; }
        public SongInfoContainer songInfoContainer { get; set; }
        public SceneEventList _NN { get; set; } = new();
        public Refreshable _Xn { get; set; } = new();
        public Refreshable _yn { get; set; } = new();
        public Refreshable _Yn { get; set; } = new();
        public int FeedbackSyncs;
        /// <summary>Re-syncs the judgement display with the chart clock.</summary>
        public void _sk() => FeedbackSyncs++;
        public Chart Chart;
        public double StateSince = ifapp.NativeTime.NativeStopwatch.GetTimestamp();
        double Since => (double)(ifapp.NativeTime.NativeStopwatch.GetTimestamp() - StateSince) / ifapp.NativeTime.NativeStopwatch.Frequency;
        void Enter(_nB state) { _lN = state; StateSince = ifapp.NativeTime.NativeStopwatch.GetTimestamp(); }
        long resumeAt;
        /// <summary>The game's pause menu opens and the music holds.</summary>
        public void OpenPause() { if (_lN != _nB._AA || pauseLayer.enabled) return; pauseLayer.enabled = true; _gN.Hold(); }
        /// <summary>After the resume button, a short transition (_jN) runs before the music goes on.</summary>
        public void BeginResume() { _jN = new Il2CppSystem.Object(); resumeAt = ifapp.NativeTime.NativeStopwatch.GetTimestamp() + ifapp.NativeTime.NativeStopwatch.Frequency / 2; }
        /// <summary>The scene starts a run (and starts it again on a retry).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void BeginRun() => Enter(_nB.Loading);
        /// <summary>The scene is torn down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Leave() { _gN?.Stop(); gameObject.active = false; Destroy(this); if (_xn == this) _xn = null; }
        /// <summary>
        /// The game's frame: loading, intro and ready each last a moment, then the song plays until
        /// the chart's end, and a moment after the end the scene is left for the results.
        /// </summary>
        public void Update()
        {
            switch (_lN)
            {
                case _nB.Loading when Since > 0.2: Enter(_nB.Intro); break;
                case _nB.Intro when Since > 0.2: Enter(_nB.Ready); break;
                case _nB.Ready when Since > 0.2: _gN.Command(0, 1, true); Enter(_nB._AA); startingConflictOverlayContainer._zmA = true; break;
                case _nB._AA when pauseLayer.enabled: break;
                case _nB._AA when _jN != null:
                    if (ifapp.NativeTime.NativeStopwatch.GetTimestamp() >= resumeAt) { _jN = null; _gN.Resume(); }
                    break;
                case _nB._AA:
                    // The opening banner shows for the first moments of play.
                    if (Since > 0.3) startingConflictOverlayContainer._zmA = false;
                    _DN.Advance();
                    _DN.ScanJudgements();
                    _DN.SettleJudgements();
                    track.Advance(_DN._WEA);
                    if (_DN._WEA >= Chart.Length) { Enter(_nB.Ended); _gN.Hold(); Saves.Save(this); }
                    break;
                case _nB.Ended when Since > 1.0: Leave(); Song.ShowResults(this); break;
            }
        }
        public StartingOverlayContainer startingConflictOverlayContainer { get; set; }
        public StartingOverlayContainer startingMeditationOverlayContainer { get; set; }
        public IntroHandPopupContainer introHandPopupContainer { get; set; }
    }
}

namespace ifapp.Game
{
    public sealed class LogicalNotePlayer : MonoBehaviour
    {
        public static LogicalNotePlayer _Qe { get; set; }
        public Il2CppSystem.Tuple<_b._t, Il2CppSystem.Collections.Generic.List<_b._fA>, Il2CppSystem.Collections.Generic.List<TimingChange>> Chart;
        public Il2CppSystem.Tuple<_b._t, Il2CppSystem.Collections.Generic.List<_b._fA>, Il2CppSystem.Collections.Generic.List<TimingChange>> _Gb() => Chart;
        public _b._T _ve { get; set; }
        public double LengthMs;
        /// <summary>The chart's length in milliseconds.</summary>
        public double _Vb() => LengthMs;
    }
}

namespace ifapp.Game.Runtime
{
    using ifapp.Game.UI.Common;

    public enum NoteSide { None = 0, Floor = 1, LeftSide = 2, RightSide = 3, Air = 4 }
    public enum NoteType { None = 0, Tap = 1, Hold = 2, Flick = 4, Sky = 5 }
    [Flags] public enum NoteFlags { None = 0, LeftSineOut = 8, LeftSineIn = 16, RightSineOut = 64, RightSineIn = 128, RightFlick = 1024, FlickDirection = 4096 }
    public enum Difficulty { Easy = 0, Normal = 1, Hard = 2, Extra = 3 }
    public enum TimingChangeType { None = 0, Measure = 1, Tempo = 2 }
    public enum SettingKey { Mirror = 1 }

    public struct TimingChange { public TimingChangeType _UD; public double _uD, _wD, _WD; }

    public sealed class NoteGroup : Il2CppSystem.Object
    {
        public Il2CppStructArray<_b._fA> _ye { get; set; }
        public int _ze { get; set; }
    }

    public sealed class GameContext : Il2CppSystem.Object
    {
        public ifapp.Game.Data.SongInfo _LYA { get; set; }
        public Difficulty _mYA { get; set; }
    }

    /// <summary>The play controller's core: totals, the hard-fail flag and the two battle actors.</summary>
    public sealed class PlayCore : Il2CppSystem.Object
    {
        public bool _aCb { get; set; }
        public object _BCb { get; set; }
        public object _bCb { get; set; }
        public object _Zcb { get; set; }
        public _K._ph _Ycb { get; set; }
        public _K._ph _zcb { get; set; }
        public int _CCb { get; set; }
        public int _cCb { get; set; }
    }

    public sealed class JudgementQueue : Il2CppSystem.Object
    {
        public readonly List<int> Pending = new();
        public void Clear() => Pending.Clear();
    }

    public sealed class SceneEventList : Il2CppSystem.Object
    {
        public readonly List<string> Events = new();
        public void Clear() => Events.Clear();
    }

    public sealed class Refreshable : Il2CppSystem.Object
    {
        public int Refreshes;
        public void _uHA() => Refreshes++;
    }

    public sealed class TrackView : Il2CppSystem.Object
    {
        /// <summary>Visual offset in ms.</summary>
        public int _rnA { get; set; }
        /// <summary>World points along the track's left and right outlines, from the judgement line up.</summary>
        public Il2CppStructArray<Vector3> leftEdge { get; set; }
        public Il2CppStructArray<Vector3> rightEdge { get; set; }
        public double ChartTime;
        /// <summary>Re-positions the note field at a chart time in seconds.</summary>
        public void _CBA(double chartTime) => ChartTime = chartTime;
        /// <summary>The track's frame: the note field follows the chart clock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Advance(double chartTime) => ChartTime = chartTime;
    }

    public sealed class PauseLayer : MonoBehaviour
    {
        public UIButton resumeButton { get; set; }
        public UIButton replayButton { get; set; }
        public UIButton quitButton { get; set; }
        /// <summary>The pause menu's resume button: the menu closes and play goes on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResumeClicked() { if (!enabled) return; enabled = false; transform.parent?.gameObject.components.OfType<ifapp.Game.Scenes.GameScene>().FirstOrDefault()?.BeginResume(); }
    }

    /// <summary>The game's own screenshot: a routine that runs a step a frame, then finishes; it can fail.</summary>
    public sealed class ScreenshotTaker : MonoBehaviour
    {
        static ScreenshotTaker instance;
        /// <summary>The game's one screenshot object.</summary>
        public static ScreenshotTaker Instance => instance ??= new GameObject("Screenshot").AddComponent<ScreenshotTaker>();
        System.Collections.IEnumerator routine;
        public bool Fail;
        public int Taken;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Capture() => routine = Steps();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public System.Collections.IEnumerator Steps()
        {
            // The capture waits a few frames for the screen to settle.
            for (int frame = 0; frame < 3; frame++) yield return null;
            if (Fail) throw new IOException("screenshot could not be written");
            Taken++;
            yield return null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Finished() { }
        public void Update()
        {
            if (routine == null) return;
            bool more;
            try { more = routine.MoveNext(); }
            catch (IOException) { routine = null; return; }
            if (!more) { routine = null; Finished(); }
        }
    }

    public sealed class StartingOverlayContainer : MonoBehaviour
    {
        public bool _zmA { get; set; }
    }

    public sealed class IntroHandPopupContainer : Il2CppSystem.Object
    {
        public bool Showing;
        public bool _Ml() => Showing;
    }

    public sealed class FastText : MonoBehaviour
    {
        public MeshRenderer meshRenderer { get; set; }
    }

    public sealed class Constrained2DTransform : Il2CppSystem.Object
    {
        public MeshRenderer meshRenderer { get; set; }
        public FastText fastText { get; set; }
    }

    public sealed class SongInfoContainer : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Constrained2D> songTitle { get; set; }
        public Il2CppReferenceArray<FastText> songArtist { get; set; }
        public Il2CppReferenceArray<Constrained2D> jacket { get; set; }
        public Constrained2D difficultyBacking { get; set; }
        public Constrained2D progressBar { get; set; }
    }

    public sealed class TopBar : Il2CppSystem.Object
    {
        public UIButton settingsButtonOutside { get; set; }
        public UIButton guideButton { get; set; }
    }

    public sealed class UiSettingsLayer : Il2CppSystem.Object
    {
        public TopBar topBar { get; set; }
    }

    public sealed class ResultsJacketContainer : Il2CppSystem.Object
    {
        public Constrained2D jacket { get; set; }
    }

    public sealed class ResultsTextMapping : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<FastText> SongTitle { get; set; }
        public Il2CppReferenceArray<FastText> Artist { get; set; }
    }

    public sealed class ResultsCharacterContainer : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Constrained2D> characterContainers { get; set; }
    }

    public sealed class ResultsBottomBannerContainer : Il2CppSystem.Object
    {
        public EncounterResultsContainer encounterResultsContainer { get; set; }
    }

    public sealed class EncounterResultsContainer : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Constrained2D> BattleScore { get; set; }
        public Il2CppReferenceArray<Constrained2D> ResultText { get; set; }
        public UIButton OpenDiveOverlayButton { get; set; }
        public UIButton CloseDiveOverlayButton { get; set; }
    }

    /// <summary>The audio clock's requested state: mode, audio position base, speed and anchor.</summary>
    public struct AudioClockState { public _J._Dg._eg _hvA; public double _ivA; public float _IvA; public _J._gg _HvA; }

    public sealed class AudioStream : Il2CppSystem.Object
    {
        public AudioChannel _iwA { get; set; } = new();
        public bool Ready = true;
        public bool _UiA() => Ready;
    }

    public sealed class AudioChannel : Il2CppSystem.Object
    {
        /// <summary>The native FMOD channel handle.</summary>
        public IntPtr _rUA { get; set; }
    }

    /// <summary>Wakes the audio thread.</summary>
    public sealed class AudioSignal : Il2CppSystem.Object
    {
        public readonly AutoResetEvent Event = new(false);
        public void Set() => Event.Set();
    }

    public struct FmodSystem { public IntPtr handle; }
}

namespace _b
{
    using ifapp.Game.Runtime;

    /// <summary>A chart note: side, kind, positions, start and end in ms, flags, and judging state.</summary>
    public struct _fA
    {
        public NoteSide _Ae; public NoteType _be;
        public _BA _Ce, _de, _De, _ee;
        public double _Be, _ce;
        public NoteFlags _he;
        public long _ZD;
        public bool _Ge; public int _Ee; public double _fe, _Fe; public int _ge;
    }

    /// <summary>A rational position: _KD / _lD, or _LD when the denominator is 0.</summary>
    public struct _BA { public int _KD; public int _lD; public float _LD; }

    /// <summary>The chart's timing header: bpm at 0, beats per measure at 8.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 12)]
    public struct _t { [System.Runtime.InteropServices.FieldOffset(0)] public float Bpm; [System.Runtime.InteropServices.FieldOffset(4)] public int Offset; [System.Runtime.InteropServices.FieldOffset(8)] public float BeatsPerMeasure; }

    /// <summary>The chart at run time: the judgement array slice and count, per-note slices, note groups.</summary>
    public sealed class _T : Il2CppSystem.Object
    {
        public Il2CppSystem.Memory<_K._cH> _cd { get; set; }
        public int _Dd { get; set; }
        public Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Memory<_K._cH>> _XC { get; set; } = new();
        public Il2CppSystem.Collections.Generic.Dictionary<int, NoteGroup> _vC { get; set; } = new();
    }
}

namespace _E
{
    using ifapp.Game.Runtime;

    /// <summary>The play controller.</summary>
    public sealed class _VD : Il2CppSystem.Object
    {
        public PlayCore _UEA { get; set; }
        /// <summary>Judgement offset in ms.</summary>
        public int _VEA { get; set; }
        /// <summary>Chart time in seconds.</summary>
        public double _WEA { get; set; }
        public _J._gg _xEA { get; set; }
        public JudgementQueue _PEA { get; set; } = new();
        public int Rebuilds;
        public ifapp.Game.Scenes.GameScene Scene;
        /// <summary>The gameplay frame: the chart clock follows the audio plus the judgement offset.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Advance() { _WEA = Scene._gN._miA() + _VEA * .001; _xEA = new _J._gg { _hwA = ifapp.NativeTime.NativeStopwatch.GetTimestamp() }; }
        /// <summary>Judges every note whose time has come, with the grade and offset the chart gives the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanJudgements()
        {
            var chart = ifapp.Game.LogicalNotePlayer._Qe._ve;
            Span<_K._cH> records = new Il2CppStructArray<_K._cH>(chart._cd._object.Pointer);
            var rows = Scene.Chart.Notes;
            for (int i = 0; i < chart._Dd; i++)
            {
                ref var record = ref records[chart._cd._index + i];
                if (record.Finalized != 0 || rows[i].Start * 1000 + rows[i].OffsetMs > _WEA * 1000) continue;
                record.Result = rows[i].Grade; record.OffsetMs = rows[i].OffsetMs; record.Finalized = 1;
                _UEA._CCb++;
            }
        }
        /// <summary>Settles the frame's judgements (score, combo).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void SettleJudgements() { }
        /// <summary>Rebuilds the play state (actors, events) for a new position.</summary>
        public void _sz(object a, ref object b, bool c, object d, object e, _K._ph f, _K._ph g, SceneEventList h)
        {
            Rebuilds++;
            _UEA._Ycb = f; _UEA._zcb = g;
        }
    }

    public static class _xD
    {
        /// <summary>A new battle actor.</summary>
        public static _K._ph _zz() => new();
    }
}

namespace _J
{
    using ifapp.Game.Runtime;

    /// <summary>The music object: requested clock state, native cache, stream and signal.</summary>
    public sealed unsafe class _Dg : Il2CppSystem.Object
    {
        public enum _eg { None = 0, _hA = 1, _iA = 2 }
        /// <summary>The native offset of the clock lock field; its lock word (0 free, 1 held) is one pointer further.</summary>
        public const int LockFieldOffset = 24;
        static readonly IntPtr NativeFieldInfoPtr__fvA = IL2CPP.RegisterField(typeof(_Dg), "_fvA", LockFieldOffset);
        int* LockWord => (int*)(Pointer + LockFieldOffset + IntPtr.Size);
        public void Lock() { while (Interlocked.CompareExchange(ref *LockWord, 1, 0) != 0) Thread.Yield(); }
        public void Unlock() => Volatile.Write(ref *LockWord, 0);
        public bool Ready = true;
        public bool _GiA() => Ready;
        /// <summary>The audio position in seconds, from the state the audio thread last took.</summary>
        public double _miA()
        {
            var state = _DvA;
            if (state._hvA != _eg._iA) return state._ivA;
            long elapsed = Math.Max(0, ifapp.NativeTime.NativeStopwatch.GetTimestamp() - state._HvA._hwA);
            return state._ivA + (double)elapsed / ifapp.NativeTime.NativeStopwatch.Frequency * state._IvA;
        }
        public bool _IiA() => _DvA._hvA == _eg._iA;
        public AudioStream _bvA { get; set; } = new();
        public AudioClockState _dvA { get; set; }
        readonly object cache = new();
        AudioClockState taken;
        public AudioClockState _DvA { get { lock (cache) return taken; } private set { lock (cache) taken = value; } }
        public AudioSignal _cvA { get; set; } = new();
        volatile bool running = true;
        /// <summary>The audio thread takes each new command state under the lock when woken.</summary>
        public _Dg()
        {
            new Thread(() =>
            {
                while (running)
                {
                    _cvA.Event.WaitOne(5); Lock(); var state = _dvA; Unlock(); _DvA = state;
                    if (_bvA._iwA._rUA != IntPtr.Zero) *(int*)_bvA._iwA._rUA = state._hvA == _eg._iA ? 0 : 1;
                }
            }) { IsBackground = true, Name = "Game audio" }.Start();
        }
        /// <summary>Holds the music where it is, keeping its speed.</summary>
        public void Hold() { var at = _miA(); Change(state => { state._hvA = _eg._hA; state._ivA = at; return state; }); }
        /// <summary>Plays on from where the music is held, keeping its speed.</summary>
        public void Resume() => Change(state => { state._hvA = _eg._iA; state._HvA = new _gg { _hwA = ifapp.NativeTime.NativeStopwatch.GetTimestamp() }; return state; });
        void Change(Func<AudioClockState, AudioClockState> change)
        {
            Lock();
            try { _dvA = change(_dvA); } finally { Unlock(); }
            _cvA.Set();
        }
        /// <summary>The game's own command: play (or hold) from an audio position at a speed, from now.</summary>
        public void Command(double position, float speed, bool play) =>
            Change(_ => new AudioClockState { _hvA = play ? _eg._iA : _eg._hA, _ivA = position, _IvA = speed, _HvA = new _gg { _hwA = ifapp.NativeTime.NativeStopwatch.GetTimestamp() } });
        public void Stop() => running = false;
    }

    /// <summary>An anchor timestamp on the native stopwatch.</summary>
    public struct _gg { public long _hwA; }

    public static class _IF
    {
        public static FmodSystem _ZSA { get; set; }
    }

    public static class _Gg
    {
        public static int BufferedSamples = 2048;
        /// <summary>Output samples buffered ahead of the speaker.</summary>
        public static int _TiA() => BufferedSamples;
    }
}

namespace _K
{
    using ifapp.Game.Runtime;

    /// <summary>A judgement record: 40 bytes, no references. Result: 0 none, 1 Break, 2/3 Near early/late, 4/5 small exact early/late, 6 Exact.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 40)]
    public struct _cH
    {
        [System.Runtime.InteropServices.FieldOffset(0)] public int Id;
        [System.Runtime.InteropServices.FieldOffset(4)] public int Note;
        [System.Runtime.InteropServices.FieldOffset(8)] public double AbsoluteMs;
        [System.Runtime.InteropServices.FieldOffset(16)] public double OffsetMs;
        [System.Runtime.InteropServices.FieldOffset(24)] public byte Result;
        [System.Runtime.InteropServices.FieldOffset(25)] public byte Finalized;
    }

    /// <summary>A battle actor and its deck.</summary>
    public sealed class _ph : Il2CppSystem.Object
    {
        public Il2CppStructArray<ifapp.Game.Data.CardInstance> _hBb { get; set; }
    }

    public static class _ch
    {
        public static object _ylA(Difficulty difficulty) => (int)difficulty;
    }

    public static class _Vh
    {
        public static int Applied;
        /// <summary>Applies the judgement skip count to the play core.</summary>
        public static void _XMA(PlayCore core) => Applied = core._CCb;
    }
}

namespace _k
{
    using ifapp.Game.Runtime;

    /// <summary>The game's settings.</summary>
    public sealed class _kG : Il2CppSystem.Object
    {
        public static _kG _xyA { get; set; } = new();
        public static SettingKey _lyA { get; set; } = SettingKey.Mirror;
        public readonly Dictionary<SettingKey, int> Values = new();
        public int _okA(SettingKey key, int defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
