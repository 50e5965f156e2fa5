/*
 * Finds screen rectangles, measured from the top-left, that cover three things: the song
 * information HUD, the pause menu buttons with a band of the pause title plate, and two top-bar
 * buttons. Each Read method walks live UI objects and projects their world bounds through the main
 * camera with ProjectBounds. It drops pieces outside an expected region and merges the rest into a
 * cached HudArea. Results are refreshed on a timer or when the screen size changes, so callers can
 * poll every frame.
 */
using System;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Common;
using UnityEngine;

namespace InFalsusPractice;

/// <summary>
/// Follows the stock song HUD through SongInfoContainer -> FastText meshes and
/// projects the visible parts to a screen area in the top-right corner.
/// </summary>
public sealed class SongHudObserver
{
    private double _nextRead;
    private int _width, _height;
    private HudArea _area;

    public void Reset()
    {
        _nextRead = _nextPauseRead = 0;
        _area = _pauseArea = _smallPauseFrame = default;
        _pausePointer = IntPtr.Zero;
        _titleBacking = null;
    }

    public HudArea SmallPauseFrame => _smallPauseFrame;

    /// <summary>
    /// Between refreshes this returns the cached area. A refresh happens every 0.5 of now, or when
    /// the screen size changes. An exception during the walk yields default.
    /// </summary>
    public HudArea Read(GameScene scene, double now)
    {
        if (_width == Screen.width && _height == Screen.height && now < _nextRead) return _area;
        _width = Screen.width;
        _height = Screen.height;
        _nextRead = now + 0.5;
        // This is cleared first because AddRenderer merges straight into _area.
        _area = default;
        try
        {
            var camera = CoreScene._Xl?.MainCamera;
            var song = scene?.songInfoContainer;
            if (camera == null || song == null) return _area;
            // The projection assumes the camera covers the whole screen, so a camera more than 2
            // px off the screen size leaves the area empty.
            if (Math.Abs(camera.pixelWidth - _width) > 2 ||
                Math.Abs(camera.pixelHeight - _height) > 2) return _area;
            bool title = false, artist = false;
            if (song.songTitle is { } titles)
                for (int i = 0; i < titles.Length; i++)
                {
                    var control = titles[i];
                    if (control != null && control.isActiveAndEnabled)
                        title |= AddRenderer(control.constrained2DTransform?.fastText?.meshRenderer, camera);
                }
            if (song.songArtist is { } artists)
                for (int i = 0; i < artists.Length; i++)
                {
                    var fast = artists[i];
                    if (fast != null && fast.isActiveAndEnabled)
                        artist |= AddRenderer(fast.meshRenderer, camera);
                }
            // Title and artist anchor the HUD. If either could not be placed, pieces already
            // merged are discarded instead of returning a partial area.
            if (!title || !artist) { _area = default; return _area; }
            // The jacket, difficulty plate and progress bar only widen an anchored area, and their
            // results are ignored.
            if (song.jacket is { } jackets)
                for (int i = 0; i < jackets.Length; i++)
                    if (jackets[i]?.isActiveAndEnabled == true)
                        AddRenderer(jackets[i].constrained2DTransform?.meshRenderer, camera);
            AddRenderer(song.difficultyBacking?.constrained2DTransform?.meshRenderer, camera);
            AddRenderer(song.progressBar?.constrained2DTransform?.meshRenderer, camera);
        }
        catch (Exception) { _area = default; }
        return _area;
    }

    private HudArea _pauseArea;
    private HudArea _smallPauseFrame;
    private IntPtr _pausePointer;
    private MeshRenderer _titleBacking;
    private double _nextPauseRead;

    /// <summary>
    /// While the pause layer is active, this returns the union of the visible resume, replay and
    /// quit buttons, refreshing every 0.1 and updating SmallPauseFrame. When the layer is inactive,
    /// both areas are cleared and the deadline is zeroed, so the next opening is read at once.
    /// </summary>
    public HudArea ReadPauseButtons(GameScene scene, double now)
    {
        var pause = scene?.pauseLayer;
        if (pause?.isActiveAndEnabled != true)
        {
            _pauseArea = _smallPauseFrame = default;
            _nextPauseRead = 0;
            return _pauseArea;
        }
        if (now < _nextPauseRead) return _pauseArea;
        _nextPauseRead = now + 0.1;
        _pauseArea = _smallPauseFrame = default;
        try
        {
            var camera = CoreScene._Xl?.MainCamera;
            if (camera == null || Math.Abs(camera.pixelWidth - Screen.width) > 2 ||
                Math.Abs(camera.pixelHeight - Screen.height) > 2) return _pauseArea;
            AddPauseButton(pause.resumeButton, camera);
            AddPauseButton(pause.replayButton, camera);
            AddPauseButton(pause.quitButton, camera);
            // The path lookup is cached per pause layer instance. It is repeated when Pointer
            // changes or when the cached renderer compares equal to null, as a destroyed Unity
            // object does.
            if (_pausePointer != pause.Pointer || _titleBacking == null)
            {
                _pausePointer = pause.Pointer;
                _titleBacking = pause.transform.Find("PauseContainer/paused-titlebacking")
                    ?.GetComponent<MeshRenderer>();
            }
            if (_titleBacking != null && _titleBacking.enabled &&
                _titleBacking.gameObject.activeInHierarchy &&
                ProjectBounds(_titleBacking.bounds, camera, Screen.width, Screen.height,
                    out var title))
            {
                // Only the small badge band of the title plate is kept,
                // not the whole plate.
                float height = title.Bottom - title.Top;
                // Example: a plate projected from top 300 to bottom 500 (height 200) gives a frame
                // from about 338.1 to 393.6 at the plate's full width.
                var frame = new HudArea(title.Left, title.Top + height * 0.19042969f,
                    title.Right, title.Top + height * 0.46777344f);
                // The frame is kept only when its top lies between 20% and 45% of the screen
                // height, which is 216 to 486 at 1080 px.
                if (frame.Top > Screen.height * 0.2f && frame.Top < Screen.height * 0.45f)
                    _smallPauseFrame = frame;
            }
        }
        catch (Exception) { _pauseArea = default; }
        return _pauseArea;
    }

    private HudArea _topButtons;
    private double _nextTopRead;
    private int _topWidth, _topHeight;

    /// <summary>
    /// This uses its own deadline and size snapshot, so it refreshes independently of Read.
    /// </summary>
    public HudArea ReadTopButtons(double now)
    {
        if (_topWidth == Screen.width && _topHeight == Screen.height && now < _nextTopRead) return _topButtons;
        _topWidth = Screen.width;
        _topHeight = Screen.height;
        _nextTopRead = now + 0.5;
        _topButtons = default;
        try
        {
            var camera = CoreScene._Xl?.MainCamera;
            var top = CoreScene._Xl?.uiSettingsLayer?.topBar;
            if (camera == null || top == null || Math.Abs(camera.pixelWidth - _topWidth) > 2 ||
                Math.Abs(camera.pixelHeight - _topHeight) > 2) return _topButtons;
            AddTopButton(top.settingsButtonOutside, camera);
            AddTopButton(top.guideButton, camera);
        }
        catch (Exception) { _topButtons = default; }
        return _topButtons;
    }

    private void AddTopButton(UIButton button, Camera camera)
    {
        var collider = button?.ButtonCollider;
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return;
        // A button is accepted only in the top-right: left edge at least half the width, top no
        // more than 2 px above the screen, and bottom within the top 26%.
        if (ProjectBounds(collider.bounds, camera, _topWidth, _topHeight,
                out var area) && area.Left >= _topWidth * 0.5f && area.Top >= -2 &&
            area.Bottom <= _topHeight * 0.26f) _topButtons = _topButtons.Union(area);
    }

    private void AddPauseButton(UIButton button, Camera camera)
    {
        var collider = button?.ButtonCollider;
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return;
        if (ProjectBounds(collider.bounds, camera, Screen.width, Screen.height, out var area))
            _pauseArea = _pauseArea.Union(area);
    }

    /// <summary>
    /// A renderer is accepted only in the top-right region: left at least 40% across, right at most
    /// 2 px past the edge, and bottom within the top 22%. At 1920x1080 that means left &gt;= 768
    /// and bottom &lt;= 237.6.
    /// </summary>
    private bool AddRenderer(MeshRenderer renderer, Camera camera)
    {
        if (renderer == null || !renderer.enabled) return false;
        if (!ProjectBounds(renderer.bounds, camera, _width, _height, out var area)) return false;
        if (area.Left < _width * 0.40f || area.Right > _width + 2 ||
            area.Top < 0 || area.Bottom > _height * 0.22f) return false;
        _area = _area.Union(area);
        return true;
    }

    /// <summary>
    /// Takes the screen bounding box of all eight box corners. It returns false for a box with zero
    /// x or y extent, for any corner behind the camera or non-finite, for an invalid area, or for
    /// one with no overlap with the screen.
    /// </summary>
    private static bool ProjectBounds(Bounds bounds, Camera camera,
        int width, int height, out HudArea area)
    {
        area = default;
        var center = bounds.center;
        var extents = bounds.extents;
        if (extents.x <= 0f || extents.y <= 0f) return false;
        float left = float.PositiveInfinity, top = float.PositiveInfinity;
        float right = float.NegativeInfinity, bottom = float.NegativeInfinity;
        for (int i = 0; i < 8; i++)
        {
            var p = camera.WorldToScreenPoint(new Vector3(
                center.x + ((i & 1) == 0 ? -extents.x : extents.x),
                center.y + ((i & 2) == 0 ? -extents.y : extents.y),
                center.z + ((i & 4) == 0 ? -extents.z : extents.z)));
            if (p.z <= 0f || !float.IsFinite(p.x) || !float.IsFinite(p.y)) return false;
            // Screen y grows upward, so it is flipped. For example, p.y 1000 on a 1080 screen
            // becomes 80.
            float y = height - p.y;
            left = Math.Min(left, p.x); right = Math.Max(right, p.x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
        }
        area = new HudArea(left, top, right, bottom);
        return area.Valid && right > 0 && left < width && bottom > 0 && top < height;
    }
}
