using System;
using ifapp.Game.Scenes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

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

/// <summary>
/// Follows the left and right outlines of the game's note track and projects them to the screen
/// through the main camera, so the preview rail can stop above the track.
/// </summary>
public sealed class TrackOutlineObserver
{
    /// <summary>
    /// Time of the next allowed refresh, in the same units as the now argument that Read is given.
    /// </summary>
    private double _nextRead;
    private int _width, _height;
    private IntPtr _scenePointer;
    private TrackOutline _left, _right;

    public void Reset()
    {
        _nextRead = 0;
        _scenePointer = IntPtr.Zero;
        _left = _right = default;
    }

    /// <summary>
    /// A null scene gives two invalid outlines. Otherwise the outlines are reused for up to 0.5
    /// seconds, while the scene and the screen size are unchanged.
    /// </summary>
    public void Read(GameScene? scene, double now, out TrackOutline left, out TrackOutline right)
    {
        left = right = default;
        if (scene == null) return;
        if (scene.Pointer == _scenePointer && _width == Screen.width && _height == Screen.height && now < _nextRead)
        {
            left = _left; right = _right;
            return;
        }
        _scenePointer = scene.Pointer;
        _width = Screen.width;
        _height = Screen.height;
        _nextRead = now + 0.5;
        _left = _right = default;
        try
        {
            var camera = CoreScene._Xl?.MainCamera;
            var track = scene.track;
            // As for the song HUD, a camera whose pixel size differs from the screen by more than 2
            // pixels projects into another space, so nothing is reported.
            if (camera == null || track == null || Math.Abs(camera.pixelWidth - _width) > 2 ||
                Math.Abs(camera.pixelHeight - _height) > 2) return;
            _left = Project(track.leftEdge, camera);
            _right = Project(track.rightEdge, camera);
        }
        catch (Exception) { _left = _right = default; }
        left = _left; right = _right;
    }

    private TrackOutline Project(Il2CppStructArray<Vector3>? points, Camera camera)
    {
        if (points == null || points.Length < 2) return default;
        var x = new float[points.Length];
        var y = new float[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            var p = camera.WorldToScreenPoint(points[i]);
            // A point at or behind the camera plane has no usable projection, so the outline is
            // dropped.
            if (p.z <= 0f || !float.IsFinite(p.x) || !float.IsFinite(p.y)) return default;
            // Unity's screen y grows upward; the outline counts from the top edge.
            x[i] = p.x;
            y[i] = _height - p.y;
        }
        return new TrackOutline(x, y);
    }
}
