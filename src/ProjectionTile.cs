namespace InFalsusPractice;

using System;

/// <summary>
/// Identifies a projection raster tile of 1024 rows by its index, pixel width and density in rows
/// per second.
/// </summary>
public readonly struct ProjectionTileKey : IEquatable<ProjectionTileKey>
{
    public ProjectionTileKey(int index, int width, int density)
    { Index = index; Width = width; Density = density; }

    public readonly int Index;
    public readonly int Width;
    public readonly int Density;
    /// <summary>
    /// At density 512, tile 3 covers 6.0 s to 8.0 s.
    /// </summary>
    public double Start => (double)Index * ProjectionTileCache.CoreRows / Density;
    public double End => (Index + 1.0) * ProjectionTileCache.CoreRows / Density;
    /// <summary>
    /// Drawing from two rows earlier lets notes near the boundary blend in seamlessly with the
    /// previous tile.
    /// </summary>
    public double RasterStart => Start - (double)ProjectionTileCache.Gutter / Density; // two rows of overlap with the previous tile

    /// <summary>
    /// Width and density are part of the key, so a resize or zoom change never reuses a tile drawn
    /// at another scale.
    /// </summary>
    public bool Equals(ProjectionTileKey other) => Index == other.Index && Width == other.Width && Density == other.Density;
    public override bool Equals(object? other) => other is ProjectionTileKey key && Equals(key);
    public override int GetHashCode() => HashCode.Combine(Index, Width, Density);
}

public sealed class ProjectionTile
{
    public ProjectionTile(ProjectionTileKey key, uint[] pixels) { Key = key; Pixels = pixels; }
    public readonly ProjectionTileKey Key;
    public readonly uint[] Pixels;
}
