using System;
using ifapp.Game.Scenes;

namespace InFalsusPractice;

/// <summary>
/// The on-screen outline of one side of the game's track, as points with a top-left origin.
/// default(TrackOutline) is invalid.
/// </summary>
public readonly struct TrackOutline
{
    private readonly float[]? _x, _y;

    public TrackOutline(float[] x, float[] y) { _x = x; _y = y; }

    public bool Valid => _x != null && _y != null && _x.Length >= 2 && _x.Length == _y.Length;

    /// <summary>
    /// The topmost y of the outline between left and right, with each segment cut at both edges;
    /// positive infinity when no part of the outline lies in that span.
    /// </summary>
    public float CeilingOver(float left, float right)
    {
        float top = float.PositiveInfinity;
        if (!Valid) return top;
        for (int i = 1; i < _x!.Length; i++)
        {
            float x0 = _x[i - 1], y0 = _y![i - 1], x1 = _x[i], y1 = _y[i];
            if (x0 > x1) { (x0, x1) = (x1, x0); (y0, y1) = (y1, y0); }
            float from = Math.Max(left, x0), to = Math.Min(right, x1);
            if (from > to) continue;
            float Y(float x) => x1 == x0 ? Math.Min(y0, y1) : y0 + (y1 - y0) * (x - x0) / (x1 - x0);
            top = Math.Min(top, Math.Min(Y(from), Y(to)));
        }
        return top;
    }
}

public sealed class TrackOutlineObserver
{
    public void Reset() { }

    public void Read(GameScene? scene, double now, out TrackOutline left, out TrackOutline right)
    {
        left = default;
        right = default;
    }
}
