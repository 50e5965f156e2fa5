/*
 * Gathers the practice helpers: a background tile cache for a scrolling note image, a time window
 * that maps song seconds to screen positions, native hooks that can suppress score and encounter
 * results, overlay hiding around screenshots, debounced seeking, time-sliced work and a shortcut
 * config writer. ProjectionTileCache runs one worker task that first renders a low-detail fallback
 * of the whole song, then renders the tiles named by the latest Request, and hands both out
 * through its Try methods. All of the cache's shared state sits behind one lock, and every change
 * that could unblock the worker pulses it. ScoreGuard has an effect only after Install has applied
 * both detours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Startup;

namespace InFalsusPractice
{
    /// <summary>
    /// Consumers call Request each frame, poll TryTakeFallback and TryTake, and call Forget or
    /// Release when they are done with a tile. Tiles are keyed by index, width and density, so any
    /// change in width or density makes every earlier key unwanted.
    /// </summary>
    public sealed class ProjectionTileCache : IDisposable
    {
        /// <summary>
        /// TileHeight is 1028 rows: 1024 core rows plus 2 gutter rows on each side.
        /// TileBufferPixels equals 576 × 1028, so one pooled buffer fits a tile of the widest
        /// allowed width.
        /// </summary>
        public const int CoreRows = 1024, Gutter = 2, TileHeight = CoreRows + Gutter * 2, FallbackWidth = 144, MaximumFallbackHeight = 8192, MaximumReadyTiles = 2, MaximumTileBuffers = 3, TileBufferPixels = 592_128;
        public const long MaximumTextureBytes = 16_777_216L;
        private readonly IReadOnlyList<PracticeNote> _notes;
        private readonly double _duration;
        private readonly Task _worker;
        private readonly Func<ProjectionNoteIndex, ProjectionTileKey, CancellationToken, uint[]> _builder;
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly Dictionary<ProjectionTileKey, ProjectionTile> _ready = new Dictionary<ProjectionTileKey, ProjectionTile>();
        /// <summary>
        /// _resident holds keys handed out through TryTake and not yet forgotten, so they are not
        /// built again. _failed holds keys whose build threw, and those keys are never retried
        /// during the cache's life.
        /// </summary>
        private readonly HashSet<ProjectionTileKey> _resident = new HashSet<ProjectionTileKey>(), _failed = new HashSet<ProjectionTileKey>();
        /// <summary>
        /// Buffer pool, used only with the built-in renderer. _allocatedBuffers caps the number of
        /// arrays ever created at MaximumTileBuffers.
        /// </summary>
        private readonly Stack<uint[]> _buffers = new Stack<uint[]>();
        private ProjectionTileKey[] _wanted = Array.Empty<ProjectionTileKey>();
        private CancellationTokenSource _jobCancellation;
        private ProjectionTileKey? _job;
        private uint[] _fallback;
        private bool _fallbackTaken, _fallbackFailed, _disposed;
        /// <summary>
        /// Starting at -1 means the first Request can never match the current view and be skipped.
        /// </summary>
        private int _first = -1, _last = -1, _width, _density, _allocatedBuffers;
        /// <summary>
        /// Stopwatch timestamp before which the worker will not start a tile, so a burst of
        /// Requests produces only one rebuild.
        /// </summary>
        private long _requestDue;
        private string _failure;
        public readonly int FallbackHeight;
        /// <summary>
        /// Rows per song second of the fallback image. A 30 s song gets 1440 rows, which gives 48.
        /// </summary>
        public double FallbackDensity { get { return FallbackHeight / _duration; } }
        public bool FallbackPending { get { lock (_gate) return !_fallbackTaken && !_fallbackFailed; } }
        public Task Completion => _worker;
        public ProjectionTileCache(IReadOnlyList<PracticeNote> notes, double duration) : this(notes, duration, null) { }
        /// <summary>
        /// Throws when notes is null or the duration is not a positive finite number. A supplied
        /// builder replaces the built-in rendering, and pooling is then skipped because
        /// ReturnPixelsLocked stores nothing.
        /// </summary>
        internal ProjectionTileCache(IReadOnlyList<PracticeNote> notes, double duration, Func<ProjectionNoteIndex, ProjectionTileKey, CancellationToken, uint[]> builder)
        {
            if (notes == null || !double.IsFinite(duration) || duration <= 0.0) throw new ArgumentOutOfRangeException(nameof(duration));
            _notes = notes; _duration = duration; _builder = builder;
            // 48 rows per second, clamped to 64..8192. A 0.5 s song gives 24 → 64 rows, and a 200
            // s song gives 9600 → 8192 rows.
            FallbackHeight = Math.Clamp((int)Math.Ceiling(Math.Min(duration * 48.0, MaximumFallbackHeight)), 64, MaximumFallbackHeight);
            _worker = Task.Run(Work);
        }
        /// <summary>
        /// Width: 300 px × 1.10 = 330, which rounds up to 7 × 48 = 336, then clamps to 240..576.
        /// Density doubles from 64 until it reaches the wanted rows per second, then halves until
        /// one span needs at most 2048 rows. For a height of 600 and a span of 2.5, the target is
        /// 300 → 512, and 512 × 2.5 = 1280 ≤ 2048, so the density stays 512.
        /// </summary>
        public static void Profile(double pixelWidth, double pixelHeight, double span, out int width, out int density)
        {
            width = Math.Clamp((int)Math.Ceiling(pixelWidth * 1.10 / 48.0) * 48, 240, 576);
            density = 64;
            double target = Math.Max(1.0, pixelHeight) / ProjectionWindow.ClampSpan(span) * 1.25;
            while (density < 2048 && density < target) density *= 2;
            while (density > 64 && density * ProjectionWindow.ClampSpan(span) > 2048.0) density /= 2;
        }
        /// <summary>
        /// Density must be a power of two in 64..2048, and each tile index covers 1024 / density
        /// seconds. At density 512, tiles are 2 s. A window of 3..5.5 s in a 60 s song gives first
        /// 1, last 2 and maximum 29.
        /// </summary>
        public void Request(ProjectionWindow window, int width, int density)
        {
            if (width < 6 || width > 576 || density < 64 || density > 2048 || (density & (density - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(density));
            double height = CoreRows / (double)density;
            int first = Math.Max(0, (int)Math.Floor(Math.Max(0.0, window.Start) / height));
            int maximum = Math.Max(0, (int)Math.Ceiling(_duration / height) - 1);
            // Subtracting 1e-9 stops a window that ends exactly on a tile boundary from pulling in
            // the next tile.
            int last = Math.Clamp((int)Math.Floor((Math.Min(_duration, window.End) - 1e-9) / height), first, Math.Max(first, maximum));
            first = Math.Min(first, maximum); last = Math.Min(last, maximum);
            lock (_gate)
            {
                if (_disposed || first == _first && last == _last && width == _width && density == _density) return;
                _first = first; _last = last; _width = width; _density = density;
                // The tile holding Current goes first in _wanted, so the worker builds it and
                // TryTake returns it before the rest. The tile after the range and then the tile
                // before it are appended as prefetch.
                int focus = Math.Clamp((int)Math.Floor(window.Current / height), first, last);
                var wanted = new List<ProjectionTileKey>(last - first + 3) { new ProjectionTileKey(focus, width, density) };
                for (int index = first; index <= last; index++) if (index != focus) wanted.Add(new ProjectionTileKey(index, width, density));
                if (last < maximum) wanted.Add(new ProjectionTileKey(last + 1, width, density));
                if (first > 0) wanted.Add(new ProjectionTileKey(first - 1, width, density));
                _wanted = wanted.ToArray();
                // Pushes the worker's start 25 ms into the future. Every changed Request pushes it
                // back again.
                _requestDue = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 40;
                var stale = new List<ProjectionTileKey>();
                // Finished tiles that no longer fit the view return their buffers to the pool.
                // Resident tiles stay until the consumer calls Forget.
                foreach (var key in _ready.Keys) if (!Wanted(key)) stale.Add(key);
                foreach (var key in stale) { ReturnPixelsLocked(_ready[key].Pixels); _ready.Remove(key); }
                // Cancels only the job in progress and leaves the worker loop running.
                if (_job.HasValue && !Wanted(_job.Value)) _jobCancellation?.Cancel();
                Monitor.PulseAll(_gate);
            }
        }
        private bool Wanted(ProjectionTileKey key) { foreach (var value in _wanted) if (value.Equals(key)) return true; return false; }
        /// <summary>
        /// Tests only the core range of the last Request, so the prefetch neighbours count as not
        /// visible.
        /// </summary>
        public bool Visible(ProjectionTileKey key) { lock (_gate) return key.Width == _width && key.Density == _density && key.Index >= _first && key.Index <= _last; }
        public bool TryTakeFallback(out uint[] pixels)
        {
            // The fallback is given out once. After it is taken, the worker no longer waits on it,
            // and it is never rebuilt.
            lock (_gate) { pixels = _fallback; if (pixels == null || _disposed) return false; _fallback = null; _fallbackTaken = true; Monitor.PulseAll(_gate); return true; }
        }
        public bool TryTake(out ProjectionTile tile)
        {
            lock (_gate)
            {
                // Searches in _wanted order, so the focus tile comes first. Taking a tile moves it
                // to _resident.
                foreach (var key in _wanted) if (_ready.TryGetValue(key, out tile))
                {
                    _ready.Remove(key); _resident.Add(key); Monitor.PulseAll(_gate); return true;
                }
                tile = null; return false;
            }
        }
        /// <summary>
        /// Removing the key lets the worker build it again if it is still wanted.
        /// </summary>
        public void Forget(ProjectionTileKey key) { lock (_gate) { _resident.Remove(key); Monitor.PulseAll(_gate); } }
        public void Release(ProjectionTile tile) { lock (_gate) { ReturnPixelsLocked(tile.Pixels); Monitor.PulseAll(_gate); } }
        /// <summary>
        /// Drops the buffer after disposal, with an injected builder, or when its size is not
        /// TileBufferPixels.
        /// </summary>
        private void ReturnPixelsLocked(uint[] pixels) { if (!_disposed && _builder == null && pixels.Length == TileBufferPixels) _buffers.Push(pixels); }
        /// <summary>
        /// Returns the latest failure message and clears it, so each message is reported once.
        /// </summary>
        public string TakeFailure() { lock (_gate) { var text = _failure; _failure = null; return text; } }
        private void Work()
        {
            try
            {
                // The note index is built once per cache on the worker thread and is cancelled
                // only by disposal.
                var index = new ProjectionNoteIndex(_notes, _lifetime.Token);
                while (true)
                {
                    ProjectionTileKey? key = null; CancellationTokenSource run;
                    lock (_gate)
                    {
                        while (true)
                        {
                            if (_disposed) return;
                            // The fallback comes first: while it has not been built, taken or
                            // failed, key stays null and the fallback is rendered.
                            if (!_fallbackTaken && _fallback == null && !_fallbackFailed) break;
                            var wait = _requestDue - Stopwatch.GetTimestamp();
                            // Sleeps until the Request debounce ends, rounding up to whole
                            // milliseconds with a minimum of 1.
                            if (wait > 0) { Monitor.Wait(_gate, Math.Max(1, (int)Math.Ceiling(wait * 1000.0 / Stopwatch.Frequency))); continue; }
                            // At most two finished tiles may wait for pickup. Otherwise the worker
                            // picks the first wanted key that is not resident, ready or failed.
                            if (_ready.Count < MaximumReadyTiles)
                                foreach (var value in _wanted) if (!_resident.Contains(value) && !_ready.ContainsKey(value) && !_failed.Contains(value)) { key = value; break; }
                            if (key.HasValue) break;
                            // Waits without a timeout. Request, the Take methods, Forget, Release
                            // and Dispose all pulse.
                            Monitor.Wait(_gate);
                        }
                        // A per-job source linked to the lifetime lets Request cancel this job
                        // alone, while Dispose cancels everything.
                        _job = key; _jobCancellation = run = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    }
                    try
                    {
                        var token = run.Token;
                        // The fallback covers the whole song from time 0 at 144 × FallbackHeight
                        // pixels.
                        uint[] pixels = key.HasValue ? Build(index, key.Value, token) : ProjectionRaster.BuildRange(_notes, _duration, 0, FallbackDensity, FallbackWidth, FallbackHeight, token);
                        lock (_gate)
                        {
                            if (_disposed) return;
                            // A tile that finishes after its key stopped being wanted goes
                            // straight back to the pool.
                            if (key == null) _fallback = pixels; else if (Wanted(key.Value)) _ready[key.Value] = new ProjectionTile(key.Value, pixels); else ReturnPixelsLocked(pixels);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception exception)
                    {
                        // Marks the key or the fallback as failed so the loop does not spin on it.
                        // Only the newest message is kept.
                        lock (_gate) { _failure = exception.GetType().Name + ": " + exception.Message; if (key == null) _fallbackFailed = true; else _failed.Add(key.Value); }
                    }
                    finally { lock (_gate) { _job = null; _jobCancellation = null; } run.Dispose(); }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { lock (_gate) { _failure = exception.GetType().Name + ": " + exception.Message; _fallbackFailed = true; } }
            finally { _lifetime.Dispose(); }
        }
        /// <summary>
        /// Takes a pooled buffer, or reserves an allocation slot while fewer than three exist, or
        /// else waits for Release or a stale tile to return one. Cancellation is checked on every
        /// wake.
        /// </summary>
        private uint[] Build(ProjectionNoteIndex index, ProjectionTileKey key, CancellationToken token)
        {
            if (_builder != null) return _builder(index, key, token);
            uint[] pixels;
            lock (_gate) for (;;)
            {
                token.ThrowIfCancellationRequested();
                if (_buffers.Count > 0) { pixels = _buffers.Pop(); break; }
                if (_allocatedBuffers < MaximumTileBuffers) { pixels = null; _allocatedBuffers++; break; }
                Monitor.Wait(_gate);
            }
            // The array is allocated outside the lock. If allocation throws, the reserved slot is
            // given back.
            if (pixels == null) try { pixels = new uint[TileBufferPixels]; } catch { lock (_gate) { _allocatedBuffers--; Monitor.PulseAll(_gate); } throw; }
            try
            {
                // The tile spans TileHeight rows from RasterStart, so it takes in the gutter rows
                // as well as the core rows.
                double end = key.RasterStart + TileHeight / (double)key.Density;
                var candidates = index.Select(key.RasterStart, end, token);
                ProjectionRaster.RenderRange(pixels, candidates, _duration, key.RasterStart, key.Density, key.Width, TileHeight, token);
                return pixels;
            }
            catch { lock (_gate) { ReturnPixelsLocked(pixels); Monitor.PulseAll(_gate); } throw; }
        }
        /// <summary>
        /// Clearing _wanted and setting _disposed makes the worker exit at its next check. The
        /// lifetime is cancelled only while the worker runs, because the worker's finally disposes
        /// it. The catch covers the race with that disposal.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return; _disposed = true; _ready.Clear(); _resident.Clear(); _failed.Clear(); _buffers.Clear(); _fallback = null; _wanted = Array.Empty<ProjectionTileKey>();
                if (!_worker.IsCompleted) try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
                Monitor.PulseAll(_gate);
            }
        }
    }

    public readonly struct ProjectionWindow
    {
        public const double MinimumSpan = 0.5, MaximumSpan = 8.0, DefaultSpan = 2.5, PlayLinePosition = 0.9;
        public readonly double Current, Span, Start, End, StartPosition, EndPosition;
        public readonly MusicalTimeline Timing;
        public ProjectionWindow(double current, double span, MusicalTimeline timing = null)
        {
            // A non-finite or negative current becomes 0. A timeline, when present, converts
            // between song time and display position.
            Current = double.IsFinite(current) ? Math.Max(0.0, current) : 0.0; Span = ClampSpan(span); Timing = timing;
            double position = timing?.DisplayPositionAt(Current) ?? Current;
            StartPosition = position - Span * (1.0 - PlayLinePosition); EndPosition = position + Span * PlayLinePosition;
            Start = timing?.TimeAtDisplayPosition(StartPosition) ?? StartPosition; End = timing?.TimeAtDisplayPosition(EndPosition) ?? EndPosition;
        }
        public static double ClampSpan(double span) { return double.IsFinite(span) ? Math.Clamp(span, MinimumSpan, MaximumSpan) : DefaultSpan; }
        /// <summary>
        /// Maps EndPosition to 0 and StartPosition to 1. For the example above, time 10 gives
        /// (12.25 − 10) / 2.5 = 0.9.
        /// </summary>
        public double Position(double songTime) { return (EndPosition - (Timing?.DisplayPositionAt(songTime) ?? songTime)) / Span; }
        /// <summary>
        /// Inverse of Position. The position is clamped to 0..1 and the resulting time to
        /// 0..duration.
        /// </summary>
        public double TimeAt(double position, double duration)
        {
            double displayPosition = EndPosition - Math.Clamp(position, 0.0, 1.0) * Span;
            return Math.Clamp(Timing?.TimeAtDisplayPosition(displayPosition) ?? displayPosition, 0.0, Math.Max(0.0, duration));
        }
    }

    /// <summary>
    /// Replaces two native game methods with detours. While BlockCurrentRun is set, score updates
    /// report a fixed code and encounter updates report false, and neither original is called.
    /// </summary>
    public static class ScoreGuard
    {
        public static bool Ready { get; private set; }
        public static bool BlockCurrentRun { get; set; }
        private static ScoreCall _originalScore;
        private static EncounterCall _originalEncounter;
        private static IDetour _scoreDetour;
        private static IDetour _encounterDetour;
        private static bool _scoreApplied;
        private static bool _encounterApplied;
        private static int _blocked;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ScoreCall(IntPtr self, IntPtr song, IntPtr result, IntPtr updateId, IntPtr method);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool EncounterCall(IntPtr self, IntPtr result, IntPtr method);
        /// <summary>
        /// The delegates are kept in static fields so the garbage collector cannot reclaim them
        /// while native code calls through them.
        /// </summary>
        private static ScoreCall _scoreHook = BeforeScore;
        private static EncounterCall _encounterHook = BeforeEncounter;
        /// <summary>
        /// Each detour is created, given its trampoline and applied at most once. If a step throws,
        /// a later call resumes where it stopped. Ready is set only when both detours are applied.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            if (Ready) return;
            var provider = Il2CppInteropRuntime.Instance.DetourProvider;
            if (_scoreDetour == null)
            {
                var detour = provider.Create<ScoreCall>(Method(typeof(ifapp.Game.Data.GameResultsV4), "TryUpdate", 3), _scoreHook);
                _originalScore = detour.GenerateTrampoline<ScoreCall>(); _scoreDetour = detour;
            }
            if (_encounterDetour == null)
            {
                var detour = provider.Create<EncounterCall>(Method(typeof(ifapp.Game.Data.EncounterResults), "UpdateEncounterResult", 1), _encounterHook);
                _originalEncounter = detour.GenerateTrampoline<EncounterCall>(); _encounterDetour = detour;
            }
            if (!_scoreApplied) { _scoreDetour.Apply(); _scoreApplied = true; }
            if (!_encounterApplied) { _encounterDetour.Apply(); _encounterApplied = true; }
            Ready = _scoreApplied && _encounterApplied;
        }
        /// <summary>
        /// Looks up the native method by name and parameter count on the class pointer of one of
        /// the two types and returns its code pointer. A failed lookup throws.
        /// </summary>
        private static unsafe IntPtr Method(Type type, string name, int count)
        {
            var owner = type == typeof(ifapp.Game.Data.GameResultsV4) ? Il2CppClassPointerStore<ifapp.Game.Data.GameResultsV4>.NativeClassPtr : Il2CppClassPointerStore<ifapp.Game.Data.EncounterResults>.NativeClassPtr;
            var method = IL2CPP.il2cpp_class_get_method_from_name(owner, name, count);
            if (method == IntPtr.Zero) throw new MissingMethodException(type.FullName, name);
            return Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap((Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo*)method.ToPointer()).MethodPointer;
        }
        /// <summary>
        /// When not blocking, calls the original through the trampoline. When blocking, it writes
        /// the object's current update id into the out pointer and returns 2, and only the first
        /// five blocks are logged.
        /// </summary>
        private static int BeforeScore(IntPtr self, IntPtr song, IntPtr result, IntPtr updateId, IntPtr method)
        {
            if (!BlockCurrentRun) return _originalScore(self, song, result, updateId, method);
            try
            {
                if (updateId != IntPtr.Zero) Marshal.WriteInt64(updateId, new ifapp.Game.Data.GameResultsV4(self).GetUpdateId());
                if (_blocked++ < 5) Plugin.LogInfo("练习成绩已拦截；允许正常结算。");
            }
            catch { if (updateId != IntPtr.Zero) Marshal.WriteInt64(updateId, 0); }
            return 2;
        }
        private static bool BeforeEncounter(IntPtr self, IntPtr result, IntPtr method)
        {
            return !BlockCurrentRun && _originalEncounter(self, result, method);
        }
    }

    public sealed class ScreenshotVisibility
    {
        public bool ManualHidden;
        public bool AutoHide = true;
        private bool _wasHideKey;
        private double _captureUntil;
        private bool _gameScreenshot;

        public bool Hidden(double now)
        {
            // AutoHide applies only to the timed capture window. The manual and game-screenshot
            // flags hide the overlay regardless.
            return ManualHidden || _gameScreenshot || AutoHide && now < _captureUntil;
        }

        public void BeginGameScreenshot()
        {
            _gameScreenshot = true;
        }

        public void EndGameScreenshot()
        {
            _gameScreenshot = false;
        }

        public void Hide()
        {
            ManualHidden = true;
        }

        public void Show()
        {
            ManualHidden = false;
        }
        public void ObserveCapture(bool focused, bool captureKey, double now)
        {
            // Each capture key press while focused extends hiding to 1.5 s after that moment.
            if (AutoHide && focused && captureKey && double.IsFinite(now)) _captureUntil = now + 1.5;
        }
        public void ObserveKeys(bool focused, bool hideKey, bool captureKey, double now)
        {
            // Toggles only on the frame the hide key goes down. _wasHideKey is updated even while
            // unfocused, so a key held during a focus change does not toggle.
            if (focused && hideKey && !_wasHideKey) ManualHidden = !ManualHidden;
            _wasHideKey = hideKey;
            ObserveCapture(focused, captureKey, now);
        }
    }

    /// <summary>
    /// Each Request restarts a 75 ms quiet period. Only the last target is returned, and only once
    /// that period has passed.
    /// </summary>
    public sealed class SeekRequests
    {
        public const double QuietSeconds = 0.075;
        private double _due;
        public bool Pending { get; private set; }
        public double Target { get; private set; }
        public void Request(double target, double realTime)
        {
            if (!double.IsFinite(target) || !double.IsFinite(realTime)) return;
            Target = target; _due = realTime + QuietSeconds; Pending = true;
        }
        public bool TryTake(double realTime, out double target)
        {
            // target is assigned even when the call returns false.
            target = Target;
            if (!Pending || !double.IsFinite(realTime) || realTime < _due) return false;
            Pending = false; return true;
        }
        public void Cancel() { Pending = false; }
    }

    /// <summary>
    /// Runs an enumerator a slice at a time across frames, such as one slice per frame.
    /// </summary>
    public sealed class BudgetedWork
    {
        private IEnumerator<bool> _work;
        public Exception Failure { get; private set; }
        public bool Complete { get { return _work == null && Failure == null; } }
        public void Start(IEnumerable<bool> source)
        {
            Cancel(); _work = source.GetEnumerator();
        }
        /// <summary>
        /// Returns true once the enumerator is exhausted or nothing was started. The clock is read
        /// every 8th MoveNext, so each call runs at least 8 steps unless the work ends sooner or
        /// maximumSteps is smaller.
        /// </summary>
        public bool Step(double milliseconds = 1.0, int maximumSteps = 4096)
        {
            if (Failure != null) return false;
            if (_work == null) return true;
            long due = Stopwatch.GetTimestamp() + (long)(Math.Max(0.01, milliseconds) * Stopwatch.Frequency / 1000.0);
            for (int step = 0; step < Math.Max(1, maximumSteps); step++)
            {
                try
                {
                    if (!_work.MoveNext()) { Cancel(); return true; }
                }
                catch (Exception exception) { Cancel(); Failure = exception; throw; }
                if ((step & 7) == 7 && Stopwatch.GetTimestamp() >= due) break;
            }
            return false;
        }
        /// <summary>
        /// Also clears Failure, so Start or Cancel resets a failed run.
        /// </summary>
        public void Cancel() { _work?.Dispose(); _work = null; Failure = null; }
    }

    public static class ShortcutPersistence
    {
        /// <summary>
        /// Rewrites only the [Shortcuts] section, keeping the rest of the file, its UTF-8 preamble
        /// and its line ending style.
        /// </summary>
        public static void Save(string path, ShortcutChord[] bindings)
        {
            if (bindings == null || bindings.Length != PracticeShortcuts.Count) throw new ArgumentException("Invalid shortcut table");
            byte[] original = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
            bool preamble = original.Length >= 3 && original[0] == 0xef && original[1] == 0xbb && original[2] == 0xbf;
            // The throwing decoder makes invalid UTF-8 raise an error instead of silently
            // replacing bytes.
            string text = new UTF8Encoding(false, true).GetString(original, preamble ? 3 : 0, original.Length - (preamble ? 3 : 0));
            string newLine = text.Contains("\r\n") ? "\r\n" : "\n";
            Match section = Regex.Match(text, @"(?m)^\[Shortcuts\][ \t]*\r?$");
            int sectionStart = section.Success ? section.Index : text.Length, sectionEnd = text.Length;
            string sectionText;
            if (section.Success)
            {
                // The section runs up to the next header line, or to the end of the file if no
                // header follows.
                Match nextHeader = Regex.Match(text.Substring(section.Index + section.Length), @"(?m)^\[[^\r\n]+\][ \t]*\r?$");
                if (nextHeader.Success) sectionEnd = section.Index + section.Length + nextHeader.Index;
            }
            sectionText = section.Success ? text.Substring(sectionStart, sectionEnd - sectionStart) : "[Shortcuts]" + newLine;
            for (int index = 0; index < bindings.Length; index++)
            {
                // The first three actions must be bound. Unbound entries, with Key 0, skip the
                // allowed-chord and duplicate checks.
                if ((index < 3 && bindings[index].Key == 0) ||
                    (bindings[index].Key != 0 && !ShortcutChord.Allowed(bindings[index]))) throw new ArgumentException("Invalid shortcut binding");
                for (int earlier = 0; earlier < index; earlier++)
                    if (bindings[index].Key != 0 && bindings[index].Equals(bindings[earlier])) throw new ArgumentException("Duplicate shortcut binding");
                string line = PracticeShortcuts.ConfigKeys[index] + " = " + bindings[index].ConfigText;
                string pattern = "(?m)^" + Regex.Escape(PracticeShortcuts.ConfigKeys[index]) + @"[ \t]*=[^\r\n]*";
                // Replaces every existing line for this key in the section, and otherwise appends
                // a new line.
                if (Regex.IsMatch(sectionText, pattern)) sectionText = Regex.Replace(sectionText, pattern, line);
                else { if (!sectionText.EndsWith(newLine)) sectionText += newLine; sectionText += line + newLine; }
            }
            if (section.Success) text = text.Substring(0, sectionStart) + sectionText + text.Substring(sectionEnd);
            else text += (text.Length > 0 && !text.EndsWith(newLine) ? newLine : "") + newLine + sectionText;
            string fullPath = Path.GetFullPath(path), directory = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(directory);
            string scratch = Path.Combine(directory, ".shortcut-save-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(scratch, text, new UTF8Encoding(preamble));
                // Aborts if the file's bytes differ from those read at the start, so edits made
                // meanwhile are not overwritten.
                if (!original.AsSpan().SequenceEqual(File.Exists(fullPath) ? File.ReadAllBytes(fullPath) : Array.Empty<byte>())) throw new IOException("Configuration changed while saving");
                // File.Replace swaps in the scratch file for an existing target, and Move handles
                // a new one. The finally removes any scratch file left behind.
                if (File.Exists(fullPath)) File.Replace(scratch, fullPath, null);
                else File.Move(scratch, fullPath);
            }
            finally { try { if (File.Exists(scratch)) File.Delete(scratch); } catch {} }
        }
    }
}
