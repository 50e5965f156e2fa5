/*
 * Collects practice notes into a growable array, sorts them once by start time, and hands the
 * array to a read-only list. The builder owns the array until Finish or Dispose, after which Add
 * and Finish throw. NoteBuffer exposes only the first Count slots and estimates its memory from
 * the array's full capacity.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace InFalsusPractice;

public sealed class NoteBuffer : IReadOnlyList<PracticeNote> {
    public static readonly NoteBuffer Empty = new(Array.Empty<PracticeNote>(), 0);
    public const int NoteBytes = 32;
    readonly PracticeNote[] _items;

    public int Count { get; }

    /// <summary>
    /// The estimate uses capacity, not Count: 24, plus 32 per slot, plus one more 32. A 100-slot
    /// array gives 24 + 3200 + 32 = 3256, and Empty gives 56.
    /// </summary>
    public long StorageBytes => 24L + _items.Length * (long)NoteBytes + NoteBytes;

    internal NoteBuffer(PracticeNote[] items, int count) {
        _items = items;
        Count = count;
    }

    public PracticeNote this[int index] {
        get {
            // The index is checked against Count rather than the array length, so spare slots past
            // Count stay hidden.
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
            return _items[index];
        }
    }

    public IEnumerator<PracticeNote> GetEnumerator() {
        for (var i = 0; i < Count; i++) yield return _items[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NoteBufferBuilder : IDisposable {
    PracticeNote[] _items;
    public int Count { get; private set; }

    public NoteBufferBuilder(int capacity) {
        _items = new PracticeNote[Math.Max(0, capacity)];
    }

    public void Add(PracticeNote note) {
        if (_items == null) throw new ObjectDisposedException(nameof(NoteBufferBuilder));
        if (Count == _items.Length)
            Array.Resize(ref _items, Math.Max(4, checked(Count * 2)));
        _items[Count++] = note;
    }

    public NoteBuffer Finish() {
        if (_items == null) throw new ObjectDisposedException(nameof(NoteBufferBuilder));
        // No notes yields the shared Empty instance and releases the builder's array.
        if (Count == 0) {
            Dispose();
            return NoteBuffer.Empty;
        }
        // Span.Sort is not stable, so notes that share a Start may leave insertion order.
        _items.AsSpan(0, Count).Sort(StartOrder);
        // The array is trimmed only when at least 256 slots and more than a quarter of Count are
        // unused. Count 1000 in 2048 slots is trimmed to 1000, while 1000 in 1200 slots is kept.
        if (_items.Length - Count >= 256 && _items.Length > Count + Count / 4)
            Array.Resize(ref _items, Count);
        var result = new NoteBuffer(_items, Count);
        // The array now belongs to the result. Clearing the reference makes later Add or Finish
        // throw ObjectDisposedException.
        _items = null;
        Count = 0;
        return result;
    }

    /// <summary>
    /// Drops the array without building a buffer. A NoteBuffer already returned by Finish is
    /// unaffected, because Finish released its reference first.
    /// </summary>
    public void Dispose() {
        _items = null;
        Count = 0;
    }

    static readonly Comparison<PracticeNote> StartOrder =
        static (a, b) => a.Start.CompareTo(b.Start);
}
