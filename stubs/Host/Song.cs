// Stand-in for the game's song flow: not the real game. It reads a plain chart file, builds the song
// scene with its audio clock, play controller, track and chart player the way the plug-in reads them,
// and opens the results scene after the song's end.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ifapp.Game.Scenes;
using UnityEngine;

namespace ifapp.Game.Runtime
{
    /// <summary>One note of a chart file and the judgement the simulated player gets on it.</summary>
    public sealed record ChartNote(double Start, double End, NoteType Kind, NoteSide Side, float X, float Width, byte Grade, double OffsetMs);

    /// <summary>
    /// A chart file: "title T", "key BASE DIFFICULTY", "length SECONDS", "bpm SECONDS BPM BEATS" (the first
    /// is the header, later ones change the measure), the player's settings "offsets JUDGEMENT_MS
    /// TRACK_MS" and "hardfail", and one note a line:
    /// "START END KIND SIDE X WIDTH GRADE OFFSET_MS", where KIND is tap/hold/flick/sky, SIDE
    /// floor/left/right/air, and GRADE exact/small-early/small-late/near-early/near-late/break.
    /// '#' starts a comment.
    /// </summary>
    public sealed class Chart
    {
        public string Title = "", BaseName = "";
        public Difficulty Difficulty;
        public double Length;
        public int JudgementOffset, TrackOffset;
        public bool HardFail;
        public readonly List<(double Time, double Bpm, double Beats)> Tempo = new();
        public readonly List<ChartNote> Notes = new();
        static readonly string[] Grades = { "none", "break", "near-early", "near-late", "small-early", "small-late", "exact" };

        public static Chart Read(string path)
        {
            var chart = new Chart();
            int number = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                number++;
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var part = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double D(int i) => double.Parse(part[i], CultureInfo.InvariantCulture);
                try
                {
                    switch (part[0])
                    {
                        case "title": chart.Title = line[5..].Trim(); break;
                        case "key": chart.BaseName = part[1]; chart.Difficulty = (Difficulty)int.Parse(part[2], CultureInfo.InvariantCulture); break;
                        case "length": chart.Length = D(1); break;
                        case "bpm": chart.Tempo.Add((D(1), D(2), D(3))); break;
                        case "offsets": chart.JudgementOffset = (int)D(1); chart.TrackOffset = (int)D(2); break;
                        case "hardfail": chart.HardFail = true; break;
                        default:
                            var kind = Enum.Parse<NoteType>(part[2], true);
                            var side = part[3] switch { "floor" => NoteSide.Floor, "left" => NoteSide.LeftSide, "right" => NoteSide.RightSide, "air" => NoteSide.Air, _ => throw new FormatException("side " + part[3]) };
                            int grade = Array.IndexOf(Grades, part[6]);
                            if (grade < 0) throw new FormatException("grade " + part[6]);
                            chart.Notes.Add(new ChartNote(D(0), D(1), kind, side, (float)D(4), (float)D(5), (byte)grade, D(7)));
                            break;
                    }
                }
                catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException)
                { throw new FormatException($"{path}:{number}: {error.Message}"); }
            }
            if (chart.Tempo.Count == 0) chart.Tempo.Add((0, 120, 4));
            chart.Notes.Sort((a, b) => a.Start.CompareTo(b.Start));
            return chart;
        }
    }

    public static class Song
    {
        /// <summary>Opens a song scene for a chart file, as the game does when a song is chosen.</summary>
        public static GameScene Open(string chartPath)
        {
            var chart = Chart.Read(chartPath);
            var scene = new GameObject("GameScene").AddComponent<GameScene>();
            scene.Chart = chart;
            scene._gN = new _J._Dg();
            scene._gN._bvA._iwA._rUA = Block(8 + 16 * IntPtr.Size);
            var system = Block(8);
            Marshal.WriteInt32(system, 48000); Marshal.WriteInt32(system, 4, 3);
            _J._IF._ZSA = new FmodSystem { handle = system };
            scene.track = new TrackView { _rnA = chart.TrackOffset };
            var pause = new GameObject("PauseLayer");
            pause.transform.SetParent(scene.transform);
            scene.pauseLayer = pause.AddComponent<PauseLayer>();
            scene.pauseLayer.enabled = false;
            Hud.Build(scene);
            var core = new PlayCore { _BCb = new Il2CppSystem.Object(), _bCb = new Il2CppSystem.Object(), _Zcb = new Il2CppSystem.Object(), _Ycb = Actor(), _zcb = Actor(), _cCb = chart.Notes.Count, _aCb = chart.HardFail };
            GameScene._DN = new _E._VD { _UEA = core, Scene = scene, _VEA = chart.JudgementOffset };
            GameScene._dN = new GameContext { _LYA = new Data.SongInfo { BaseName = chart.BaseName }, _mYA = chart.Difficulty };
            LogicalNotePlayer._Qe = Player(chart);
            GameScene._xn = scene;
            scene.BeginRun();
            return scene;
        }

        /// <summary>A zeroed native block the game owns (FMOD's system and channel).</summary>
        static IntPtr Block(int size) { var block = Marshal.AllocHGlobal(size); for (int i = 0; i < size; i++) Marshal.WriteByte(block, i, 0); return block; }

        static _K._ph Actor() => new() { _hBb = new Il2CppStructArray<Data.CardInstance>(new[] { new Data.CardInstance { Id = 1 }, new Data.CardInstance { Id = 2 } }) };

        static _b._BA Position(NoteSide side, float value) => side == NoteSide.Floor ? new _b._BA { _KD = (int)value, _lD = 1 } : new _b._BA { _LD = value };

        /// <summary>The chart player: the chart tuple, the note group and the native judgement array (one record a note).</summary>
        static LogicalNotePlayer Player(Chart chart)
        {
            var notes = new Il2CppSystem.Collections.Generic.List<_b._fA>();
            var records = new Il2CppStructArray<_K._cH>(chart.Notes.Count);
            var runtime = new _b._T { _Dd = chart.Notes.Count };
            var owner = new Il2CppSystem.Object(records.Pointer);
            for (int i = 0; i < chart.Notes.Count; i++)
            {
                var n = chart.Notes[i];
                notes.Add(new _b._fA { _Ae = n.Side, _be = n.Kind, _Ce = Position(n.Side, n.X), _de = Position(n.Side, n.X), _De = Position(n.Side, n.Width), _ee = Position(n.Side, n.Width), _Be = n.Start * 1000, _ce = n.End * 1000, _ZD = i + 1, _ge = -1 });
                records[i] = new _K._cH { Id = i, Note = i, AbsoluteMs = n.Start * 1000 };
                runtime._XC[i + 1] = new Il2CppSystem.Memory<_K._cH> { _object = owner, _index = i, _length = 1 };
            }
            runtime._cd = new Il2CppSystem.Memory<_K._cH> { _object = owner, _index = 0, _length = chart.Notes.Count };
            var group = new Il2CppStructArray<_b._fA>(chart.Notes.Count);
            for (int i = 0; i < notes.Count; i++) group[i] = notes[i];
            runtime._vC[0] = new NoteGroup { _ye = group, _ze = notes.Count };
            var changes = new Il2CppSystem.Collections.Generic.List<TimingChange>();
            foreach (var (time, bpm, beats) in chart.Tempo.Skip(1))
                changes.Add(new TimingChange { _UD = TimingChangeType.Measure, _uD = time * 1000, _wD = bpm, _WD = beats });
            var header = new _b._t { Bpm = (float)chart.Tempo[0].Bpm, BeatsPerMeasure = (float)chart.Tempo[0].Beats };
            var player = new GameObject("LogicalNotePlayer").AddComponent<LogicalNotePlayer>();
            player.Chart = new(header, notes, changes);
            player._ve = runtime;
            player.LengthMs = chart.Length * 1000;
            return player;
        }

        /// <summary>The results scene that follows a song.</summary>
        public static ResultsScene ShowResults(GameScene from)
        {
            var results = new GameObject("ResultsScene").AddComponent<ResultsScene>();
            results.From = from;
            Hud.BuildResults(results);
            Current = results;
            return results;
        }

        public static ResultsScene Current { get; private set; }
    }
}

namespace ifapp.Game.Runtime
{
    /// <summary>A run's result as the game hands it to its save methods.</summary>
    public sealed class RunResult : Il2CppSystem.Object
    {
        public string Key;
        public int Score;
    }

    /// <summary>
    /// The game's saving of results at a song's end. TryUpdate and UpdateEncounterResult have native
    /// entry points, registered under their classes; the game calls them through those entry points,
    /// so that a detour on them decides what is saved.
    /// </summary>
    public static unsafe class Saves
    {
        public static readonly List<string> Saved = new();
        public static readonly Data.GameResultsV4 Results = new();
        public static readonly Data.EncounterResults Encounters = new();
        static IntPtr tryUpdate, updateEncounter;

        public static void Register()
        {
            if (tryUpdate != IntPtr.Zero) return;
            tryUpdate = IL2CPP.RegisterMethod(typeof(Data.GameResultsV4), "TryUpdate", 3, NativeEntry.Create((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>)&TryUpdate));
            updateEncounter = IL2CPP.RegisterMethod(typeof(Data.EncounterResults), "UpdateEncounterResult", 1, NativeEntry.Create((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, byte>)&UpdateEncounterResult));
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static int TryUpdate(IntPtr self, IntPtr song, IntPtr result, IntPtr updateId, IntPtr method)
        {
            var results = (Data.GameResultsV4)Il2CppObjectBase.Find(self);
            var run = (RunResult)Il2CppObjectBase.Find(result);
            lock (Saved) { results.UpdateId++; Saved.Add($"result {run.Key} score {run.Score} (update {results.UpdateId})"); }
            if (updateId != IntPtr.Zero) *(long*)updateId = results.UpdateId;
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static byte UpdateEncounterResult(IntPtr self, IntPtr result, IntPtr method)
        {
            var run = (RunResult)Il2CppObjectBase.Find(result);
            lock (Saved) Saved.Add($"encounter {run.Key}");
            return 1;
        }

        /// <summary>Scores the run from its judgements (Exact 100%, small Exact 90%, Near 50%) and saves it.</summary>
        public static void Save(Scenes.GameScene scene)
        {
            var rows = scene.Chart.Notes;
            double points = rows.Count == 0 ? 0 : rows.Sum(n => n.Grade switch { 6 => 1.0, 4 or 5 => 0.9, 2 or 3 => 0.5, _ => 0 }) / rows.Count;
            var run = new RunResult { Key = scene.Chart.BaseName + ":" + (int)scene.Chart.Difficulty, Score = (int)Math.Round(points * 1_000_000) };
            long id = 0;
            var song = Scenes.GameScene._dN._LYA;
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>)Marshal.ReadIntPtr(tryUpdate))(Results.Pointer, song.Pointer, run.Pointer, (IntPtr)(&id), tryUpdate);
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, byte>)Marshal.ReadIntPtr(updateEncounter))(Encounters.Pointer, run.Pointer, updateEncounter);
        }
    }
}

namespace ifapp.Game.Runtime
{
    using ifapp.Game.UI.Common;

    /// <summary>
    /// The game's HUD, placed on the screen through the main camera (orthographic, 1920 x 1080): the
    /// song info in the top-right corner, the top bar's buttons, the pause menu's buttons and title
    /// plate, the opening overlays, and the track's outlines.
    /// </summary>
    public static class Hud
    {
        static Camera Camera => CoreScene._Xl.MainCamera;

        /// <summary>World bounds of a screen rect (top-left origin).</summary>
        static Bounds At(float left, float top, float right, float bottom)
        {
            float scale = Screen.height / (2 * Camera.size);
            var center = new Vector3(((left + right) / 2 - Screen.width / 2f) / scale, (Screen.height / 2f - (top + bottom) / 2) / scale, 10);
            return new Bounds(center, new Vector3((right - left) / scale, (bottom - top) / scale, 1));
        }

        static Vector3 Point(float x, float y)
        {
            float scale = Screen.height / (2 * Camera.size);
            return new Vector3((x - Screen.width / 2f) / scale, (Screen.height / 2f - y) / scale, 10);
        }

        static MeshRenderer Renderer(float left, float top, float right, float bottom, Transform parent = null, string name = "mesh")
        {
            var renderer = new GameObject(name).AddComponent<MeshRenderer>();
            renderer.bounds = At(left, top, right, bottom);
            renderer.transform.SetParent(parent);
            return renderer;
        }

        static Constrained2D Constrained(float left, float top, float right, float bottom)
        {
            var control = new GameObject("Constrained2D").AddComponent<Constrained2D>();
            control.constrained2DTransform = new Constrained2DTransform { meshRenderer = Renderer(left, top, right, bottom) };
            control.constrained2DTransform.fastText = new GameObject("FastText").AddComponent<FastText>();
            control.constrained2DTransform.fastText.meshRenderer = control.constrained2DTransform.meshRenderer;
            return control;
        }

        static FastText Text(float left, float top, float right, float bottom)
        {
            var text = new GameObject("FastText").AddComponent<FastText>();
            text.meshRenderer = Renderer(left, top, right, bottom);
            return text;
        }

        static UIButton Button(float left, float top, float right, float bottom, Transform parent = null)
        {
            var collider = new GameObject("Button").AddComponent<Collider>();
            collider.bounds = At(left, top, right, bottom);
            collider.transform.SetParent(parent);
            return new UIButton { ButtonCollider = collider };
        }

        /// <summary>The results screen: jacket, title and artist, character, the score banner, the top bar and the quit and retry buttons.</summary>
        public static void BuildResults(ResultsScene results)
        {
            results.quitButton = Button(1480, 980, 1680, 1050);
            results.retryButton = Button(1700, 980, 1900, 1050);
            results.resultsJacketContainer = new ResultsJacketContainer { jacket = Constrained(80, 160, 480, 560) };
            results.textMapping = new ResultsTextMapping { SongTitle = new Il2CppReferenceArray<FastText>(new[] { Text(80, 580, 700, 630) }), Artist = new Il2CppReferenceArray<FastText>(new[] { Text(80, 640, 560, 670) }) };
            results.characterContainer = new ResultsCharacterContainer { characterContainers = new Il2CppReferenceArray<Constrained2D>(new[] { Constrained(1380, 140, 1840, 940) }) };
            results.resultsBottomBannerContainer = new ResultsBottomBannerContainer
            {
                encounterResultsContainer = new EncounterResultsContainer
                {
                    BattleScore = new Il2CppReferenceArray<Constrained2D>(new[] { Constrained(80, 720, 700, 790) }),
                    ResultText = new Il2CppReferenceArray<Constrained2D>(new[] { Constrained(80, 800, 700, 840) }),
                    OpenDiveOverlayButton = Button(80, 860, 300, 910),
                }
            };
            results.topBar = CoreScene._Xl.uiSettingsLayer.topBar;
        }

        public static void Build(GameScene scene)
        {
            if (CoreScene._Xl == null)
            {
                var core = new GameObject("CoreScene").AddComponent<CoreScene>();
                core.MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
                CoreScene._Xl = core;
                core.uiSettingsLayer = new UiSettingsLayer { topBar = new TopBar { settingsButtonOutside = Button(1700, 8, 1790, 58), guideButton = Button(1800, 8, 1890, 58) } };
            }
            scene.songInfoContainer = new SongInfoContainer
            {
                songTitle = new Il2CppReferenceArray<Constrained2D>(new[] { Constrained(1380, 70, 1760, 108) }),
                songArtist = new Il2CppReferenceArray<FastText>(new[] { Text(1380, 112, 1700, 136) }),
                jacket = new Il2CppReferenceArray<Constrained2D>(new[] { Constrained(1780, 70, 1900, 190) }),
                difficultyBacking = Constrained(1380, 140, 1560, 164),
                progressBar = Constrained(1380, 196, 1900, 204),
            };
            var pause = scene.pauseLayer;
            pause.resumeButton = Button(760, 600, 1160, 660, pause.transform);
            pause.replayButton = Button(760, 680, 1160, 740, pause.transform);
            pause.quitButton = Button(760, 760, 1160, 820, pause.transform);
            var container = new GameObject("PauseContainer");
            container.transform.SetParent(pause.transform);
            Renderer(660, 300, 1260, 812, container.transform, "paused-titlebacking");
            scene.startingConflictOverlayContainer = new GameObject("StartingConflictOverlay").AddComponent<StartingOverlayContainer>();
            scene.startingMeditationOverlayContainer = new GameObject("StartingMeditationOverlay").AddComponent<StartingOverlayContainer>();
            scene.introHandPopupContainer = new IntroHandPopupContainer();
            // The track narrows from the judgement line at the bottom towards the middle of the screen.
            scene.track.leftEdge = new Il2CppStructArray<Vector3>(new[] { Point(40, 1080), Point(560, 560), Point(760, 300) });
            scene.track.rightEdge = new Il2CppStructArray<Vector3>(new[] { Point(1880, 1080), Point(1360, 560), Point(1160, 300) });
        }
    }
}
