/*
 * Tracks the results screen after a chart ends and, while its quit or retry button is live,
 * collects padded screen-space rectangles around the jacket, title and artist text, characters,
 * score banner and buttons. Observe binds a scene, and Read refreshes the rectangles at most every
 * quarter second, or at once after a resize or a scene change. Read publishes them through
 * Protected, and Visible reports whether the screen is up. Close ends observation until Clear is
 * called, raising a one-shot exit flag that TakeExit hands out once. Each Add overload narrows a
 * component to a renderer or collider, and all of them funnel into the bounds projection that
 * appends to the shared list.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
namespace InFalsusPractice;

using System;
using System.Collections.Generic;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Common;
using UnityEngine;

public sealed class CoachingResultObserver
{
    /// <summary>
    /// Scratch list rebuilt on each refresh; Protected gets a copy, and the bounds projection stops
    /// adding once it holds 64 entries.
    /// </summary>
    private readonly List<HudArea> _areas = new(40);
    private ResultsScene? _scene;
    private HudArea[] _protected = [];
    /// <summary>
    /// Time before which Read returns the cached Visible; zero forces the next Read to refresh.
    /// </summary>
    private double _nextRead;
    /// <summary>
    /// _width and _height hold the screen size of the last refresh; a change bypasses the throttle,
    /// and the projection uses them to flip and clip.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// _exited blocks Observe and Read until Clear; _exitSignal is the pending one-shot notice
    /// handed out by TakeExit.
    /// </summary>
    private bool _exited;
    private bool _exitSignal;
    public HudArea[] Protected { get { return _protected; } }
    public bool Visible { get; private set; }

    public void Observe(ResultsScene scene, bool chartEnded)
    {
        if (_exited || !chartEnded || scene?.isActiveAndEnabled != true) return;
        // Comparing native pointers detects a different scene object and resets the throttle so it
        // is read at once; the scene is stored either way.
        if ((nint?)_scene?.Pointer != (nint?)scene!.Pointer) _nextRead = 0; _scene = scene;
    }

    public bool IsCurrent(ResultsScene scene) => _scene != null && scene != null && _scene.Pointer == scene.Pointer;

    /// <summary>
    /// The exit signal is raised only on the first Close after a Clear, so repeated closes report a
    /// single exit.
    /// </summary>
    public void Close() { if (!_exited) _exitSignal = true; _exited = true; Visible = false; _protected = []; }
    public bool TakeExit() { var exit = _exitSignal; _exitSignal = false; return exit; }
    /// <summary>
    /// Returns the observer to its unbound state and lets Observe work again; the cached screen
    /// size is kept.
    /// </summary>
    public void Clear() { _scene = null; Visible = false; _nextRead = 0; _exited = _exitSignal = false; _protected = []; }

    public bool Read(double now)
    {
        try
        {
            if (_exited || _scene == null) { Visible = false; return false; }
            // A scene that has gone inactive ends observation, as Close would.
            if (!_scene!.isActiveAndEnabled) { Close(); return false; }
            // Between refreshes the previous answer stands unless the screen was resized.
            if (now < _nextRead && _width == Screen.width && _height == Screen.height) return Visible;
            _nextRead = now + .25;
            _width = Screen.width;
            _height = Screen.height;
            _areas.Clear();
            var camera = CoreScene._Xl?.MainCamera;
            // If the camera's pixel size is off the screen size by more than two pixels, projected
            // points would not line up with screen coordinates, so nothing is reported.
            if (camera == null || Math.Abs(camera.pixelWidth - _width) > 2 || Math.Abs(camera.pixelHeight - _height) > 2)
            { Visible = false; return false; }
            var quit = _scene.quitButton?.ButtonCollider;
            var retry = _scene.retryButton?.ButtonCollider;
            // The screen counts as shown only while a quit or retry collider is enabled and in the
            // active hierarchy.
            Visible = ((quit?.enabled == true && quit!.gameObject.activeInHierarchy) ||
                       (retry?.enabled == true && retry!.gameObject.activeInHierarchy));
            if (!Visible) return false;

            Add(_scene.resultsJacketContainer?.jacket, camera);
            var text = _scene.textMapping;
            if (text?.SongTitle is { } titles)
                for (var i = 0; i < titles.Length; i++) Add(titles[i]?.meshRenderer, camera);
            if (text?.Artist is { } artists)
                for (var i = 0; i < artists.Length; i++) Add(artists[i]?.meshRenderer, camera);
            if (_scene.characterContainer?.characterContainers is { } characters)
                for (var i = 0; i < characters.Length; i++) AddCharacter(characters[i], camera);
            var banner = _scene.resultsBottomBannerContainer?.encounterResultsContainer;
            if (banner?.BattleScore is { } scoreRows)
                for (var i = 0; i < scoreRows.Length; i++) AddText(scoreRows[i], camera);
            if (banner?.ResultText is { } resultRows)
                for (var i = 0; i < resultRows.Length; i++) AddText(resultRows[i], camera);
            Add(banner?.OpenDiveOverlayButton, camera);
            Add(banner?.CloseDiveOverlayButton, camera);
            Add(_scene.topBar?.settingsButtonOutside, camera);
            Add(_scene.topBar?.guideButton, camera);
            Add(_scene.quitButton, camera);
            Add(_scene.retryButton, camera);
            // Copying into a new array keeps Protected stable while the next refresh clears and
            // refills the scratch list.
            _protected = [.. _areas];
            return true;
        }
        catch (Exception) { Visible = false; return false; }
    }

    private void Add(UIButton? button, Camera camera)
    {
        var box = button?.ButtonCollider;
        if (box?.enabled == true && box.gameObject.activeInHierarchy) Add(box.bounds, camera);
    }
    private void Add(Constrained2D? node, Camera camera)
    {
        if (node?.isActiveAndEnabled != true) return;
        // Both the node's own mesh and its text mesh are added when present, giving up to two
        // areas.
        Add(node.constrained2DTransform?.meshRenderer, camera);
        Add(node.constrained2DTransform?.fastText?.meshRenderer, camera);
    }
    private void AddText(Constrained2D? node, Camera camera)
    {
        if (node?.isActiveAndEnabled == true) Add(node.constrained2DTransform?.fastText?.meshRenderer, camera);
    }
    // Protect only actually drawable characters.
    private void AddCharacter(Constrained2D? node, Camera camera)
    {
        // The renderer is null unless the node itself is active and enabled.
        var renderer = node?.isActiveAndEnabled == true ? node.constrained2DTransform?.meshRenderer : null;
        // Character areas are flagged so the projection reshapes them with
        // CoachingLayout.CharacterProtection.
        if (renderer?.enabled == true && renderer.gameObject.activeInHierarchy)
            Add(renderer.bounds, camera, true);
    }
    private void Add(MeshRenderer? renderer, Camera camera)
    {
        if (renderer?.enabled == true && renderer.gameObject.activeInHierarchy) Add(renderer.bounds, camera);
    }
    private void Add(Bounds bounds, Camera camera, bool character = false)
    {
        var center = bounds.center; var extent = bounds.extents;
        // Boxes with no extent in x or y add nothing.
        if (extent.x <= 0 || extent.y <= 0) return;
        var minX = float.PositiveInfinity; var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity; var maxY = float.NegativeInfinity;
        // Bits 0, 1 and 2 of i pick the min or max side on x, y and z, visiting all eight corners
        // of the box.
        for (var i = 0; i < 8; i++)
        {
            var point = camera.WorldToScreenPoint(new Vector3(
                center.x + ((i & 1) == 0 ? -extent.x : extent.x),
                center.y + ((i & 2) == 0 ? -extent.y : extent.y),
                center.z + ((i & 4) == 0 ? -extent.z : extent.z)));
            // One corner behind the camera or not finite discards the whole box rather than
            // clipping it.
            if (point.z <= 0 || !float.IsFinite(point.x) || !float.IsFinite(point.y)) return;
            minX = Math.Min(minX, point.x); maxX = Math.Max(maxX, point.x);
            // Screen y grows upward, so subtracting it from the height turns it into a top-down
            // coordinate.
            minY = Math.Min(minY, _height - point.y); maxY = Math.Max(maxY, _height - point.y);
        }
        // Rectangles lying entirely outside the screen are dropped.
        if (maxX <= 0 || minX >= _width || maxY <= 0 || minY >= _height) return;
        // The rectangle is clamped to the screen, then widened by 6 px on each side; for x
        // 100..200 and screen y 50..80 with height 1080 it becomes 94, 994, 206, 1036.
        var area = new HudArea(Math.Max(0, minX) - 6, Math.Max(0, minY) - 6,
            Math.Min(_width, maxX) + 6, Math.Min(_height, maxY) + 6);
        if (character) area = CoachingLayout.CharacterProtection(area, _width);
        // Areas failing Valid are dropped, and the list takes no more than 64.
        if (area.Valid && _areas.Count < 64) _areas.Add(area);
    }
}
