/*
 * Reads judgement entries from the game's native judgement array and reduces them to one worst
 * grade per chart note. Observe drives three stages. Bind takes the array, record list and slice
 * dictionary from the player and allocates buffers. Prepare runs across calls under a time budget:
 * it maps each record's slice of entries to a note, then reads and time-sorts every entry. Poll
 * queues entries whose time has arrived and collects the settled ones. Finish turns the grades
 * into a CoachingRun and calls Reset, so each run needs a fresh Bind.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ifapp.Game;

namespace InFalsusPractice;

// Captures judgements without modifying the game. Records are matched to chart notes by
// their fields; preparation fails unless at least one record maps to a note.
public sealed class CoachingCapture {
    /// <summary>
    /// Bounds both the entry count and the record list size accepted by Bind.
    /// </summary>
    private const int MaximumRecords = 120_000;
    private Il2CppStructArray<_K._cH>? _array;
    private Il2CppSystem.Collections.Generic.List<_b._fA>? _source;
    private Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Memory<_K._cH>>? _slices;
    private Dictionary<NoteKey, int>? _available;
    private IReadOnlyList<PracticeNote>? _notes;
    /// <summary>
    /// Indexed by entry position relative to _base; holds the owning note index, or -1 while
    /// unmapped.
    /// </summary>
    private int[]? _byRecord;
    /// <summary>
    /// Links each note to the next later note with an equal NoteKey, or -1; only used during
    /// Prepare.
    /// </summary>
    private int[]? _nextNote;
    /// <summary>
    /// Entry positions sorted by _times once Prepare finishes; Poll walks it through _nextDue.
    /// </summary>
    private int[]? _order;
    private double[]? _times;
    /// <summary>
    /// One bit per entry, set when that entry's settled result has been counted, so no entry is
    /// counted twice.
    /// </summary>
    private uint[]? _seen;
    /// <summary>
    /// Entries that are due but not yet settled; Poll revisits them round-robin through
    /// _pendingCursor.
    /// </summary>
    private readonly List<int> _pending = new(256);
    /// <summary>
    /// Per-note raw grade, 0 while none is settled; Finish sets bit 128 on notes it excludes.
    /// </summary>
    private byte[]? _grades;
    /// <summary>
    /// Per-note timing sign: -1 or 1, or 0 when equally severe results disagree.
    /// </summary>
    private sbyte[]? _directions;
    private nint _playerPointer;
    private int _base;
    private int _count;
    private int _sourceIndex;
    private int _metadataIndex;
    private int _nextDue;
    private int _pendingCursor;
    private int _mappedRecordCount;
    private bool _bound;
    private bool _ready;
    private bool _failed;
    /// <summary>
    /// Stopwatch timestamp before which Observe does not retry Bind after a failed attempt.
    /// </summary>
    private long _nextBind;

    public int CapturedRecords { get; private set; }
    public string LastError { get; private set; } = "";

    public void Reset() {
        ReleaseNative();
        _available = null;
        _notes = null;
        _byRecord = _order = _nextNote = null;
        _times = null;
        _seen = null;
        _grades = null;
        _directions = null;
        _pending.Clear();
        // Shrinks a list that grew past 4096 entries back to 256 so one dense chart does not hold
        // memory for later runs.
        if (_pending.Capacity > 4096) _pending.Capacity = 256;
        _base = _count = _sourceIndex = _metadataIndex = _nextDue = _pendingCursor = _mappedRecordCount = CapturedRecords = 0;
        _bound = _ready = _failed = false;
        LastError = "";
        _nextBind = 0;
    }

    private void ReleaseNative() {
        _array = null;
        _source = null;
        _slices = null;
        _playerPointer = IntPtr.Zero;
    }

    public void Invalidate(string reason) {
        _failed = true;
        LastError = reason ?? "本局采集被中断";
        ReleaseNative();
    }

    public void Observe(LogicalNotePlayer player, IReadOnlyList<PracticeNote> notes, double time, int state) {
        // State 2 only binds and prepares; state 3 also polls.
        if (state is not 2 and not 3 || _failed || player == null || notes == null || notes.Count == 0) return;
        try {
            if (!_bound) {
                if (System.Diagnostics.Stopwatch.GetTimestamp() < _nextBind) return;
                Bind(player, notes);
                LastError = "";
            }
            // Capture stops once the player object differs from the one bound, because the indices
            // no longer match.
            if (player.Pointer != _playerPointer) throw new InvalidOperationException("谱面已替换，停止读取旧局判定");
            // Per-call budget of Frequency × 0.00065 ticks, which is 0.65 ms.
            long deadline = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(System.Diagnostics.Stopwatch.Frequency * 0.00065);
            if (!_ready) { Prepare(deadline); return; }
            if (state != 3 || !double.IsFinite(time)) return;
            Poll(time, deadline);
        } catch (Exception ex) {
            LastError = ex.Message;
            // After a successful Bind, any error ends capture for this run. Before it, Bind is
            // retried after Frequency / 4 ticks, which is 250 ms.
            if (_bound) {
                _failed = true;
                ReleaseNative();
                return;
            }
            ReleaseNative();
            _nextBind = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency / 4;
        }
    }

    private void Bind(LogicalNotePlayer player, IReadOnlyList<PracticeNote> notes) {
        if (notes.Count > CoachingAnalysis.MaximumNotes) throw new InvalidOperationException("谱面数量超过分析上限");
        // NoteBuffer instances are kept as given; any other list is copied into a List.
        _notes = notes is NoteBuffer ? notes : CopyNotes(notes);
        _b._T? array = player._ve;
        Il2CppSystem.Memory<_K._cH>? memory = array?._cd;
        Il2CppSystem.Object? raw = memory?._object;
        if (raw == null) throw new InvalidOperationException("判定数组尚未就绪");
        NativeJudgementArray.Validate(raw.Pointer);
        _array = new Il2CppStructArray<_K._cH>(raw.Pointer);
        _base = memory!._index;
        _count = array!._Dd;
        // Masks off the sign bit, so the length is never negative.
        int realLength = memory._length & int.MaxValue;
        // Written as _base > Length - _count rather than _base + _count > Length so the check
        // cannot overflow.
        if (_base < 0 || _count <= 0 || _count > MaximumRecords || _count > realLength || _base > _array.Length - _count)
            throw new InvalidOperationException("判定数组范围不正确");
        _source = player._Gb()?.Item2;
        _slices = array._XC;
        if (_source == null || _slices == null || _source.Count > MaximumRecords)
            throw new InvalidOperationException("谱面关联数据尚未就绪");
        _grades = new byte[notes.Count];
        _directions = new sbyte[notes.Count];
        _byRecord = new int[_count];
        Array.Fill(_byRecord, -1);
        _order = new int[_count];
        _times = new double[_count];
        // Rounds up to whole words; 33 entries need 2 uints.
        _seen = new uint[(_count + 31) / 32];
        _available = new Dictionary<NoteKey, int>(notes.Count);
        _nextNote = new int[notes.Count];
        // Walks backwards, so each key ends up pointing at its earliest note. For notes 2, 5 and 9
        // with one key: _available = 2, _nextNote[2] = 5, [5] = 9, [9] = -1.
        for (int i = notes.Count - 1; i >= 0; i--) {
            NoteKey key = new(notes[i]);
            _nextNote[i] = _available.TryGetValue(key, out int previous) ? previous : -1;
            _available[key] = i;
        }
        _playerPointer = player.Pointer;
        _bound = true;
    }

    private void Prepare(long deadline) {
        Il2CppStructArray<_K._cH> array = _array!;
        for (int work = 0; _source is not null && _sourceIndex < _source.Count && work < 64; work++) {
            _b._fA record = _source[_sourceIndex++];
            int side = (int)record._Ae, kind = (int)record._be;
            // Only sides 1 to 4 and kinds 1, 2, 4 and 5 are mapped; other records are skipped.
            if (side < 1 || side > 4 || kind is not (1 or 2 or 4 or 5)) continue;
            float x = side == 1 ? record._Ce._KD : Rational(record._Ce),
                  endX = side == 1 ? record._de._KD : Rational(record._de),
                  width = side == 1 ? record._De._KD : Rational(record._De),
                  endWidth = side == 1 ? record._ee._KD : Rational(record._ee);
            // Start and end are scaled by .001, like the entry times. The end is never earlier
            // than the start.
            PracticeNote note = ChartProjection.Map(side, kind, record._Be * .001, Math.Max(record._Be, record._ce) * .001,
                x, endX, width, endWidth, (int)record._he);
            NoteKey key = new(note);
            // Claims the earliest unclaimed note with this key and advances the chain, so
            // duplicate notes pair with records in record order. Once the chain ends the key holds
            // -1 and later matches are ignored.
            if (_available!.TryGetValue(key, out int first) && first >= 0) {
                _available[key] = _nextNote![first];
                if (_slices!.ContainsKey(record._ZD)) {
                    Il2CppSystem.Memory<_K._cH>? slice = _slices[record._ZD];
                    Il2CppSystem.Object? raw = slice?._object;
                    // Offset is relative to _base. The test offset > _count - length keeps offset
                    // + length within the run's range without overflow.
                    int offset = (slice?._index ?? 0) - _base, length = (slice?._length ?? 0) & int.MaxValue;
                    if (raw?.Pointer != array.Pointer || offset < 0 || length < 0 || offset > _count - length)
                        throw new InvalidOperationException("音符判定切片与本局数组不匹配");
                    // An entry already claimed by an earlier record keeps its first note.
                    for (int i = offset; i < offset + length; i++) if (_byRecord![i] < 0) _byRecord[i] = first;
                }
            }
            // At most 64 records per call, with the clock checked every 8.
            if ((work & 7) == 7 && System.Diagnostics.Stopwatch.GetTimestamp() >= deadline) return;
        }
        // The entry pass starts only after every record has been mapped.
        if (_sourceIndex < _source!.Count) return;
        try {
            ReadOnlySpan<JudgementRecord> all = NativeJudgementArray.ReadOnly(array);
            for (int work = 0; _metadataIndex < _count && work < 512; work++) {
                int local = _metadataIndex++;
                JudgementRecord judgement = all[_base + local];
                // An entry's Id must equal its position within the run; a mismatch ends capture
                // for the run.
                if (judgement.Id != local || !double.IsFinite(judgement.AbsoluteMs))
                    throw new InvalidOperationException("判定编号或时间与本局数组不一致");
                _order![local] = local;
                _times![local] = judgement.AbsoluteMs * .001;
                // Up to 512 entries per call, with the clock checked every 32.
                if ((work & 31) == 31 && System.Diagnostics.Stopwatch.GetTimestamp() >= deadline) return;
            }
        } finally {
            // Keeps the managed wrapper reachable while the span over its memory is read.
            GC.KeepAlive(array);
        }
        if (_metadataIndex < _count) return;
        Array.Sort(_order!, (a, b) => _times![a].CompareTo(_times[b]));
        _mappedRecordCount = 0;
        for (int local = 0; local < _count; local++)
            if (_byRecord![local] >= 0) _mappedRecordCount++;
        // A run with no mapped entries fails here; Observe's catch then marks the run failed,
        // because _bound is set.
        if (_mappedRecordCount == 0) throw new InvalidOperationException("判定数组已读取，但没有匹配到谱面音符");
        // The matching structures are dropped now that _byRecord is final.
        _available = null;
        _nextNote = null;
        _source = null;
        _slices = null;
        _ready = true;
    }

    private void Poll(double time, long deadline) {
        Il2CppStructArray<_K._cH> array = _array!;
        try {
            ReadOnlySpan<JudgementRecord> all = NativeJudgementArray.ReadOnly(array);
            // An entry becomes due when its time is at most time + 1. Unmapped entries are
            // consumed without being queued.
            for (int work = 0; _nextDue < _count && _times![_order![_nextDue]] <= time + 1 && work < 512; work++) {
                int local = _order![_nextDue++];
                if (_byRecord![local] >= 0) _pending.Add(local);
            }
            // Rotate pending records fairly. Taking only the tail could pin unfinished early notes forever.
            int limit = Math.Min(512, _pending.Count);
            for (int processed = 0; processed < limit && _pending.Count > 0; processed++) {
                if (_pendingCursor >= _pending.Count) _pendingCursor = 0;
                int local = _pending[_pendingCursor];
                JudgementRecord judgement = all[_base + local];
                if (judgement.Id != local) throw new InvalidOperationException("判定数组已被另一局替换");
                byte grade = judgement.Result;
                // Settled means Finalized is nonzero and the result is 1 to 6; anything else stays
                // pending.
                bool settled = judgement.Finalized != 0 && grade is >= 1 and <= 6;
                if (settled) {
                    // Entry 37 maps to word 1, bit 5.
                    uint bit = 1u << (local & 31);
                    int word = local >> 5;
                    if ((_seen![word] & bit) == 0) {
                        _seen[word] |= bit;
                        CapturedRecords++;
                        int note = _byRecord![local];
                        // A note keeps its most severe result. An unset grade ranks -1, so the
                        // first settled result always replaces it. Equal severity with a different
                        // sign resets the direction to 0.
                        int severity = Severity(grade), current = Severity(_grades![note]);
                        sbyte timing = (sbyte)Direction(grade);
                        if (severity > current) { _grades[note] = grade; _directions![note] = timing; }
                        else if (severity == current && _directions![note] != timing) _directions[note] = 0;
                    }
                    // Swap-remove without advancing the cursor, so the entry moved into this slot
                    // is examined next.
                    _pending[_pendingCursor] = _pending[^1];
                    _pending.RemoveAt(_pending.Count - 1);
                } else _pendingCursor++;
                if ((processed & 31) == 31 && System.Diagnostics.Stopwatch.GetTimestamp() >= deadline) return;
            }
        } finally {
            GC.KeepAlive(array);
        }
    }

    public CoachingRun Finish(string key, string title, double duration, bool practice, bool completed) {
        ReleaseNative();
        // Complete only when every mapped entry was captured.
        bool complete = _ready && CapturedRecords == _mappedRecordCount;
        var run = new CoachingRun {
            SongKey = key ?? "", SongTitle = title ?? "", Duration = duration,
            Completed = completed && _ready && !_failed,
            // Only a played-to-finish capture has a meaningful "incomplete" state.
            CaptureIncomplete = completed && (!complete || _failed),
            PracticeUsed = practice, SignKnown = true,
            Notes = _notes as List<PracticeNote> ?? (_notes != null ? CopyNotes(_notes) : new List<PracticeNote>()),
            CaptureNote = LastError
        };
        if (_ready && !complete) {
            for (int local = 0; local < _count; local++)
                if (_byRecord![local] >= 0 && (_seen![local >> 5] & (1u << (local & 31))) == 0) {
                    int note = _byRecord[local];
                    // Bit 128 marks the note excluded and ensures it is counted once, however many
                    // of its entries are missing.
                    if ((_grades![note] & 128) == 0) { _grades[note] |= 128; run.ExcludedCaptureNotes++; }
                }
            run.MissingJudgementRecords = _mappedRecordCount - CapturedRecords;
            run.CaptureNote += (run.CaptureNote.Length == 0 ? "" : "；") + $"已排除 {run.ExcludedCaptureNotes} 个未完整采集音符（缺 {run.MissingJudgementRecords} 条判定记录）；配置记忆只采用完整采集段";
        }
        if (_grades != null)
            for (int i = 0; i < _grades.Length; i++) if (_grades[i] != 0 && (_grades[i] & 128) == 0) {
                PracticeNote n = _notes![i];
                run.Events.Add(new CoachingEvent { NoteIndex = i, ChartTime = n.Start, Grade = Grade(_grades[i]), TimingDirection = n.Kind == PracticeNoteKind.Tap ? _directions![i] : 0, TimingValid = false, Rate = 1 });
            }
        if (!_ready && run.CaptureNote.Length == 0)
            run.CaptureNote = "谱面未完成载入或提前退出，按已采集判定展示，不学习缺失数据";
        Reset();
        return run;
    }

    private static List<PracticeNote> CopyNotes(IReadOnlyList<PracticeNote> notes) {
        var copy = new List<PracticeNote>(notes.Count);
        for (int i = 0; i < notes.Count; i++) copy.Add(notes[i]);
        return copy;
    }

    internal static CoachingGrade Grade(byte n) => n switch {
        1 => CoachingGrade.Break,
        2 or 3 => CoachingGrade.Near,
        6 => CoachingGrade.Exact,
        4 or 5 => CoachingGrade.SmallExact,
        _ => CoachingGrade.Unknown
    };
    internal static int Direction(byte n) => n switch { 2 or 4 => -1, 3 or 5 => 1, _ => 0 };
    /// <summary>
    /// Ranks 1 &gt; 2/3 &gt; 4/5 &gt; 6 (0), with unset 0 at -1; Poll keeps the higher rank.
    /// </summary>
    private static int Severity(byte n) => n switch { 0 => -1, 6 => 0, 1 => 3, 2 or 3 => 2, 4 or 5 => 1, _ => 0 };

    private static float Rational(_b._BA n) => n._lD == 0 ? n._LD : (float)n._KD / n._lD;

    private readonly struct NoteKey : IEquatable<NoteKey> {
        private readonly long _start, _end;
        private readonly int _lane, _endLane, _width, _endWidth, _kind, _surface, _right;

        // Integerised chart coordinates keep dictionary matching cheap enough for 30k-note songs.
        public NoteKey(PracticeNote n) {
            // Times are rounded to 1/1000 and lanes and widths to 1/4096; a lane of 0.25 becomes
            // 1024. Values that round alike count as equal.
            _start = (long)Math.Round(n.Start * 1000);
            _end = (long)Math.Round(n.End * 1000);
            _lane = (int)Math.Round(n.Lane * 4096);
            _endLane = (int)Math.Round(n.EndLane * 4096);
            _width = (int)Math.Round(n.Width * 4096);
            _endWidth = (int)Math.Round(n.EndWidth * 4096);
            _kind = (byte)n.Kind;
            _surface = (byte)n.Surface;
            _right = n.RightFlick ? 1 : 0;
        }

        public bool Equals(NoteKey n) => _start == n._start && _end == n._end &&
            _lane == n._lane && _endLane == n._endLane && _width == n._width && _endWidth == n._endWidth &&
            _kind == n._kind && _surface == n._surface && _right == n._right;
        public override bool Equals(object? value) => value is NoteKey other && Equals(other);
        /// <summary>
        /// HashCode.Combine accepts at most eight values, so the last two are combined first.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_start, _end, _lane, _endLane, _width, _endWidth, _kind, HashCode.Combine(_surface, _right));
    }
}
