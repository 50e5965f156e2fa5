/*
 * Persists CoachingMemory as JSON. Load returns an empty memory when the file is missing, over 512
 * KiB, unparsable, not version 1 or lacks patterns. Otherwise it keeps only valid entries, one per
 * key, newest first, trimmed to MaximumPatterns. Save applies the same per-key reduction and
 * writes through a temporary file. Clone deep-copies by a serialize-deserialize round trip.
 */
using System.Text.Json;

namespace InFalsusPractice;

public static class CoachingMemoryStore {
    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public static CoachingMemory Clone(CoachingMemory source) =>
        JsonSerializer.Deserialize<CoachingMemory>(JsonSerializer.Serialize(source, Options), Options)!;

    /// <summary>
    /// Rejects empty or over-long text, non-finite values and counts outside fixed ranges; such
    /// entries are dropped, not clamped.
    /// </summary>
    private static bool Valid(CoachingMemoryEntry e) =>
        e is not null && !string.IsNullOrEmpty(e.Key) && e.Key.Length <= 160 &&
        (e.Label?.Length ?? 0) <= 160 && (e.LastSong?.Length ?? 0) <= 160 &&
        double.IsFinite(e.ErrorEwma) && e.ErrorEwma is >= 0 and <= 1 &&
        double.IsFinite(e.Support) && e.Support is >= 0 and <= 240 &&
        e.Songs is >= 0 and <= 9999 && e.Occurrences is >= 0 and <= 99999;

    // 损坏数据不可解释，不通过有限重试挤出有效模式。
    public static CoachingMemory Load(string path) {
        try {
            FileInfo info = new(path);
            if (!info.Exists || info.Length > 512L * 1024L) return new();
            CoachingMemory parsed = JsonSerializer.Deserialize<CoachingMemory>(File.ReadAllText(path), Options)!;
            if (parsed is null || parsed.Version != 1 || parsed.Patterns is null) return new();
            parsed.Patterns = Newest(parsed.Patterns);
            if (parsed.Patterns.Count > CoachingAnalysis.MaximumPatterns) parsed.Patterns.RemoveRange(CoachingAnalysis.MaximumPatterns, parsed.Patterns.Count - CoachingAnalysis.MaximumPatterns);
            return parsed;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) {
            return new();
        }
    }

    // 同一最近键重复时选择最新条目，避免旧摘要在裁剪顺序中获得不公平位置。
    private static List<CoachingMemoryEntry> Newest(List<CoachingMemoryEntry> entries) {
        Dictionary<string, CoachingMemoryEntry> newest = new(StringComparer.Ordinal);
        foreach (CoachingMemoryEntry entry in entries)
            if (Valid(entry) && (!newest.TryGetValue(entry.Key, out CoachingMemoryEntry? prior) || entry.UpdatedUtcTicks > prior!.UpdatedUtcTicks))
                newest[entry.Key] = entry;
        List<CoachingMemoryEntry> result = [.. newest.Values];
        // Newest first, with ties ordered by ordinal key, so trimming in Load removes the oldest
        // entries deterministically.
        result.Sort((a, b) => {
            int order = b.UpdatedUtcTicks.CompareTo(a.UpdatedUtcTicks);
            return order == 0 ? StringComparer.Ordinal.Compare(a.Key, b.Key) : order;
        });
        return result;
    }

    // 先写入临时文件再原子替换；失败时返回 false。
    public static bool Save(string path, CoachingMemory memory) {
        string? temp = null;
        try {
            if (memory is null || memory.Version != 1 || memory.Patterns is null || memory.Patterns.Count > CoachingAnalysis.MaximumPatterns) return false;
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // A unique temporary name in the same directory as the target.
            temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            CoachingMemory bounded = new() { Version = memory.Version, Patterns = Newest(memory.Patterns) };
            string text = JsonSerializer.Serialize(bounded, Options);
            // Output over 256 K characters is refused and the existing file is left untouched.
            if (text.Length > 256 * 1024) return false;
            File.WriteAllText(temp, text);
            File.Move(temp, full, true);
            // Cleared after the move so the finally block does not delete the file now at the
            // target.
            temp = null;
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) {
            return false;
        } finally {
            if (temp != null) {
                // Cleanup errors are ignored; the caller already gets false.
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
