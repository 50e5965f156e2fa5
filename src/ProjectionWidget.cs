/*
 * Draws a vertical chart preview made of six lanes, measure and beat rules, A/B range markers, a
 * preview pointer line and note images taken from textures, and turns wheel and mouse input on it
 * into preview seeks or A/B commands. The shown time comes from `_motion`, and the window is
 * frozen at the last Repaint so that layout and mouse events use the same geometry the user saw.
 * `PrepareProjection` builds a `ProjectionTileCache` for one notes list and duration. On each
 * repaint, `DrawCachedNotes` uploads the cache's fallback image once, then at most one finished
 * tile per call, and evicts least-recently-used tiles the cache no longer marks visible so the
 * total stays under a byte cap. Rows without a tile texture are drawn from the whole-chart
 * fallback. `ReleaseProjection` destroys every texture and the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InFalsusPractice
{
    public sealed class ProjectionWidget : PracticeWidget
    {
        readonly ProjectionMotion _motion = new();
        /// <summary>
        /// Uploaded tile textures by key; the sum of their `Bytes` is kept in `_tileBytes`, and
        /// this dictionary owns the textures.
        /// </summary>
        readonly Dictionary<ProjectionTileKey, TileTexture> _tileTextures = new();
        /// <summary>
        /// Window from the most recent Repaint, valid only while `_hasPaintedWindow` is true.
        /// </summary>
        ProjectionWindow _paintedWindow;
        bool _hasPaintedWindow;
        Texture2D _projectionTexture;
        /// <summary>
        /// Notes list and duration the current `_rasterCache` was built from; the list is compared
        /// by reference.
        /// </summary>
        IReadOnlyList<PracticeNote> _rasterNotes;
        ProjectionTileCache _rasterCache;
        double _rasterDuration;
        long _tileBytes;
        /// <summary>
        /// Counter that only grows between releases, stamped into `TileTexture.Used` on upload and
        /// draw so eviction can find the least recently used tile.
        /// </summary>
        long _textureClock;
        bool _draggingMap;
        int _mapControl;
        /// <summary>
        /// Window captured at mouse down so that a drag maps the pointer against fixed geometry
        /// even while the view scrolls.
        /// </summary>
        ProjectionWindow _mapDragWindow;
        /// <summary>
        /// Action chosen once at mouse down and kept for the whole drag.
        /// </summary>
        ProjectionSelectionMode _mapDragAction;

        public ProjectionWidget(IPreviewSelection selection) : base(selection) { }

        /// <summary>
        /// Also reports capture while a map drag is active, even if the base class holds no
        /// pointer.
        /// </summary>
        public override bool PointerCaptured => base.PointerCaptured || _draggingMap;
        public override void ReleaseInput()
        {
            base.ReleaseInput();
            ReleaseMapPointer();
        }

        public void CancelBrowsingInput()
        {
            CancelGameplayInput();
            ReleaseMapPointer();
        }

        void ReleaseMapPointer()
        {
            // Clears `hotControl` only when this map still owns it, so another control's capture
            // is left alone.
            if (_draggingMap && GUIUtility.hotControl == _mapControl) GUIUtility.hotControl = 0;
            _draggingMap = false;
            _mapControl = 0;
        }

        public void ResetPresentation()
        {
            // Also forgets the painted window, so the next event recomputes it instead of reusing
            // a stale one.
            _motion.Reset();
            _paintedWindow = default;
            _hasPaintedWindow = false;
        }

        /// <summary>
        /// The last argument freezes motion while seeking, while a confirmation is pending or while
        /// practice is disabled; the span is clamped the same way as in the wheel handler.
        /// </summary>
        double PresentationTime(PracticeSnapshot state) =>
            _motion.Observe(state.RunId, PreviewPointerTime(state),
                Selection.SelectedTime.HasValue,
                ProjectionWindow.ClampSpan(state.ProjectionSeconds),
                state.UiTime, state.Seeking || Selection.ConfirmPending || !state.Enabled);

        ProjectionWindow PresentationWindow(PracticeSnapshot state)
        {
            var window = new ProjectionWindow(PresentationTime(state), state.ProjectionSeconds,
                state.Timing);
            Event current = Event.current;
            // Non-repaint events reuse the painted window so hit testing matches the drawn frame.
            // `PresentationTime` has still been called above, so motion is observed on every
            // event.
            if (current?.type != EventType.Repaint && _hasPaintedWindow) return _paintedWindow;
            _paintedWindow = window;
            _hasPaintedWindow = true;
            return window;
        }

        void DrawProjectionRule(Rect lanes, float centre, float requestedThickness, Color color)
        {
            // Thickness is rounded and kept at one pixel or more; e.g. centre 10.3 and thickness 2
            // give rows 9 to 11 (floor 9.3 up to ceil 11.3, exclusive).
            int thickness = Math.Max(1, (int)Math.Round(requestedThickness));
            int first = (int)Math.Floor(centre - thickness * 0.5);
            int last = (int)Math.Ceiling(centre + thickness * 0.5);
            for (int row = first; row < last; row++)
            {
                // Row `row` spans [row, row+1); skip rows wholly outside the lanes, then clip
                // partial rows to them and fade each by its coverage.
                if (row + 1 <= lanes.y || row >= lanes.yMax) continue;
                float coverage = ProjectionGrid.Coverage(centre, thickness, row);
                if (coverage <= 0) continue;
                float top = Math.Max(row, lanes.y);
                float bottom = Math.Min(row + 1, lanes.yMax);
                Fill(new Rect(lanes.x, top, lanes.width, bottom - top),
                    new Color(color.r, color.g, color.b, color.a * coverage));
            }
        }

        public void Draw(PracticeSnapshot state, Action<PracticeCommand> send, bool canControl, float height)
        {
            var panel = R(0, 0, ProjectionLayout.Width, height);
            // Wheel input is handled before anything else is drawn, and the event is consumed
            // there so later controls ignore it.
            ScrollProjectionPreview(panel, state, canControl);
            TechPanel(panel, Cyan, .87f);

            // Header buttons are disabled while the shortcut editor is open; `GUI.enabled` is
            // restored before the seek bar and map.
            GUI.enabled = state.Shortcuts?.EditorOpen != true;
            if (PracticeStatusButton(R(ProjectionLayout.EntryInset, ProjectionLayout.EntryRowTop, ProjectionLayout.EntryWidth, ProjectionLayout.EntryHeight), state.Enabled, state.HideStatusFromCapture))
                Emit(send, PracticeCommandType.TogglePractice, 0);
            if (Button(214, 6, 50, 23, state.PanelVisible ? "收起" : "控制", Muted))
                Emit(send, PracticeCommandType.TogglePanel, 0);
            GUI.enabled = true;
            DrawSeekBar(R(8, 38, 256, 3), state, canControl, false);
            // Map height is the panel height minus 63, kept at zero or more.
            var map = R(8, 55, 256, Math.Max(0, height - 37 - 26));
            DrawScrollingNotes(map, state, send, canControl);
        }

        void ScrollProjectionPreview(Rect rect, PracticeSnapshot state, bool canControl)
        {
            Event evt = Event.current;
            // Ignores the wheel over the top 30 scaled pixels (the button row), while another
            // control holds the pointer, and whenever the motion would be frozen.
            if (!canControl || state.Timing is null || state.Seeking || Selection.ConfirmPending ||
                evt?.type != EventType.ScrollWheel || !rect.Contains(evt.mousePosition) ||
                evt.mousePosition.y < rect.y + 30 * _scale || GUIUtility.hotControl != 0) return;

            float wheel = evt.delta.y;
            if (!float.IsFinite(wheel) || wheel == 0) return;
            // Called only for its side effect, so motion has observed the current state before
            // `Wheel` is given a new target.
            _ = PresentationTime(state);
            var timing = state.Timing;
            // Scrolls in display-position space from the selected preview time, or from the play
            // time when nothing is selected. A wheel delta of 3 with a 6 s span moves 0.6 display
            // units; the result is clamped to [0, Duration].
            double anchorPosition = timing.DisplayPositionAt(Selection.SelectedTime ?? state.Time);
            double target = Clamp(timing.TimeAtDisplayPosition(anchorPosition +
                wheel * ProjectionWindow.ClampSpan(state.ProjectionSeconds) / 30.0),
                0, state.Duration);
            SetPreview(target);
            _motion.Wheel(state.RunId, target, ProjectionWindow.ClampSpan(state.ProjectionSeconds),
                state.UiTime);
            evt.Use();
        }

        void DrawScrollingNotes(Rect rect, PracticeSnapshot state, Action<PracticeCommand> send, bool canControl)
        {
            Fill(rect, new Color(.006f, .015f, .025f, .8f));
            // Without a chart, a positive duration and timing, only the waiting message is shown.
            if (!state.HasChart || state.Duration <= 0 || state.Timing is null)
            {
                GUI.Label(new Rect(rect.x + 8 * _scale, rect.y + 20 * _scale,
                    rect.width - 16 * _scale, 60 * _scale), LocalText.T("等待谱面与小节时序…"), _wrap);
                return;
            }

            ProjectionWindow window = PresentationWindow(state);
            // Insets leave 29 scaled pixels on the left for measure numbers and 18 at the top for
            // lane headers.
            var lanes = new Rect(rect.x + 29 * _scale, rect.y + 18 * _scale,
                rect.width - 33 * _scale, rect.height - 23 * _scale);
            for (int lane = 0; lane < 6; lane++)
            {
                // Lanes 0 and 5 get distinct tints; inner lanes alternate two shades.
                Color color = lane == 5 ? new Color(.28f, .12f, .21f, .88f) : lane == 0 ? new Color(.16f, .12f, .28f, .88f) :
                    lane % 2 != 0 ? new Color(.052f, .084f, .13f, .98f) : new Color(.068f, .105f, .16f, .98f);
                Fill(new Rect(lanes.x + lane * lanes.width / 6f, lanes.y, lanes.width / 6f, lanes.height), color);
            }
            for (int line = 0; line <= 6; line++)
            {
                Fill(new Rect(lanes.x + line * lanes.width / 6f, lanes.y,
                        Math.Max(0.6f, _scale * 0.6f), lanes.height),
                    new Color(.35f, .48f, .61f, line is 1 or 5 ? .8f : .4f));
            }
            // The A-B band needs both points valid and B after A, and is clipped to the window.
            if (ValidRangePoint(state.HasA, state.A, state.Duration) &&
                ValidRangePoint(state.HasB, state.B, state.Duration) && state.B > state.A)
            {
                double bandStart = Math.Max(window.Start, state.A), bandEnd = Math.Min(window.End, state.B);
                if (bandEnd > bandStart)
                {
                    // The later edge is used as the top, as in `DrawRasterInterval` where later
                    // times sit higher.
                    float bandTop = ProjectionY(lanes, window, bandEnd);
                    float bandBottom = ProjectionY(lanes, window, bandStart);
                    Fill(new Rect(lanes.x, bandTop, lanes.width, bandBottom - bandTop),
                        new Color(.35f, .95f, .68f, .045f));
                }
            }
            // Lane headers are drawn through the style only on Repaint, with a temporary tint
            // restored afterwards.
            if (Event.current?.type == EventType.Repaint)
            {
                Color previous = GUI.color;
                GUI.color = new Color(.7f, .84f, .92f, 1);
                for (int lane = 0; lane < 6; lane++)
                {
                    _button.Draw(new Rect(lanes.x + lane * lanes.width / 6f, rect.y + 2 * _scale,
                        lanes.width / 6f, 14 * _scale), lane == 5 ? "R" : lane == 0 ? "L" : lane.ToString(),
                        false, false, false, false);
                }
                GUI.color = previous;
            }

            int firstMeasure = (int)Math.Floor(state.Timing.MeasureAt(window.Start));
            int lastMeasure = (int)Math.Ceiling(state.Timing.MeasureAt(window.End));
            // The stride aims for about 24 scaled pixels per labelled bar; e.g. 20 visible
            // measures over 240 px at scale 1 give 20 / 10 = 2 measures per step.
            int measureStep = ProjectionGrid.Stride((lastMeasure - firstMeasure) /
                Math.Max(1f, lanes.height / (24 * _scale)));
            for (int measure = ProjectionGrid.First(firstMeasure, measureStep);
                 measure <= lastMeasure; measure += measureStep)
            {
                double start = state.Timing.TimeAtMeasure(measure);
                double end = state.Timing.TimeAtMeasure(measure + 1);
                // The measure's time range is clipped to both the window and [0, Duration].
                double visibleStart = Math.Max(Math.Max(0, window.Start), start);
                double visibleEnd = Math.Min(Math.Min(state.Duration, window.End), end);
                if (visibleEnd > visibleStart)
                {
                    double barBeat = state.Timing.BeatAt(start);
                    double visibleEndBeat = state.Timing.BeatAt(visibleEnd) - barBeat;
                    double measureBeats = state.Timing.BeatsInMeasure(measure);
                    // Average seconds per beat, converted to pixels; e.g. a 2 s measure of 4 beats
                    // with an 8 s span and 400 px lanes gives 0.5 / 8 × 400 = 25 px.
                    double pixelsPerBeat = (end - start) / Math.Max(1e-9, measureBeats) /
                        window.Span * lanes.height;
                    // Subdivisions stay at least 14 scaled pixels apart and never exceed 256 per
                    // measure; in the example, max(4/256, 14/25) = 0.56 beats goes to `Stride`.
                    int beatStep = ProjectionGrid.Stride(Math.Max(measureBeats / 256.0,
                        14 * _scale / Math.Max(1e-9, pixelsPerBeat)));
                    // Starts at `beatStep` or later, because beat 0 is the bar line drawn below;
                    // rounds up to the first step multiple inside the visible range.
                    double beat = Math.Max(beatStep,
                        Math.Ceiling((state.Timing.BeatAt(visibleStart) - barBeat) / beatStep) * beatStep);
                    // Seconds covered by 14 scaled pixels. Beat times are bucketed by this amount
                    // so tempo changes that crowd beats still leave at most one rule per bucket.
                    double minBeatSeconds = 14 * _scale / Math.Max(1, lanes.height) * window.Span;
                    // Seeded from the beat just before the first drawn one, so that first beat is
                    // not suppressed unless it shares that bucket.
                    long previousBeatBucket = (long)Math.Floor(
                        state.Timing.TimeAtBeat(barBeat + beat - beatStep) / minBeatSeconds);
                    // Stops before `measureBeats` because the next measure's bar line covers that
                    // point.
                    while (beat <= visibleEndBeat + 1e-8 && beat < measureBeats - 1e-8)
                    {
                        double beatTime = state.Timing.TimeAtBeat(barBeat + beat);
                        long beatBucket = (long)Math.Floor(beatTime / minBeatSeconds);
                        if (beatBucket != previousBeatBucket)
                        {
                            previousBeatBucket = beatBucket;
                            float subTop = ProjectionY(lanes, window, beatTime);
                            DrawProjectionRule(lanes, subTop, Math.Max(1, _scale * 0.45f),
                                new Color(.24f, .36f, .46f, .4f));
                        }
                        beat += beatStep;
                    }
                }
                // The bar line and label are drawn only for measure starts inside both the chart
                // and the window, even when subdivisions above were drawn.
                if (start < 0 || start > state.Duration || start < window.Start - 1e-8 || start > window.End + 1e-8) continue;
                float top = ProjectionY(lanes, window, start);
                DrawProjectionRule(lanes, top, Math.Max(1, _scale * 0.9f),
                    new Color(.4f, .65f, .75f, .82f));
                Color previousColor = GUI.color;
                GUI.color = Muted;
                GUI.Label(new Rect(rect.x, top - 7 * _scale, 28 * _scale, 14 * _scale),
                    (measure + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), _tiny);
                GUI.color = previousColor;
            }

            if (Event.current?.type == EventType.Repaint)
                DrawCachedNotes(lanes, window, state.Notes, state.Duration, state.Timing);

            float previewY = ProjectionY(lanes, window, PreviewPointerTime(state));
            // Dims the lane area below the pointer line.
            Fill(new Rect(lanes.x, previewY, lanes.width, Math.Max(0, lanes.yMax - previewY)),
                new Color(.006f, .015f, .025f, .65f));
            DrawWindowRangeMarkers(rect, lanes, window, state);
            Fill(new Rect(lanes.x - 2 * _scale, previewY - 3 * _scale, lanes.width + 4 * _scale, 6 * _scale),
                new Color(.4f, .86f, 1f, .2f));
            DrawProjectionRule(new Rect(lanes.x - 2 * _scale, lanes.y, lanes.width + 4 * _scale, lanes.height),
                previewY, 1.5f * _scale, Color.white);
            GUI.Label(new Rect(rect.x, previewY - 7 * _scale, 23 * _scale, 18 * _scale), "▶", _small);

            Event current = Event.current;
            // The control ID is taken on every event, before the null check, so IDs stay
            // consistent between Layout and input events.
            int control = GUIUtility.GetControlID("InFalsusPractice.Projection".GetHashCode(),
                FocusType.Passive, rect);
            if (current is null) return;
            if (canControl && rect.Contains(current.mousePosition) &&
                current.type == EventType.MouseDown && current.button == 0)
            {
                _mapControl = control;
                _mapDragWindow = window;
                // With the panel visible, Shift sets A, Ctrl sets B, and otherwise the current
                // selection mode applies; with the panel hidden a drag only previews.
                _mapDragAction = state.PanelVisible
                    ? (current.shift ? ProjectionSelectionMode.SetA
                        : current.control ? ProjectionSelectionMode.SetB
                        : Selection.Mode)
                    : ProjectionSelectionMode.Preview;
                GUIUtility.hotControl = _mapControl;
                _draggingMap = true;
                SendProjectionPosition(lanes, window, current, state.Duration, send);
                current.Use();
            }
            else if (_draggingMap && GUIUtility.hotControl == _mapControl &&
                     current.type == EventType.MouseDrag)
            {
                // Keeps consuming the drag after control is lost, but sends nothing.
                if (canControl) SendProjectionPosition(lanes, _mapDragWindow, current, state.Duration, send);
                current.Use();
            }
            else if (_draggingMap && current.type == EventType.MouseUp)
            {
                ReleaseMapPointer();
                current.Use();
            }
        }

        float ProjectionY(Rect lanes, ProjectionWindow window, double time) =>
            lanes.y + (float)window.Position(time) * lanes.height;

        /// <summary>
        /// Rejects unselected, NaN, infinite or out-of-chart times.
        /// </summary>
        bool ValidRangePoint(bool selected, double time, double duration) =>
            selected && double.IsFinite(time) && time >= 0 && time <= duration;

        protected override void DrawRangeProgressMarkers(Rect bar, PracticeSnapshot state)
        {
            if (Event.current?.type != EventType.Repaint) return;
            bool hasA = ValidRangePoint(state.HasA, state.A, state.Duration);
            bool hasB = ValidRangePoint(state.HasB, state.B, state.Duration);
            float a = bar.x + bar.width * (float)Clamp(state.A / state.Duration, 0, 1);
            float b = bar.x + bar.width * (float)Clamp(state.B / state.Duration, 0, 1);
            // A's mark sits just left of its position and B's at it, so the pair brackets the
            // range; both are clamped inside the bar.
            if (hasA)
                Fill(new Rect(Math.Clamp(a - 1.5f * _scale, bar.x, bar.xMax - 1.5f * _scale),
                    bar.y - 3 * _scale, 1.5f * _scale, bar.height + 6 * _scale), Mint);
            if (hasB)
                Fill(new Rect(Math.Clamp(b, bar.x, bar.xMax - 1.5f * _scale),
                    bar.y - 3 * _scale, 1.5f * _scale, bar.height + 6 * _scale), Pink);

            float tagTop = bar.yMax + 2 * _scale;
            // Within 18 scaled pixels, one combined AB tag is centred between the two marks
            // instead of two tags.
            if (hasA && hasB && Math.Abs(a - b) < 18 * _scale)
            {
                DrawRangeTag(Math.Clamp((a + b) * .5f - 9 * _scale, bar.x, bar.xMax - 18 * _scale),
                    tagTop, true, true);
                return;
            }
            if (hasA) DrawRangeTag(Math.Clamp(a - 5 * _scale, bar.x, bar.xMax - 10 * _scale),
                tagTop, true, false);
            if (hasB) DrawRangeTag(Math.Clamp(b - 5 * _scale, bar.x, bar.xMax - 10 * _scale),
                tagTop, false, true);
        }

        void DrawWindowRangeMarkers(Rect map, Rect lanes, ProjectionWindow window, PracticeSnapshot state)
        {
            if (Event.current?.type != EventType.Repaint) return;
            // Markers appear only for points inside the current window.
            bool hasA = ValidRangePoint(state.HasA, state.A, state.Duration) &&
                state.A >= window.Start && state.A <= window.End;
            bool hasB = ValidRangePoint(state.HasB, state.B, state.Duration) &&
                state.B >= window.Start && state.B <= window.End;
            float a = ProjectionY(lanes, window, state.A);
            float b = ProjectionY(lanes, window, state.B);
            float width = Math.Max(0.75f, 1.2f * _scale);
            if (hasA) DrawProjectionRule(lanes, a, width, Mint);
            if (hasB) DrawProjectionRule(lanes, b, width, Pink);
            // Closer than 13 scaled pixels, a single AB tag is drawn, offset left so it does not
            // line up with the separate tags.
            if (hasA && hasB && Math.Abs(a - b) < 13 * _scale)
                DrawRangeTag(map.x + 10 * _scale, Math.Clamp((a + b) * .5f - 6 * _scale,
                    lanes.y, lanes.yMax - 12 * _scale), true, true);
            else
            {
                if (hasA) DrawRangeTag(map.x + 18 * _scale,
                    Math.Clamp(a - 6 * _scale, lanes.y, lanes.yMax - 12 * _scale), true, false);
                if (hasB) DrawRangeTag(map.x + 18 * _scale,
                    Math.Clamp(b - 6 * _scale, lanes.y, lanes.yMax - 12 * _scale), false, true);
            }
        }

        void DrawRangeTag(float left, float top, bool a, bool b)
        {
            // A combined tag is 18 scaled pixels wide with A then B; a single tag is 10.
            float width = (a && b ? 18 : 10) * _scale;
            Fill(new Rect(left, top, width, 12 * _scale),
                new Color(.006f, .020f, .030f, .96f));
            Color previous = GUI.color;
            if (a) { GUI.color = Mint; GUI.Label(new Rect(left + 2 * _scale, top, 8 * _scale, 12 * _scale), "A", _tiny); }
            if (b) { GUI.color = Pink; GUI.Label(new Rect(left + (a ? 10 : 2) * _scale, top, 8 * _scale, 12 * _scale), "B", _tiny); }
            GUI.color = previous;
        }

        void SendProjectionPosition(Rect lanes, ProjectionWindow window, Event ev, double duration, Action<PracticeCommand> send)
        {
            // Converts the pointer's fraction down the lanes into a time through the window, with
            // the chart duration passed along.
            double target = window.TimeAt((ev.mousePosition.y - lanes.y) / lanes.height, duration);
            ProjectionSelectionMode mode = _mapDragAction;
            if (mode == ProjectionSelectionMode.Preview)
            {
                SetPreview(target);
                // Preview drags also clear motion state so the pointer follows the mouse directly.
                _motion.Reset();
                return;
            }
            // Range actions are emitted as commands rather than applied locally.
            Emit(send, mode == ProjectionSelectionMode.SetA ?
                PracticeCommandType.SetA : PracticeCommandType.SetB, target);
        }

        /// <summary>
        /// Tile bytes plus the fallback texture at 4 bytes per pixel; this is the total checked
        /// against `MaximumTextureBytes`.
        /// </summary>
        public long ProjectionTextureBytes => _tileBytes +
            (_projectionTexture == null ? 0 : ProjectionTileCache.FallbackWidth * _rasterCache.FallbackHeight * 4L);

        public void PrepareProjection(IReadOnlyList<PracticeNote> notes, double duration)
        {
            // Invalid input leaves any existing cache in place.
            if (notes is null || notes.Count == 0 || !double.IsFinite(duration) || duration <= 0)
                return;
            // Only a different list instance or a changed duration rebuilds the cache and drops
            // every texture built from the old one.
            if (!ReferenceEquals(notes, _rasterNotes) || duration != _rasterDuration)
            {
                ReleaseProjection();
                _rasterNotes = notes;
                _rasterDuration = duration;
                _rasterCache = new ProjectionTileCache(notes, duration);
            }
        }

        public void ReleaseProjection()
        {
            _rasterCache?.Dispose();
            _rasterCache = null;
            _rasterNotes = null;
            // Tile textures are destroyed before the dictionary is cleared; the byte count and use
            // clock restart from zero.
            foreach (TileTexture cached in _tileTextures.Values) DestroyProjectionTexture(cached.Texture);
            _tileTextures.Clear();
            _tileBytes = 0;
            _textureClock = 0;
            DestroyProjectionTexture(_projectionTexture);
            _projectionTexture = null;
        }

        void DestroyProjectionTexture(Texture2D texture)
        {
            if (texture == null) return;
            // If this texture is the one the base class is drawing with, its references are
            // cleared first so no style keeps a destroyed texture.
            if (ReferenceEquals(_drawingTexture, texture))
            {
                if (_textureNormal is not null) _textureNormal.background = null;
                _drawingTexture = null;
            }
            UnityEngine.Object.Destroy(texture);
        }

        void DrawCachedNotes(Rect lanes, ProjectionWindow window, IReadOnlyList<PracticeNote> notes,
            double duration, MusicalTimeline timing)
        {
            if (notes is null || notes.Count == 0 || duration <= 0) return;
            PrepareProjection(notes, duration);
            // The profile yields the tile width and the vertical resolution; later code treats
            // `requestedHeight` as rows per second.
            ProjectionTileCache.Profile(lanes.width, lanes.height, window.Span,
                out int minWidth, out int requestedHeight);
            _rasterCache.Request(window, minWidth, requestedHeight);
            // A reported cache failure is logged, and drawing carries on with whatever textures
            // exist.
            if (_rasterCache.TakeFailure() is { } failure)
                Plugin.Logger.LogWarning($"谱面投影缓存失败：{failure}");
            // The whole-chart fallback is uploaded once; until then only the placeholder message
            // is drawn.
            if (_projectionTexture == null && _rasterCache.TryTakeFallback(out uint[] fallback))
                _projectionTexture = UploadRaster(fallback, ProjectionTileCache.FallbackWidth,
                    _rasterCache.FallbackHeight);
            // At most one finished tile is taken per call, and only once the fallback exists,
            // which spreads upload cost over frames.
            if (_projectionTexture != null && _rasterCache.TryTake(out ProjectionTile tile))
            {
                try
                {
                    long incomingBytes = tile.Key.Width * ProjectionTileCache.TileHeight * 4L;
                    // If no room can be freed, the tile is forgotten by the cache instead of
                    // uploaded.
                    if (EvictFor(incomingBytes))
                    {
                        try
                        {
                            Texture2D texture = UploadRaster(tile.Pixels, tile.Key.Width, ProjectionTileCache.TileHeight);
                            _tileTextures.Add(tile.Key, new TileTexture
                            {
                                Texture = texture, Used = ++_textureClock, Bytes = incomingBytes
                            });
                            _tileBytes += incomingBytes;
                        }
                        catch { _rasterCache.Forget(tile.Key); throw; }
                    }
                    else _rasterCache.Forget(tile.Key);
                }
                finally { _rasterCache.Release(tile); }
            }

            if (_projectionTexture == null)
            {
                GUI.Label(new Rect(lanes.x + 4 * _scale, lanes.y + 10 * _scale,
                    lanes.width - 8 * _scale, 48 * _scale), LocalText.T("正在生成谱面预览…"), _wrap);
                return;
            }

            // Seconds of chart covered by one tile's core rows; e.g. 512 core rows at 128 rows per
            // second give 4 s, so a 10–18 s window covers tiles 2 to 4.
            double rows = ProjectionTileCache.CoreRows / (double)requestedHeight;
            int firstRow = Math.Max(0, (int)Math.Floor(Math.Max(0, window.Start) / rows));
            // The tiny offset keeps a window end that falls exactly on a tile boundary from adding
            // the next tile.
            int lastRow = (int)Math.Floor((Math.Min(duration, window.End) - 1e-9) / rows);
            GUI.BeginGroup(lanes);
            try
            {
                for (int row = firstRow; row <= lastRow; row++)
                {
                    var key = new ProjectionTileKey(row, minWidth, requestedHeight);
                    // Each tile draws only the part of its core that lies inside the window and
                    // the chart.
                    double start = Math.Max(Math.Max(0, window.Start), key.Start);
                    double end = Math.Min(Math.Min(duration, window.End), key.End);
                    if (end <= start) continue;
                    if (_tileTextures.TryGetValue(key, out TileTexture cached))
                    {
                        // Stamping use on every draw makes eviction pick tiles not shown recently.
                        cached.Used = ++_textureClock;
                        // A tile image spans `TileHeight` rows from `RasterStart`, which can reach
                        // past its core; the group clip trims it. Missing tiles fall back to the
                        // whole-chart image over [0, duration].
                        DrawRasterInterval(lanes, window, start, end, key.RasterStart,
                            ProjectionTileCache.TileHeight / (double)requestedHeight, cached.Texture);
                    }
                    else DrawRasterInterval(lanes, window, start, end, 0, duration, _projectionTexture);
                }
            }
            finally { GUI.EndGroup(); }
        }

        void DrawRasterInterval(Rect lanes, ProjectionWindow window, double start, double end,
            double rasterStart, double rasterSpan, Texture2D texture)
        {
            // The clip group covers [start, end]; later times sit higher.
            float intervalTop = (float)((window.End - end) / window.Span) * lanes.height;
            float intervalBottom = (float)((window.End - start) / window.Span) * lanes.height;
            GUI.BeginGroup(new Rect(0, intervalTop, lanes.width, intervalBottom - intervalTop));
            try
            {
                // Places the texture so its top edge lands at time rasterStart + rasterSpan and
                // its bottom at rasterStart, relative to the clip group.
                SafeTexture(new Rect(0,
                    (float)((end - rasterStart - rasterSpan) / window.Span) * lanes.height,
                    lanes.width, (float)(rasterSpan / window.Span) * lanes.height), texture);
            }
            finally { GUI.EndGroup(); }
        }

        bool EvictFor(long incoming)
        {
            // Evicts one tile per pass until the incoming bytes fit under the cap.
            while (ProjectionTextureBytes + incoming > ProjectionTileCache.MaximumTextureBytes)
            {
                bool found = false;
                ProjectionTileKey oldest = default;
                long oldestUse = long.MaxValue;
                // Tiles the cache marks visible are never evicted; among the rest, the smallest
                // `Used` goes first.
                foreach (var item in _tileTextures)
                    if (!_rasterCache.Visible(item.Key) && item.Value.Used < oldestUse)
                    { found = true; oldest = item.Key; oldestUse = item.Value.Used; }
                // Returns false when only visible tiles remain, leaving the cap unmet.
                if (!found) return false;
                TileTexture cached = _tileTextures[oldest];
                _tileTextures.Remove(oldest);
                _tileBytes -= cached.Bytes;
                DestroyProjectionTexture(cached.Texture);
                _rasterCache.Forget(oldest);
            }
            return true;
        }

        /// <summary>
        /// A class rather than a struct, so `Used` can be updated through the value read from the
        /// dictionary.
        /// </summary>
        sealed class TileTexture
        {
            public Texture2D Texture;
            public long Used;
            public long Bytes;
        }
    }
}
