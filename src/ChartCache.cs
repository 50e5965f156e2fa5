/*
 * Caches note buffers by string key, discarding the least recently used entry when either a chart
 * count limit or a byte budget is exceeded. A dictionary maps each key to its node in a linked
 * list, and the head of that list is the most recently used entry. ResidentBytes is the running
 * sum of StorageBytes over cached buffers; Add, the private Remove and Clear keep it in step.
 */
using System;
using System.Collections.Generic;

namespace InFalsusPractice;

public sealed class ChartCache {
    sealed class Entry {
        public string Key;
        public NoteBuffer Notes;
    }

    readonly Dictionary<string, LinkedListNode<Entry>> _entries = new();
    readonly LinkedList<Entry> _recent = new();
    readonly int _maximumCharts;
    readonly long _maximumBytes;

    public int Count => _entries.Count;
    public long ResidentBytes { get; private set; }

    /// <summary>
    /// The defaults are 8 charts and 4L &lt;&lt; 20 = 4,194,304 bytes. The count limit is raised to
    /// at least 1 and the byte limit to at least 0.
    /// </summary>
    public ChartCache(int maximumCharts = 8, long maximumBytes = 4L << 20) {
        _maximumCharts = Math.Max(1, maximumCharts);
        _maximumBytes = Math.Max(0, maximumBytes);
    }

    public bool TryGetValue(string key, out NoteBuffer notes) {
        if (!_entries.TryGetValue(key, out var node)) {
            notes = null;
            return false;
        }
        // A hit moves to the head, which makes it the last candidate for eviction.
        _recent.Remove(node);
        _recent.AddFirst(node);
        notes = node.Value.Notes;
        return true;
    }

    public void Add(string key, NoteBuffer notes) {
        // The old entry for this key goes first. Adding an empty buffer, or one larger than the
        // whole byte budget, therefore leaves the key uncached rather than keeping the old buffer.
        if (_entries.TryGetValue(key, out var existing)) Remove(existing);
        if (notes.Count == 0 || notes.StorageBytes > _maximumBytes) return;
        var node = _recent.AddFirst(new Entry { Key = key, Notes = notes });
        _entries.Add(key, node);
        // The loop below trims from the tail. The new head entry fits both limits on its own
        // (Count 1 is within a limit of at least 1, and its bytes passed the check above), so it
        // is never evicted by its own Add.
        ResidentBytes += notes.StorageBytes;
        while (Count > _maximumCharts || ResidentBytes > _maximumBytes) Remove(_recent.Last);
    }

    void Remove(LinkedListNode<Entry> node) {
        _entries.Remove(node.Value.Key);
        _recent.Remove(node);
        // This subtracts the same StorageBytes that Add counted, so ResidentBytes returns to the
        // sum over the remaining entries.
        ResidentBytes -= node.Value.Notes.StorageBytes;
    }

    public void Clear() {
        _entries.Clear();
        _recent.Clear();
        ResidentBytes = 0;
    }
}
