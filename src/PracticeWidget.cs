/*
 * Base class for the practice overlay's immediate-mode GUI widgets: scaled layout, cached text
 * styles, chamfered panels and buttons, and pointer handling for buttons, a slider and a seek bar.
 * Before drawing, a caller runs Configure with the widget's origin and scale, which reuses or
 * rebuilds the styles and clears hover state. TrackPointer then reports mouse use over the
 * widget's areas and ConsumeInput absorbs it. Buttons, the slider and the seek bar each record
 * capture as an IMGUI control id plus a rect key from ControlKey; PointerCaptured reports that
 * state and ReleaseInput clears it. Seek-bar drags go to the shared IPreviewSelection, while the
 * font, white texture and corner textures are static and shared by every widget.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using System;
using System.Globalization;
namespace InFalsusPractice
{
    public abstract class PracticeWidget
    {
        protected static readonly Color Ink = new Color(0.88f, 0.94f, 0.98f, 1);
        protected static readonly Color Muted = new Color(0.49f, 0.62f, 0.72f, 1);
        protected static readonly Color Cyan = new Color(0.30f, 0.85f, 1.00f, 1);
        protected static readonly Color Mint = new Color(0.35f, 0.95f, 0.68f, 1);
        protected static readonly Color Pink = new Color(1.00f, 0.49f, 0.73f, 1);
        protected static readonly Color Gold = new Color(1.00f, 0.82f, 0.35f, 1);
        protected static readonly Color PracticeGreen = new Color(0.43f, 0.84f, 0.66f, 1);
        protected static readonly Color PracticeRed = new Color(0.94f, 0.40f, 0.45f, 1);
        private static readonly Color Violet = new Color(0.63f, 0.48f, 0.94f, 1);
        /// <summary>
        /// Holds the eleven style references one EnsureStyles run built, plus the scale key they
        /// were built for. Apply puts them back on the owner without building new styles. The
        /// references are shared rather than copied, so any temporary fontSize change made while
        /// fitting text must be undone, or it would stay in the cache.
        /// </summary>
        private sealed class CachedStyles
        {
            public readonly int Key;
            private readonly GUIStyle Text, Small, Title, Button, Number, Wrap;
            private readonly GUIStyle Tiny, CountdownTitle, CountdownNumber;
            private readonly GUIStyle CountdownCaption, Status;
            public CachedStyles(PracticeWidget owner, int key)
            {
                Key = key; Text = owner._text; Small = owner._small;
                Title = owner._title; Button = owner._button;
                Number = owner._number; Wrap = owner._wrap;
                Tiny = owner._tiny; CountdownTitle = owner._countdownTitle;
                CountdownNumber = owner._countdownNumber;
                CountdownCaption = owner._countdownCaption;
                Status = owner._practiceStatusStyle;
            }
            public void Apply(PracticeWidget owner)
            {
                owner._text = Text; owner._small = Small; owner._title = Title;
                owner._button = Button; owner._number = Number; owner._wrap = Wrap;
                owner._tiny = Tiny; owner._countdownTitle = CountdownTitle;
                owner._countdownNumber = CountdownNumber;
                owner._countdownCaption = CountdownCaption;
                // _fontPixels receives the scale key, the same value EnsureStyles stores when it
                // builds styles, so both paths leave the field identical.
                owner._practiceStatusStyle = Status; owner._fontPixels = Key;
            }
        }
        /// <summary>
        /// Widget-local units are multiplied by _scale and offset by _left/_top to get screen
        /// pixels; see R.
        /// </summary>
        protected float _scale;
        protected float _left;
        protected float _top;
        protected int _fontPixels;
        protected GUIStyle _text, _small, _title, _button, _number, _wrap;
        protected GUIStyle _tiny, _countdownTitle, _countdownNumber;
        protected GUIStyle _countdownCaption, _practiceStatusStyle;
        /// <summary>
        /// There is one cache per mode (projection and panel), so switching modes at an unchanged
        /// scale reuses styles instead of rebuilding them.
        /// </summary>
        private CachedStyles _projectionStyles;
        private CachedStyles _panelStyles;
        protected static Font _font;
        /// <summary>
        /// Static, so the dynamic font is attempted once for all widgets, even if that attempt
        /// failed.
        /// </summary>
        protected static bool _fontTried;
        protected bool _pointerCaptured;
        /// <summary>
        /// The _slider and _seek fields come in pairs: an IMGUI control id, which must still own
        /// GUIUtility.hotControl, and a ControlKey of the rect, so only the control whose rect
        /// matches reacts. Zero means nothing is captured.
        /// </summary>
        protected int _buttonControl;
        protected int _sliderControl;
        protected int _sliderKey;
        protected readonly IPreviewSelection Selection;
        protected int _seekControl;
        protected int _seekKey;
        protected GUIStyle _textureStyle;
        protected GUIStyleState _textureNormal;
        protected static Texture2D _whiteTexture;
        protected Texture2D _drawingTexture;
        /// <summary>
        /// Reused by FitText so measuring text does not allocate a GUIContent on every call.
        /// </summary>
        private readonly GUIContent FitContent = new GUIContent();
        protected readonly ButtonClicks _clicks = new ButtonClicks();
        protected PracticeWidget(IPreviewSelection selection)
        {
            Selection = selection;
        }
        public bool PointerOverArea { get; protected set; }
        /// <summary>
        /// True while any interaction holds the mouse: a drag that began inside a tracked area, a
        /// seek drag, a slider drag or a pressed button.
        /// </summary>
        public virtual bool PointerCaptured =>
            _pointerCaptured || _seekControl != 0 || _sliderControl != 0 || _clicks.Captured != 0;
        public float Left => _left;
        public float Top => _top;
        public float Scale => _scale;
        /// <summary>
        /// Call before drawing: it sets the origin and scale used by R, makes sure styles match the
        /// scale, and resets hover so the TrackPointer calls that follow can rebuild it.
        /// </summary>
        public void Configure(float left, float top, float scale, bool panel = false)
        {
            _left = left;
            _top = top;
            _scale = scale;
            EnsureStyles(panel);
            PointerOverArea = false;
        }
        /// <summary>
        /// Drops every capture this base holds. hotControl is cleared only if this widget still
        /// owns it, so another control's capture is left alone.
        /// </summary>
        public virtual void ReleaseInput()
        {
            if (_buttonControl != 0 &&
                GUIUtility.hotControl == _buttonControl) GUIUtility.hotControl = 0;
            _buttonControl = 0;
            _clicks.Cancel();
            ReleaseSlider();
            ReleaseSeekPointer();
            _pointerCaptured = false;
            PointerOverArea = false;
        }
        protected void SetPreview(double time)
        {
            Selection.Browse(time);
        }
        protected void ClearPreview()
        {
            Selection.Cancel();
        }
        protected double PreviewPointerTime(PracticeSnapshot state)
        {
            return Selection.PointerTime(state.Time, state.Duration);
        }
        protected void ReleaseSeekPointer()
        {
            if (_seekControl != 0 &&
                GUIUtility.hotControl == _seekControl) GUIUtility.hotControl = 0;
            _seekControl = _seekKey = 0;
        }
        protected virtual void DrawRangeProgressMarkers(Rect bar,
            PracticeSnapshot state)
        {
        }
        /// <summary>
        /// Uses |= so that when several areas are tracked after Configure, the widget counts as
        /// hovered if the mouse is over any one of them.
        /// </summary>
        public void TrackPointer(Rect area)
        {
            PointerOverArea |= Event.current != null && area.Contains(Event.current.mousePosition);
            UpdatePointerCapture(area);
        }
        public void ClearHover() { PointerOverArea = false; }
        public void CancelGameplayInput()
        {
            ReleaseSlider();
            ReleaseSeekPointer();
        }
        public void ConsumeInput(Rect area)
        {
            ConsumePanelMouse(area);
        }
        public void ReleaseRenderBinding()
        {
            ReleaseBrush();
        }
        protected void ReleaseBrush()
        {
            if (_textureNormal != null) _textureNormal.background = null;
            _drawingTexture = null;
        }
        protected void ConsumePanelMouse(Rect panel)
        {
            // Marking mouse down, up and scroll events inside the panel as used turns them into
            // EventType.Used, so later IMGUI handlers in the same pass do not act on clicks meant
            // for the widget.
            Event current = Event.current;
            if (current == null || !panel.Contains(current.mousePosition)) return;
            if (current.type == EventType.MouseDown ||
                current.type == EventType.MouseUp ||
                current.type == EventType.ScrollWheel) current.Use();
        }

        protected void UpdatePointerCapture(Rect panel)
        {
            Event current = Event.current;
            if (current == null) return;
            // Capture starts only on a left press inside the panel but ends on a left release
            // anywhere, so a drag that leaves the panel stays captured until the button is
            // released.
            if (current.type == EventType.MouseDown && current.button == 0 &&
                panel.Contains(current.mousePosition)) _pointerCaptured = true;
            if (current.type == EventType.MouseUp && current.button == 0)
                _pointerCaptured = false;
        }
        protected void EnsureStyles(bool panel = false)
        {
            // The scale is rounded to thousandths as the cache key, so scale 1.25 gives key 1250
            // and tiny float jitter does not force a rebuild.
            int key = Mathf.RoundToInt(_scale * 1000f);
            CachedStyles cached = panel ? _panelStyles : _projectionStyles;
            if (cached != null && cached.Key == key)
            {
                cached.Apply(this);
                return;
            }
            _fontPixels = key;
            // On any exception _font stays null, and MakeStyle then leaves the style's default
            // font in place.
            if (!_fontTried)
            {
                _fontTried = true;
                try
                {
                    _font = new Font();
                    Font.Internal_CreateDynamicFont(_font,
                        new Il2CppStringArray(new[]
                        {
                            "Bahnschrift", "Microsoft YaHei", "Yu Gothic UI", "Arial"
                        }), 18);
                }
                catch { _font = null; }
            }
            // Base sizes are given in unscaled points; panel mode uses slightly larger sizes, and
            // MakeStyle scales each one with a floor of 8.
            _text = MakeStyle(GUI.skin.label, panel ? 14 : 13, false, false);
            _small = MakeStyle(GUI.skin.label, panel ? 13 : 11, false, false);
            _tiny = MakeStyle(GUI.skin.label, panel ? 10 : 9, false, false);
            _title = MakeStyle(GUI.skin.label, panel ? 18 : 16, true, false);
            _number = MakeStyle(GUI.skin.label, panel ? 16 : 14, true, false);
            _wrap = MakeStyle(GUI.skin.label, panel ? 13 : 11, false, true);
            // Button and status styles have their state backgrounds cleared because the surfaces
            // behind them are drawn separately by DrawButtonSurface or PracticeStatusButton.
            _button = MakeStyle(GUI.skin.label, panel ? 13 : 11, false, false);
            _button.alignment = TextAnchor.MiddleCenter;
            _button.normal.background = null;
            _button.hover.background = null;
            _button.active.background = null;
            _button.focused.background = null;
            _practiceStatusStyle = MakeStyle(GUI.skin.label, 10, false, false);
            _practiceStatusStyle.alignment = TextAnchor.MiddleCenter;
            _practiceStatusStyle.normal.background = null;
            _practiceStatusStyle.hover.background = null;
            _practiceStatusStyle.active.background = null;
            _practiceStatusStyle.focused.background = null;
            _countdownTitle = MakeStyle(GUI.skin.label, 21, true, false);
            _countdownTitle.alignment = TextAnchor.MiddleCenter;
            _countdownNumber = MakeStyle(GUI.skin.label, 34, true, false);
            _countdownNumber.alignment = TextAnchor.MiddleCenter;
            _countdownCaption = MakeStyle(GUI.skin.label, 11, false, false);
            _countdownCaption.alignment = TextAnchor.MiddleCenter;
            // The snapshot is stored only after every style is built, so a cache hit always
            // restores a complete set.
            CachedStyles snapshot = new CachedStyles(this, key);
            if (panel) _panelStyles = snapshot; else _projectionStyles = snapshot;
        }
        public void DrawCenterCountdown(PracticeSnapshot state)
        {
            // Nothing is drawn outside gameplay, while practice is disabled, or once the countdown
            // reaches zero.
            if (!state.InGameplay || !state.Enabled || state.CountdownRemaining <= 0) return;
            // The box is 320 by 124 units scaled and centred on the whole screen, not on the
            // widget's origin.
            float width = 320f * _scale, height = 124f * _scale;
            float left = (Screen.width - width) * 0.5f;
            float top = (Screen.height - height) * 0.5f;
            var rect = new Rect(left, top, width, height);
            // TechPanel paints only on Repaint, while the labels below run on every event.
            TechPanel(rect, Cyan, 0.90f);
            Color previous = GUI.color;
            GUI.color = Ink;
            GUI.Label(new Rect(left, top + 8 * _scale, width, 31 * _scale),
                LocalText.T("循环倒计时"), _countdownTitle);
            GUI.color = Muted;
            GUI.Label(new Rect(left, top + 41 * _scale, width, 22 * _scale),
                LocalText.T(state.IsPaused ? "倒计时已暂停" : "下一次循环还有"),
                _countdownCaption);
            GUI.color = Cyan;
            GUI.Label(new Rect(left, top + 66 * _scale, width, 50 * _scale),
                state.CountdownRemaining.ToString("0.0", CultureInfo.InvariantCulture) +
                LocalText.T(" 秒"), _countdownNumber);
            GUI.color = previous;
        }
        /// <summary>
        /// Copies only the skin's state backgrounds and border from source; font, size, colours,
        /// padding and alignment are set here. Text colour is white in every state so GUI.color
        /// alone decides the tint.
        /// </summary>
        protected GUIStyle MakeStyle(GUIStyle source, int size, bool bold, bool wrap)
        {
            var style = new GUIStyle();
            style.normal.background = source.normal.background;
            style.hover.background = source.hover.background;
            style.active.background = source.active.background;
            style.focused.background = source.focused.background;
            style.border = new RectOffset(source.border.left, source.border.right,
                source.border.top, source.border.bottom);
            if (_font != null) style.font = _font;
            // Example: size 14 at scale 0.5 gives round(7) = 7, which is raised to the floor of 8.
            style.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * _scale));
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            style.wordWrap = wrap;
            style.clipping = TextClipping.Clip;
            style.alignment = TextAnchor.UpperLeft;
            style.padding = new RectOffset(0, 0, 0, 0);
            style.normal.textColor = Color.white;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            style.focused.textColor = Color.white;
            return style;
        }
        protected string PracticeStatusText(bool enabled)
        {
            return enabled ? "练习已开启" : "练习未启用";
        }
        private static Color PracticeStatusColor(bool enabled)
        {
            return enabled ? PracticeGreen : PracticeRed;
        }
        /// <summary>
        /// With external set, the button's geometry, font size, state and hover are published to
        /// StatusOverlay and only clicks are handled here (paint false). Otherwise the overlay is
        /// hidden and the button paints its own surface.
        /// </summary>
        public bool PracticeStatusButton(Rect rect, bool enabled, bool external)
        {
            if (external)
            {
                Event topEvent = Event.current;
                StatusOverlay.Publish(new StatusPose(rect.x, rect.y, rect.width, rect.height,
                    Screen.width, Screen.height, _practiceStatusStyle.fontSize, enabled,
                    topEvent != null && rect.Contains(topEvent.mousePosition)));
                return SafeButton(rect, PracticeStatusText(enabled),
                    _practiceStatusStyle, false);
            }
            StatusOverlay.Hide();
            Color accent = PracticeStatusColor(enabled);
            Color oldColor = GUI.color;
            Event current = Event.current;
            if (current != null && current.type == EventType.Repaint)
            {
                bool hovered = rect.Contains(Event.current.mousePosition);
                Fill(rect, new Color(0.018f, 0.035f, 0.052f, hovered ? 0.72f : 0.38f));
                // The accent bar starts at 36% of the height and is 28% tall, so its middle sits
                // at 0.36 + 0.14 = 50%, vertically centred.
                Fill(new Rect(rect.x + 3f * _scale,
                    rect.y + rect.height * 0.36f,
                    2f * _scale, rect.height * 0.28f),
                    new Color(accent.r, accent.g, accent.b, 0.8f));
            }
            GUI.color = new Color(accent.r, accent.g, accent.b, 0.85f);
            bool result = SafeButton(rect, PracticeStatusText(enabled),
                _practiceStatusStyle, true);
            GUI.color = oldColor;
            return result;
        }

        protected bool Button(float x, float y, float width, float height, string text,
            Color? color = null)
        {
            Color oldColor = GUI.color;
            Rect buttonRect = R(x, y, width, height);
            // The surface and SafeButton get the same rect, so DrawButtonSurface's ControlKey
            // matches the key SafeButton captures, and the pressed look follows the click state.
            DrawButtonSurface(buttonRect, color ?? Cyan, false);
            GUI.color = color ?? Ink;
            bool pressed = SafeButton(R(x, y, width, height), text, _button, true);
            GUI.color = oldColor;
            return pressed;
        }

        protected void Label(float x, float y, float width, float height, string text, GUIStyle style, Color color, bool localize = true)
        {
            Color oldColor = GUI.color;
            GUI.color = color;
            // Text passes through LocalText.T and is fitted only when localize is true; otherwise
            // a null text is drawn as an empty string at full size.
            text = localize ? LocalText.T(text) : (text ?? "");
            int originalSize = style.fontSize;
            if (localize) FitText(style, text, width * _scale, height * _scale);
            GUI.Label(R(x, y, width, height), text, style);
            // The size is restored because the style object is shared with the style cache and
            // every later draw.
            style.fontSize = originalSize;
            GUI.color = oldColor;
        }
        /// <summary>
        /// Lowers fontSize one step at a time until the text fits, never going below max(8, round(9
        /// × scale)); at scale 2 that floor is 18. Wrapped styles are fitted to height at the given
        /// width. Single-line styles are fitted to width only when LocalText.Language is not the
        /// enum's default value. Callers must restore the size afterwards.
        /// </summary>
        protected void FitText(GUIStyle style, string text, float width, float height = float.PositiveInfinity)
        {
            if (string.IsNullOrEmpty(text)) return;
            FitContent.text = text;
            int minimum = Math.Max(8, Mathf.RoundToInt(9f * _scale));
            if (style.wordWrap)
            {
                while (style.fontSize > minimum &&
                    style.CalcHeight(FitContent, width) > height) style.fontSize--;
            }
            else if (LocalText.Language != default(UiLanguage))
            {
                while (style.fontSize > minimum && style.CalcSize(FitContent).x > width)
                    style.fontSize--;
            }
        }

        protected void Fill(Rect rect, Color color)
        {
            Color oldColor = GUI.color;
            GUI.color = color;
            // The white texture is tinted by GUI.color, so one cached texture serves every solid
            // colour.
            if (_whiteTexture == null) _whiteTexture = Texture2D.whiteTexture;
            SafeTexture(rect, _whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Maps widget-local units to screen pixels. Example: with _left 100, _top 50 and scale
        /// 1.5, R(10, 20, 40, 8) is (115, 80, 60, 12).
        /// </summary>
        public Rect R(float x, float y, float width, float height)
        {
            return new Rect(_left + x * _scale, _top + y * _scale, width * _scale, height * _scale);
        }

        protected bool SafeButton(Rect rect, string text, GUIStyle style,
            bool paint = true)
        {
            text = LocalText.T(text);
            int originalSize = style.fontSize;
            // Text is fitted to the rect width less 4 scaled units, leaving a small margin on the
            // sides.
            FitText(style, text, rect.width - 4f * _scale);
            // GetControlID is called on every event, so IMGUI assigns the same id sequence in each
            // pass.
            int id = GUIUtility.GetControlID(FocusType.Passive, rect);
            int key = ControlKey(rect);
            Event current = Event.current;
            bool isMouse = Event.current != null && rect.Contains(Event.current.mousePosition);
            bool enabled = GUI.enabled;
            bool down = current != null && current.type == EventType.MouseDown && current.button == 0;
            bool up = current != null && current.type == EventType.MouseUp && current.button == 0;
            // Read before Handle because the release branch must know whether this button held the
            // capture when the event began, whatever Handle changes.
            int wasCaptured = _clicks.Captured;
            bool clicked = _clicks.Handle(key, down, up, enabled, isMouse);
            // The press makes this button the hot control, so other IMGUI controls ignore the
            // drag, and uses the event so nothing behind the button also reacts.
            if (down && _clicks.Captured == key)
            {
                _buttonControl = id;
                GUIUtility.hotControl = id;
                current.Use();
            }
            else if (up && wasCaptured == key)
            {
                // hotControl is cleared only if it still belongs to this button.
                if (GUIUtility.hotControl == _buttonControl) GUIUtility.hotControl = 0;
                _buttonControl = 0;
                current.Use();
            }
            if (paint && Event.current != null && Event.current.type == EventType.Repaint)
            {
                Color color = GUI.color;
                if (!enabled)
                {
                    Color faded = color;
                    faded.a *= 0.4f;
                    GUI.color = faded;
                }
                // The hover look needs the button enabled and the mouse inside; the active look
                // shows while this button's key holds the capture.
                style.Draw(rect, text, enabled && isMouse, _clicks.Captured == key, false, false);
                GUI.color = color;
            }
            style.fontSize = originalSize;
            return clicked;
        }
        protected void SafeTexture(Rect rect, Texture2D texture)
        {
            // GUIStyle.Draw may only run on Repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (_textureStyle == null) _textureStyle = new GUIStyle();
            if (_textureNormal == null) _textureNormal = _textureStyle.normal;
            // The background is reassigned only when the texture changes, so drawing the same
            // texture many times in a row skips the assignment.
            if (_drawingTexture != texture)
            {
                _textureNormal.background = texture;
                _drawingTexture = texture;
            }
            _textureStyle.Draw(rect, GUIContent.none, false, false, false, false);
        }

        protected float SafeSlider(Rect rect, float value, float min, float max)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, rect);
            int key = ControlKey(rect);
            Event current = Event.current;
            // Input is ignored while GUI.enabled is false, but the slider is still drawn with the
            // incoming value.
            if (GUI.enabled && current != null)
            {
                if (current.type == EventType.MouseDown && current.button == 0 && rect.Contains(current.mousePosition))
                {
                    _sliderControl = id;
                    _sliderKey = key;
                    GUIUtility.hotControl = id;
                    current.Use();
                }
                if (_sliderKey == key && _sliderControl != 0 && GUIUtility.hotControl == _sliderControl)
                {
                    if (current.type == EventType.MouseDrag ||
                        current.type == EventType.MouseDown ||
                        current.type == EventType.Used)
                        value = min + (max - min) * Mathf.Clamp01((current.mousePosition.x - rect.x) / rect.width);
                    if (current.type == EventType.MouseUp)
                    {
                        ReleaseSlider();
                        current.Use();
                    }
                }
            }
            // The track is 3 scaled units tall at 45% of the rect height, the cyan part fills up
            // to the value, and a 6-unit-wide thumb is centred on it.
            Fill(new Rect(rect.x, rect.y + rect.height * 0.45f, rect.width, 3f * _scale), new Color(0.18f, 0.27f, 0.34f));
            float t = Mathf.InverseLerp(min, max, value);
            Fill(new Rect(rect.x, rect.y + rect.height * 0.45f, rect.width * t, 3f * _scale), Cyan);
            Fill(new Rect(rect.x + rect.width * t - 3f * _scale, rect.y + 2f * _scale, 6f * _scale, rect.height - 4f * _scale), Ink);
            return value;
        }
        /// <summary>
        /// Derives a key from the rounded rect so a capture can be matched back to the control
        /// drawn at the same place. The mask clears the sign bit and the | 1 makes it odd, so the
        /// key is never zero, the value that means not captured. Example: rect (1, 2, 3, 4) gives
        /// 397, then 399, 158403, 158400, 62884800, 62884804, and finally 62884805. Controls with
        /// identical rounded rects share a key.
        /// </summary>
        protected int ControlKey(Rect rect)
        {
            return ((((Mathf.RoundToInt(rect.x) * 397) ^ Mathf.RoundToInt(rect.y)) * 397 ^
                Mathf.RoundToInt(rect.width)) * 397 ^ Mathf.RoundToInt(rect.height)) & 0x7fffffff | 1;
        }
        protected void ReleaseSlider()
        {
            if (_sliderControl != 0 && GUIUtility.hotControl == _sliderControl) GUIUtility.hotControl = 0;
            _sliderControl = 0;
            _sliderKey = 0;
        }



        protected double ValidDuration(double value)
        {
            // NaN, infinities, zero and negatives all become 0.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0 ? value : 0;
        }
        protected double Clamp(double value, double min, double max)
        {
            // Any NaN or infinity, even positive infinity, returns min; Clamp(+∞, 0, 1) is 0.
            return double.IsNaN(value) || double.IsInfinity(value) ? min : Math.Max(min, Math.Min(max, value));
        }

        protected void Emit(Action<PracticeCommand> send, PracticeCommandType type, double value = 0)
        {
            send(new PracticeCommand(type, value));
        }
        protected string FormatTime(double seconds)
        {
            // The value is capped at 36000 s, which is 10 hours, and rounded to tenths first, so
            // 119.97 formats as "02:00.0". For example, 125.4 formats as "02:05.4".
            seconds = Math.Round(Clamp(seconds, 0, 36000), 1, MidpointRounding.AwayFromZero);
            // Minutes are not limited to two digits: the 36000 s cap formats as "600:00.0".
            return ((int)seconds / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
                (seconds % 60).ToString("00.0", CultureInfo.InvariantCulture);
        }

        protected void DrawSeekBar(Rect bar, PracticeSnapshot state, bool canControl, bool fromPanel)
        {
            // The clickable area reaches 7 scaled units above and below the bar, so a thin bar is
            // easier to grab.
            var hit = new Rect(bar.x, bar.y - 7f * _scale, bar.width, bar.height + 14f * _scale);
            int id = GUIUtility.GetControlID(FocusType.Passive, hit);
            int key = ControlKey(hit);
            Event current = Event.current;
            if (canControl && current != null)
            {
                bool inside = hit.Contains(current.mousePosition);
                if (current.type == EventType.MouseDown && current.button == 0 && inside)
                {
                    _seekControl = id;
                    _seekKey = key;
                    GUIUtility.hotControl = id;
                    // The fraction of the bar left of the mouse sets the preview time. Example: a
                    // press a quarter of the way along a 200 s track previews 50 s.
                    SetPreview(Clamp((current.mousePosition.x - bar.x) / bar.width, 0, 1) *
                        state.Duration);
                    current.Use();
                }
                else if (_seekKey == key && _seekControl != 0 && GUIUtility.hotControl == _seekControl)
                {
                    if (current.type == EventType.MouseDrag)
                    {
                        SetPreview(Clamp((current.mousePosition.x - bar.x) / bar.width, 0, 1) *
                            state.Duration);
                        current.Use();
                    }
                    else if (current.type == EventType.MouseUp)
                    {
                        ReleaseSeekPointer();
                        current.Use();
                    }
                }
            }
            Fill(bar, new Color(0.13f, 0.20f, 0.25f));
            // With no valid duration only the background is drawn: no progress, no marker, no
            // range markers.
            if (state.Duration <= 0) return;
            Fill(new Rect(bar.x, bar.y, bar.width *
                (float)Clamp(state.Time / state.Duration, 0, 1),
                bar.height), Cyan);
            // The mint marker shows the selection's chosen time, clamped to the bar's ends, and
            // reaches 4 scaled units past the bar on each side.
            if (Selection.SelectedTime is double markerTime)
            {
                float marker = bar.x + bar.width *
                    (float)Clamp(markerTime / state.Duration, 0, 1);
                Fill(new Rect(marker - 1.5f * _scale, bar.y - 4f * _scale,
                    3f * _scale, bar.height + 8f * _scale), Mint);
            }
            // Range markers are drawn only outside the panel, through the hook subclasses
            // override.
            if (!fromPanel) DrawRangeProgressMarkers(bar, state);
        }

        /// <summary>
        /// Each uint supplies the four RGBA32 bytes of one pixel, and pixels must hold at least
        /// width × height entries. checked makes size overflow throw. On any failure the texture is
        /// destroyed and the exception rethrown, so no texture leaks. makeNoLongerReadable drops
        /// the CPU-side copy after the upload.
        /// </summary>
        protected static unsafe Texture2D UploadRaster(uint[] pixels, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                // HideAndDontSave keeps the texture out of scene saving and automatic unloading,
                // so it must be destroyed explicitly, as ReleaseSharedTheme does.
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                int count = checked(width * height);
                if (pixels.Length < count) throw new ArgumentOutOfRangeException("pixels");
                fixed (uint* source = pixels)
                    texture.LoadRawTextureData((IntPtr)source, checked(count * 4));
                texture.Apply(false, makeNoLongerReadable: true);
                return texture;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        private static Texture2D _cutUpper, _cutLower, _cutUpperEdge,
            _cutLowerEdge;
        private static void EnsureCorners()
        {
            // Only _cutUpper is checked; ReleaseSharedTheme nulls all four together, so they are
            // rebuilt as a set.
            if (_cutUpper != null) return;
            const int size = 16;
            var upper = new uint[size * size];
            var lower = new uint[size * size];
            var upperEdge = new uint[size * size];
            var lowerEdge = new uint[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // distance is x + y counted from the top-left cell. upper fills cells with a
                    // sum of 15 or more, the bottom-right triangle; lower fills sums of 15 or
                    // less, the top-left triangle. Both include the diagonal.
                    int distance = x + y;
                    // Rows are stored in reverse because texture data begins at the bottom row, so
                    // y here counts down from the top edge as drawn.
                    int index = (size - 1 - y) * size + x;
                    if (distance >= size - 1) upper[index] = uint.MaxValue;
                    if (distance <= size - 1) lower[index] = uint.MaxValue;
                    // distance is an integer, so within 0.75 of 15 means exactly 15: a one-pixel
                    // anti-diagonal used for the edge textures.
                    if (Math.Abs(distance - (size - 1)) <= 0.75)
                        upperEdge[index] = lowerEdge[index] = uint.MaxValue;
                }
            _cutUpper = UploadRaster(upper, size, size);
            _cutLower = UploadRaster(lower, size, size);
            _cutUpperEdge = UploadRaster(upperEdge, size, size);
            _cutLowerEdge = UploadRaster(lowerEdge, size, size);
        }

        protected void TintTexture(Rect rect, Texture2D texture, Color color)
        {
            Color oldColor = GUI.color;
            GUI.color = color;
            SafeTexture(rect, texture);
            GUI.color = oldColor;
        }
        /// <summary>
        /// Fills rect with its top-left and bottom-right corners cut at 45°. The three rectangles
        /// tile the shape without overlapping, so translucent colours keep an even alpha. The two
        /// triangle textures fill the corner squares.
        /// </summary>
        protected void CutSurface(Rect rect, float cut, Color color)
        {
            Fill(new Rect(rect.x + cut, rect.y,
                rect.width - cut, rect.height - cut), color);
            Fill(new Rect(rect.x, rect.y + cut,
                cut, rect.height - cut), color);
            Fill(new Rect(rect.x + cut, rect.yMax - cut,
                rect.width - 2f * cut, cut), color);
            TintTexture(new Rect(rect.x, rect.y, cut, cut),
                _cutUpper, color);
            TintTexture(new Rect(rect.xMax - cut, rect.yMax - cut, cut, cut),
                _cutLower, color);
        }
        protected void CutFrame(Rect rect, float cut, Color color)
        {
            // Lines are at least 0.65 pixels wide so the frame stays visible at small scales.
            float edgeWidth = Math.Max(0.65f, _scale * 0.75f);
            Fill(new Rect(rect.x + cut, rect.y, rect.width - cut, edgeWidth), color);
            Fill(new Rect(rect.xMax - edgeWidth, rect.y,
                edgeWidth, rect.height - cut), color);
            Fill(new Rect(rect.x, rect.y + cut, edgeWidth, rect.height - cut), color);
            Fill(new Rect(rect.x, rect.yMax - edgeWidth, rect.width - cut, edgeWidth), color);
            TintTexture(new Rect(rect.x, rect.y, cut, cut), _cutUpperEdge, color);
            TintTexture(new Rect(rect.xMax - cut, rect.yMax - cut, cut, cut),
                _cutLowerEdge, color);
        }
        /// <summary>
        /// Draws a dark chamfered panel with a faint frame, a short cyan strip along the top, a
        /// status-coloured strip down the left below the cut, and a violet tick near the
        /// bottom-right. It paints only during Repaint.
        /// </summary>
        protected void TechPanel(Rect rect, Color status, float opacity)
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.Repaint) return;
            EnsureCorners();
            float cut = 10f * _scale;
            CutSurface(rect, cut, new Color(0.013f, 0.025f, 0.043f, opacity));
            CutFrame(rect, cut, new Color(0.35f, 0.64f, 0.73f, 0.46f));
            Fill(new Rect(rect.x + cut, rect.y, Math.Min(rect.width - cut,
                56f * _scale), 1.6f * _scale), Cyan);
            Fill(new Rect(rect.x, rect.y + cut, 1.4f * _scale, 28f * _scale), status);
            Fill(new Rect(rect.xMax - 46f * _scale, rect.yMax - 1.4f * _scale,
                36f * _scale, 1.4f * _scale), Violet);
        }
        protected void DrawButtonSurface(Rect rect, Color accent, bool status)
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.Repaint) return;
            EnsureCorners();
            bool enabled = GUI.enabled;
            bool mouseOver = enabled && rect.Contains(Event.current.mousePosition);
            // Compares against the key SafeButton captures for the same rect, so the pressed tint
            // appears only while that button is held.
            bool pressed = enabled && _clicks.Captured == ControlKey(rect);
            float opacity = enabled ? 1f : 0.35f;
            // The chamfer is 6 scaled units but no more than 24% of the height, so short buttons
            // keep a proportionate cut.
            float cut = Math.Min(6f * _scale, rect.height * 0.24f);
            // The dark base and the translucent accent layer are drawn one over the other. Hover
            // and press raise the accent alpha from 0.045 to 0.12 or 0.20, and everything is
            // scaled by 0.35 when disabled.
            CutSurface(rect, cut, new Color(0.024f, 0.05f, 0.075f,
                (mouseOver ? 0.98f : 0.88f) * opacity));
            CutSurface(rect, cut, new Color(accent.r, accent.g, accent.b,
                (pressed ? 0.20f : mouseOver ? 0.12f : 0.045f) * opacity));
            CutFrame(rect, cut, new Color(accent.r, accent.g, accent.b,
                (mouseOver ? 0.7f : status ? 0.48f : 0.25f) * opacity));
            if (status) Fill(new Rect(rect.x, rect.y + cut, 1.6f * _scale,
                rect.height - cut), new Color(accent.r, accent.g, accent.b, opacity));
        }

        /// <summary>
        /// Destroys the static corner textures and nulls them, so the next EnsureCorners call
        /// uploads fresh ones.
        /// </summary>
        public static void ReleaseSharedTheme()
        {
            Texture2D[] textures = { _cutUpper, _cutLower,
                _cutUpperEdge, _cutLowerEdge };
            foreach (Texture2D texture in textures)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            _cutLowerEdge = _cutUpperEdge = _cutLower = _cutUpper = null;
        }
    }
}
