/*
 * Draws and handles input for a scaled IMGUI panel that shows a coaching report on the result
 * screen, with timing, recommendation, memory and related-chart tabs. All state is static.
 * SetReport, Show, Hide, Close, ToggleVisible and Clear change what is shown, and Draw runs once
 * per IMGUI event to lay out, paint and take mouse input. Draw rebuilds the CoachingLayout only
 * when the geometry key changes or has been zeroed. It rebuilds the styles when the scale changes
 * and clears the wrap and measure caches when the language, scale or report changes. It must set
 * _footerTop before a tab drawer runs, because DrawBody, DrawStatsBlock and DrawLines fit their
 * text above it. Buttons hold the press through ButtonClicks and the header drag through
 * GUIUtility.hotControl, and ReleaseInput clears both whenever the panel hides or the left button
 * is released.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace InFalsusPractice
{
    public static class CoachingView
    {
        /// <summary>
        /// Only shown inside labels; when it is longer than six characters, the compact and close
        /// buttons leave it out so their labels still fit.
        /// </summary>
        public static string VisibilityShortcut = "F10";

        private static CoachingReport _report;
        /// <summary>
        /// Called only when the memory-tab button is clicked; a true result clears the text caches
        /// so the redrawn texts are wrapped again.
        /// </summary>
        private static Func<CoachingReport, bool> _excludeMemory;
        /// <summary>
        /// A value of -1 means no position chosen by dragging; CoachingLayout receives both values
        /// as they are.
        /// </summary>
        private static float _preferredX = -1f, _preferredY = -1f;
        /// <summary>
        /// _bodyScroll is the index of the first wrapped body line shown; _bodyOverflow is how many
        /// lines did not fit, recomputed by each DrawBody call and used as the upper bound for
        /// scrolling.
        /// </summary>
        private static int _bodyScroll, _bodyOverflow;
        /// <summary>
        /// _userHidden survives SetReport, so a panel the user closed stays closed for later
        /// reports until Show, ToggleVisible or Clear resets it.
        /// </summary>
        private static bool _visible, _collapsed, _dragging, _userHidden;
        /// <summary>
        /// _tab 0 is timing, 1 recommendations, 2 memory and short misses, 3 related charts. A
        /// _layoutKey of 0 forces a layout rebuild, because GeometryKey never returns 0.
        /// </summary>
        private static int _tab, _recommendation, _dragControl, _buttonControl, _layoutKey;
        /// <summary>
        /// _scale converts design units to pixels; _grabX/_grabY hold the pointer offset from the
        /// panel corner during a drag; _footerTop is in design units.
        /// </summary>
        private static float _scale = 1f, _grabX, _grabY, _footerTop;
        /// <summary>
        /// Starts at -1, so the first Draw clears the text caches unless LocalText.Revision is also
        /// -1.
        /// </summary>
        private static int _languageRevision = -1;
        private static CoachingLayout _layout;
        private static GUIStyle _text, _small, _title, _strong, _heading, _button, _texture;
        private static Texture2D _white;
        private static Font _font;
        private static GUIContent _measure;
        /// <summary>
        /// _fontTried limits font creation to a single attempt; _fontKey stores the scale times
        /// 1000 that the current styles were built for.
        /// </summary>
        private static bool _fontTried;
        private static int _fontKey;
        /// <summary>
        /// Captured is nonzero while a button holds a left press; that id is what the Button method
        /// compares against.
        /// </summary>
        private static readonly ButtonClicks Clicks = new ButtonClicks();
        /// <summary>
        /// Wrapped lines cached by translated text, pixel width, and a number packing font size,
        /// font style and line limit; the whole cache is dropped at 1024 entries.
        /// </summary>
        private static readonly Dictionary<(string value, int size, int maximum), string[]> Lines =
            new Dictionary<(string value, int size, int maximum), string[]>();
        /// <summary>
        /// Measured text sizes cached by text, font size and style; the whole cache is dropped at
        /// 4096 entries.
        /// </summary>
        private static readonly Dictionary<(string value, int size, int style), Vector2> Measurements =
            new Dictionary<(string value, int size, int style), Vector2>();
        private static readonly Color Ink = new Color(0.88f, 0.94f, 0.98f, 1f);
        private static readonly Color Muted = new Color(0.50f, 0.65f, 0.74f, 1f);
        private static readonly Color Cyan = new Color(0.30f, 0.85f, 1.00f, 1f);
        private static readonly Color Mint = new Color(0.35f, 0.95f, 0.70f, 1f);
        private static readonly Color Gold = new Color(1.00f, 0.81f, 0.38f, 1f);
        private static readonly Color Pink = new Color(1.00f, 0.49f, 0.73f, 1f);

        /// <summary>
        /// Design units, turned into pixels by R. BodyX is the left edge of the body column and
        /// also splits wheel input between body scrolling and the recommendation list.
        /// </summary>
        private const float BodyX = 258f, BodyWidth = 588f, RecommendationWidth = 506f,
            StatsWidth = 228f;

        /// <summary>
        /// True while the header is being dragged or any button holds a press.
        /// </summary>
        public static bool PointerCaptured => _dragging || Clicks.Captured != 0;
        public static HudArea CurrentArea => _layout.Area;
        /// <summary>
        /// The panel counts as collapsed either when the user collapsed it or when the layout chose
        /// its compact form.
        /// </summary>
        public static bool IsCollapsed => _collapsed || _layout.Compact;

        /// <summary>
        /// Resets everything tied to the previous report: input captures, scroll, tab, selection,
        /// collapse and both caches. The dragged position is kept, unlike in Clear.
        /// </summary>
        public static void SetReport(
            CoachingReport report,
            Func<CoachingReport, bool> excludeMemory = null)
        {
            ReleaseInput();
            _excludeMemory = excludeMemory;
            _bodyScroll = 0;
            _report = report;
            // A null report hides the panel, and a user hide wins over a new report.
            _visible = report != null && !_userHidden;
            _collapsed = false;
            _tab = _recommendation = 0;
            // Zeroing the key makes the next Draw rebuild the layout, since the collapse state was
            // just reset.
            _layoutKey = 0;
            Lines.Clear();
            Measurements.Clear();
        }

        /// <summary>
        /// Leaves _userHidden alone, so Show or the next SetReport can bring the panel back.
        /// </summary>
        public static void Hide()
        {
            _visible = false;
            ReleaseInput();
        }

        public static void Show()
        {
            _userHidden = false;
            _visible = _report != null;
            ReleaseInput();
        }

        /// <summary>
        /// Full reset, which also forgets the dragged position, so the next layout falls back to
        /// its default placement.
        /// </summary>
        public static void Clear()
        {
            Hide();
            _report = null;
            _excludeMemory = null;
            _bodyScroll = 0;
            _userHidden = false;
            Lines.Clear();
            Measurements.Clear();
            _preferredX = _preferredY = -1f;
            _layoutKey = 0;
        }

        /// <summary>
        /// Unlike Hide, marks the panel as user-hidden, so SetReport will not show it again.
        /// </summary>
        public static void Close()
        {
            _userHidden = true;
            Hide();
        }

        /// <summary>
        /// Flips the user flag; the panel only becomes visible if a report is present.
        /// </summary>
        public static void ToggleVisible()
        {
            _userHidden = !_userHidden;
            _visible = !_userHidden && _report != null;
            ReleaseInput();
        }

        /// <summary>
        /// Runs for each IMGUI event while the result screen is up. It releases input and draws
        /// nothing when off the result screen, with the UI hidden, with no report or with a
        /// zero-sized screen. GUI enabled, color and depth are restored in the finally block, even
        /// on the early returns inside it.
        /// </summary>
        public static void Draw(
            bool inResult,
            bool uiHidden,
            HudArea[] protectedAreas = null)
        {
            if (!inResult || uiHidden || !_visible || _report == null
                || Screen.width <= 0 || Screen.height <= 0)
            {
                ReleaseInput();
                return;
            }

            // The layout is rebuilt only when screen size, collapse state or protected areas
            // change, or when something zeroed _layoutKey, for example a drag or expanding from
            // compact.
            int geometryKey = GeometryKey(protectedAreas);
            if (geometryKey != _layoutKey)
            {
                _layout = new CoachingLayout(
                    Screen.width,
                    Screen.height,
                    _collapsed,
                    protectedAreas,
                    _preferredX,
                    _preferredY);
                _layoutKey = geometryKey;
            }
            // The layout can decide there is no room for the panel; input is released so no stale
            // capture stays behind.
            if (!_layout.Visible)
            {
                ReleaseInput();
                return;
            }
            // The scale must be set before EnsureStyles, because font sizes and the style rebuild
            // key are both derived from it.
            _scale = _layout.Scale;
            EnsureStyles();
            // Texts are translated before they are wrapped and measured, so a language change
            // makes every cached entry stale.
            if (_languageRevision != LocalText.Revision)
            {
                _languageRevision = LocalText.Revision;
                Lines.Clear();
                Measurements.Clear();
            }

            bool oldEnabled = GUI.enabled;
            Color oldColor = GUI.color;
            int oldDepth = GUI.depth;
            Event evt = Event.current;
            // Read before drawing because controls call evt.Use(), which changes the event type;
            // the finally block still needs to know a left release happened.
            bool pointerUp = evt != null
                && evt.type == EventType.MouseUp
                && evt.button == 0;
            try
            {
                GUI.enabled = true;
                GUI.color = Color.white;
                GUI.depth = -9998;
                HudArea area = _layout.Area;
                Rect rect = new Rect(
                    area.Left,
                    area.Top,
                    area.Right - area.Left,
                    area.Bottom - area.Top);
                Surface(rect, Cyan);

                // Compact mode draws only an expand button. Expanding zeroes the key because
                // _collapsed may already have been false, in which case the geometry key would not
                // change on its own.
                if (_layout.Compact)
                {
                    if (Button(
                            6f,
                            3f,
                            174f,
                            26f,
                            VisibilityShortcut.Length > 6
                                ? "游玩复盘"
                                : $"游玩复盘  ·  {VisibilityShortcut}",
                            Cyan))
                    {
                        _collapsed = false;
                        _layoutKey = 0;
                    }
                    // Mouse events over the compact panel are swallowed here too before returning.
                    Consume(rect);
                    return;
                }

                Text(14f, 7f, 142f, 33f, "游玩复盘", Style(26f, true), Ink);
                // The drag handle covers the title area only, in pixels, so the tab buttons to its
                // right stay clickable.
                DragHeader(
                    new Rect(
                        rect.x + 8f * _scale,
                        rect.y + 6f * _scale,
                        140f * _scale,
                        33f * _scale),
                    protectedAreas);
                // Every tab switch resets the body scroll, because line counts differ between
                // tabs.
                if (Button(166f, 8f, 100f, 29f, "延迟分析", _tab == 0 ? Cyan : Muted))
                {
                    _tab = 0;
                    _bodyScroll = 0;
                }
                // A null recommendation list counts as zero, which the recommendation and related
                // tabs handle with fallback text.
                int recommendationCount = _report.Recommendations?.Count ?? 0;
                if (Button(
                    276f,
                    8f,
                    122f,
                    29f,
                    $"推荐练习  {recommendationCount}",
                    _tab == 1 ? Mint : Muted))
                {
                    _tab = 1;
                    _bodyScroll = 0;
                }
                if (Button(518f, 8f, 112f, 29f, "记忆", _tab == 2 ? Gold : Muted))
                {
                    _tab = 2;
                    _bodyScroll = 0;
                }
                if (Button(408f, 8f, 100f, 29f, "同配置曲", _tab == 3 ? Mint : Muted))
                {
                    _tab = 3;
                    _bodyScroll = 0;
                }
                // Collapsing also drops the dragged position, so the layout places the collapsed
                // panel itself. Returning skips the rest of the panel for this event.
                if (Button(642f, 8f, 78f, 29f, "收起", Muted))
                {
                    _collapsed = true;
                    _preferredX = _preferredY = -1f;
                    _layoutKey = 0;
                    ReleaseInput();
                    return;
                }
                if (Button(
                        732f,
                        8f,
                        114f,
                        29f,
                        VisibilityShortcut.Length > 6 ? "关闭" : $"关闭 {VisibilityShortcut}",
                        Muted))
                {
                    Close();
                    return;
                }
                Fill(R(14f, 43f, 832f, 1f), new Color(0.26f, 0.53f, 0.64f, 0.45f));
                // LineBox gives pixels, so dividing by the scale turns it into design units.
                // _footerTop must be set here, before the tab drawers, because they use it as the
                // bottom limit for text.
                float footerHeight = LineBox(_small) / _scale;
                _footerTop = CoachingLayout.Height - footerHeight - 8f;

                // Tab 2 and any other value fall through to the memory and short-miss view.
                if (_tab == 0) DrawTiming();
                else if (_tab == 1) DrawRecommendations(recommendationCount);
                else if (_tab == 3) DrawRelated(recommendationCount);
                else DrawTransient();

                // On the timing and memory tabs each wheel notch moves the body one line, whatever
                // the delta size. The bound comes from the overflow that DrawBody just computed.
                if (_tab == 0 || _tab == 2)
                {
                    if (evt != null && evt.type == EventType.ScrollWheel
                        && rect.Contains(evt.mousePosition))
                    {
                        _bodyScroll = Math.Clamp(
                            _bodyScroll + (evt.delta.y > 0f ? 1 : -1),
                            0,
                            _bodyOverflow);
                        evt.Use();
                    }
                }

                Fill(R(14f, _footerTop, 832f, 1f), new Color(0.26f, 0.53f, 0.64f, 0.35f));
                Text(
                    14f,
                    _footerTop + 3f,
                    832f,
                    footerHeight,
                    $"{VisibilityShortcut} 隐藏 / 恢复  ·  离开结算自动关闭"
                    + (_bodyOverflow > 0 ? " · 正文滚轮查看" : ""),
                    _small,
                    Muted);

                // On the recommendation and related tabs, the wheel scrolls the body when the
                // pointer is over the body column and there is overflow; otherwise it steps
                // through recommendations with wraparound. For example, with 3 items at index 2,
                // scrolling down selects index 0.
                if (_tab == 1 || _tab == 3)
                {
                    if (recommendationCount > 0 && evt != null
                        && evt.type == EventType.ScrollWheel && rect.Contains(evt.mousePosition))
                    {
                        int direction = evt.delta.y > 0f ? 1 : -1;
                        if (evt.mousePosition.x >= rect.x + BodyX * _scale && _bodyOverflow > 0)
                        {
                            _bodyScroll = Math.Clamp(
                                _bodyScroll + direction, 0, _bodyOverflow);
                        }
                        else
                        {
                            SelectRecommendation(_recommendation + direction, recommendationCount);
                        }
                        evt.Use();
                    }
                }
                // Swallows any remaining mouse down, up or wheel event inside the panel so that UI
                // underneath does not react to it.
                Consume(rect);
            }
            finally
            {
                // A left release always ends with captures cleared, whether or not a control took
                // it.
                if (pointerUp) ReleaseInput();
                GUI.enabled = oldEnabled;
                GUI.color = oldColor;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// The heading turns mint once either an offset or a direction estimate exists, and gold
        /// while neither does.
        /// </summary>
        private static void DrawTiming()
        {
            Text(
                14f,
                50f,
                StatsWidth,
                29f,
                _report.TimingTitle ?? "正在整理有效判定",
                _heading,
                (_report.HasOffsetEstimate || _report.HasDirectionEstimate) ? Mint : Gold);
            if (_report.HasOffsetEstimate)
            {
                Text(14f, 81f, StatsWidth, 29f, $"{Signed(_report.OffsetMs)} ms", _title, Cyan);
            }
            else
            {
                Text(
                    14f,
                    81f,
                    StatsWidth,
                    26f,
                    _report.ObservedNotes == 0
                        ? "本局未采集判定"
                        : $"Early {_report.EarlyCount}  /  Late {_report.LateCount}",
                    _text,
                    Ink);
            }
            // For example, Early 3 and Late 9 give 12 direction samples and Late 9*100/12 = 75%.
            // Invariant formatting keeps the number format the same under any culture.
            int directionCount = _report.EarlyCount + _report.LateCount;
            string meta = directionCount > 0
                ? FormattableString.Invariant(
                    $"Late 占 {_report.LateCount * 100d / directionCount:0}%  ·  {directionCount} 次早晚判定")
                : $"有效早晚样本 {_report.TimingSamples} 次";
            // Coverage appears only when part of the observed notes was left out; for example,
            // 0.923 shows as 92.3%.
            string coverage = _report.CaptureCoverage < 1d && _report.ObservedNotes > 0
                ? FormattableString.Invariant(
                    $"有效覆盖 {_report.CaptureCoverage * 100d:0.0}%  ·  排除 {_report.ExcludedCaptureNotes} 枚")
                : null;
            // English draws fixed single rows; other languages go through DrawStatsBlock, which
            // wraps the text and shrinks it to fit above the footer.
            if (LocalText.Language == UiLanguage.English)
            {
                Text(14f, 115f, StatsWidth, 22f, meta, _small, Muted);
                if (coverage != null)
                    Text(14f, 145f, StatsWidth, 22f, coverage, _small, Muted);
            }
            else
            {
                DrawStatsBlock(115f, coverage == null
                    ? new[] { (meta, Muted) }
                    : new[] { (meta, Muted), (coverage, Muted) });
            }
            // The body prefers TimingDisplay, then TimingEvidence, then Summary; a null result
            // draws an empty body.
            string evidenceSource = !string.IsNullOrEmpty(_report.TimingDisplay)
                ? _report.TimingDisplay
                : (_report.TimingEvidence ?? _report.Summary);
            DrawBody(evidenceSource, BodyWidth);
        }

        /// <summary>
        /// With no recommendations it shows fixed advice, limited to four wrapped lines. Otherwise
        /// it shows the selected item with previous and next buttons, its range, a detail table and
        /// its evidence text.
        /// </summary>
        private static void DrawRecommendations(int count)
        {
            if (count == 0)
            {
                Text(14f, 50f, 832f, 29f, "本曲暂无足够证据的薄弱配置", _strong, Mint);
                DrawLines(
                    14f,
                    81f,
                    832f,
                    4,
                    "建议：继续正常游玩；优先留意反复出错的片段，偶尔一次失误可以先复打确认。",
                    _text,
                    Ink);
                return;
            }

            // The stored index is wrapped against the current count, so a shorter list never
            // causes an out-of-range access.
            _recommendation = ClampIndex(_recommendation, count);
            bool previousEnabled = GUI.enabled;
            // With a single item both step buttons are drawn dimmed and disabled; the previous
            // enabled state is restored right after.
            GUI.enabled = count > 1;
            if (Button(776f, 50f, 70f, 32f, "上一段", Muted))
                SelectRecommendation(_recommendation - 1, count);
            if (Button(776f, 135f, 70f, 32f, "下一段", Mint))
                SelectRecommendation(_recommendation + 1, count);
            GUI.enabled = previousEnabled;

            CoachingRecommendation item = _report.Recommendations[_recommendation];
            Text(
                14f,
                50f,
                StatsWidth,
                29f,
                (item.Label ?? "待练习配置").Replace("含 Flick 混合段", "Flick 混合段"),
                _heading,
                Mint);
            Text(776f, 94f, 70f, 25f, $"{_recommendation + 1} / {count}", _text, Muted);
            Text(
                14f,
                81f,
                StatsWidth,
                28f,
                $"{Time(item.Start)} — {Time(item.End)}",
                _strong,
                Ink);
            CoachingPatternDetail detail = item.Configuration;
            if (detail != null)
            {
                const float TableY = 111f;
                string focus = "失误：" + Time(detail.FocusTime);
                // A span over 0.04 s adds an end time. For example, 65.2 to 67.84 rounds the end
                // to 67.8; both lie in minute 1, so the text becomes 01:05.2–07.8. If the minutes
                // differed, the full Time of the end would be added instead.
                if (detail.FocusEnd - detail.FocusTime > 0.04)
                {
                    double end = Math.Round(detail.FocusEnd, 1, MidpointRounding.AwayFromZero);
                    focus += (int)(detail.FocusTime / 60d) == (int)(end / 60d)
                        ? "–" + (end % 60d).ToString(
                            "00.0", System.Globalization.CultureInfo.InvariantCulture)
                        : "–" + Time(detail.FocusEnd);
                }
                // With a span, the position moves into the third row before the issue; without
                // one, it joins the focus row.
                bool hasMiss = detail.FocusEnd - detail.FocusTime > 0.04;
                if (!hasMiss)
                    focus += " · " + detail.FocusPosition;
                string place = (hasMiss ? detail.FocusPosition + " " : "") + detail.Issue;
                DrawStatsBlock(TableY, new[]
                {
                    (detail.Sequence, Muted),
                    (focus, Pink),
                    (place, Gold)
                });
            }
            else
            {
                Text(14f, 117f, StatsWidth, 22f, "建议练习区间", _small, Muted);
            }
            // Missing evidence is generated once and stored back on the item, so later frames
            // reuse it.
            if (string.IsNullOrEmpty(item.Evidence))
                item.Evidence = CoachingAnalysis.RecommendationText(item, false);
            DrawBody(item.Evidence, RecommendationWidth);
        }

        /// <summary>
        /// Draws colored rows of small text from top downward, wrapped to the stats column. Outside
        /// English, the shared _small font shrinks one point at a time, to no less than 8, until
        /// every wrapped line plus the gaps fits between top and the footer. Both sides of that
        /// test are in pixels. The font size is restored at the end, so other users of _small see
        /// no change.
        /// </summary>
        private static void DrawStatsBlock(
            float top,
            (string Text, Color Color)[] fields)
        {
            int originalSize = _small.fontSize;
            float gap = LocalText.Language == UiLanguage.English ? 3f : 1f;
            if (LocalText.Language != UiLanguage.English)
            {
                while (_small.fontSize > 8)
                {
                    int lines = 0;
                    foreach (var field in fields)
                        lines += WrapLines(field.Text, StatsWidth, 0, _small).Length;
                    if (lines * LineBox(_small) + (fields.Length - 1) * gap * _scale
                        <= (_footerTop - top - 3f) * _scale)
                        break;
                    _small.fontSize--;
                }
            }

            float y = top;
            // Row height in design units, from the font size the loop above settled on.
            float lineHeight = LineBox(_small) / _scale;
            foreach (var field in fields)
            {
                foreach (string part in WrapLines(field.Text, StatsWidth, 0, _small))
                {
                    // TextRaw is used because WrapLines has already translated the text.
                    TextRaw(14f, y, StatsWidth, lineHeight, part, _small, field.Color);
                    y += lineHeight;
                }
                y += gap;
            }
            _small.fontSize = originalSize;
        }

        /// <summary>
        /// Any change of selection starts the new item's body at its top; the index wraps past
        /// either end.
        /// </summary>
        private static void SelectRecommendation(int index, int count)
        {
            _bodyScroll = 0;
            _recommendation = ClampIndex(index, count);
        }

        /// <summary>
        /// Shares the selected index with the recommendation tab, so both show the same item. The
        /// heading prefers the configuration's display name, then its name, then the item label.
        /// Without related charts, the body shows the library status instead.
        /// </summary>
        private static void DrawRelated(int count)
        {
            if (count == 0)
            {
                DrawBody("本曲暂无足够证据的薄弱配置", BodyWidth);
                return;
            }
            _recommendation = ClampIndex(_recommendation, count);
            CoachingRecommendation item = _report.Recommendations[_recommendation];
            Text(
                14f,
                50f,
                StatsWidth,
                29f,
                (string.IsNullOrEmpty(item.Configuration?.DisplayName)
                    ? item.Configuration?.Name
                    : item.Configuration.DisplayName) ?? item.Label,
                _heading,
                Mint);
            Text(
                14f,
                83f,
                StatsWidth,
                26f,
                $"{Time(item.Start)} — {Time(item.End)}",
                _strong,
                Ink);
            DrawStatsBlock(
                117f,
                new[] { ("推荐难度不高于本谱面", Muted), ("片段只练标注区间", Muted) });
            bool previousEnabled = GUI.enabled;
            GUI.enabled = count > 1;
            if (Button(776f, 50f, 70f, 32f, "上一段", Muted))
                SelectRecommendation(_recommendation - 1, count);
            if (Button(776f, 135f, 70f, 32f, "下一段", Mint))
                SelectRecommendation(_recommendation + 1, count);
            GUI.enabled = previousEnabled;
            Text(776f, 94f, 70f, 25f, $"{_recommendation + 1} / {count}", _text, Muted);
            if (item.RelatedCharts.Count == 0)
            {
                DrawBody(_report.LibraryStatus, RecommendationWidth);
                return;
            }
            DrawBody(RelatedText(item), RecommendationWidth);
        }

        /// <summary>
        /// Builds the related-charts body: each chart starts on its own line after the first and
        /// takes at least two lines, with optional reason, shared and practice lines appended.
        /// </summary>
        internal static string RelatedText(CoachingRecommendation item)
        {
            var builder = new StringBuilder();
            foreach (CoachingCrossChart related in item.RelatedCharts)
            {
                if (builder.Length > 0) builder.Append("\n");
                // Known difficulty names become short tags; any other value is shown unchanged.
                string difficulty = related.Difficulty switch
                {
                    "Minimal" => "MIN",
                    "Evolved" => "EVO",
                    "Ultimate" => "ULT",
                    "Forbidden" => "FBD",
                    _ => related.Difficulty
                };
                builder
                    .Append(LocalText.T(related.Advanced ? "进阶练习" : "基础练习"))
                    .Append(" · ")
                    .Append(LocalText.T(
                        related.Scope == CoachingPracticeScope.WholeChart
                            ? "整曲练习" : "片段练习"))
                    .Append(" · ")
                    .Append(related.Title)
                    .Append("\n")
                    .Append(difficulty)
                    .Append(' ')
                    .Append(LocalText.T(related.UsesGameLevel ? "游戏等级 " : "定数 "))
                    .Append(related.Constant.ToString(
                        related.UsesGameLevel ? "0" : "0.0",
                        System.Globalization.CultureInfo.InvariantCulture));
                builder.Append(" · ")
                    .Append(Time(related.Start))
                    .Append("–")
                    .Append(Time(related.End));
                // The pack, reason, shared and practice parts are added only when they are not
                // empty.
                if (related.Pack.Length > 0)
                    builder.Append(" · DLC");
                if (related.Reason.Length > 0)
                    builder.Append('\n').Append(LocalText.T(related.Reason));
                if (related.Shared.Length > 0)
                    builder.Append('\n').Append(LocalText.T(related.Shared));
                if (related.Practice.Length > 0)
                    builder.Append('\n').Append(LocalText.T(related.Practice));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Shows the short-miss count, the memory status, an optional button to keep this play out
        /// of long-term memory, and explanatory body text.
        /// </summary>
        private static void DrawTransient()
        {
            Text(
                14f,
                50f,
                StatsWidth,
                29f,
                $"短暂失误  {_report.TransientEvents} 个",
                _strong,
                Gold);
            Text(14f, 81f, StatsWidth, 22f, "先复打，再确认原因", _text, Ink);
            // An excluded play is checked first, then whether memory was updated; the line is mint
            // only when it was.
            Text(
                14f,
                109f,
                StatsWidth,
                20f,
                _report.MemoryExcluded
                    ? "本局已排除长期记忆"
                    : _report.Learned
                        ? $"记忆已更新 · {_report.HistoryPatterns} 类配置"
                        : "本局未更新正常游玩记忆",
                _small,
                _report.Learned ? Mint : Muted);
            // Short-circuit order means the callback runs only on a click, and only while the
            // report is not already excluded.
            if (_excludeMemory != null
                && !_report.MemoryExcluded
                && Button(14f, 150f, StatsWidth, 30f, "本局不计入长期记忆", Gold)
                && _excludeMemory(_report))
            {
                Lines.Clear();
                Measurements.Clear();
            }
            // SideErrors is appended after the fixed explanation on its own line.
            DrawBody(
                (_report.TransientEvents > 0
                    ? "有些失误集中在短时间内，之后又恢复。先复打这些片段；如果同类配置反复出错，再重点练习。"
                    : "本局没有发现明显的短暂失误串，先练推荐片段即可。")
                + "判定不能区分走神、紧张或手误。后续同类配置打得更稳时，推荐优先级会下降。\n"
                + _report.SideErrors,
                BodyWidth);
        }

        /// <summary>
        /// Shows as many wrapped lines as fit from the body top down to the footer, starting at the
        /// scroll line. For example, a 27-unit line height with 211 units of room gives capacity 7;
        /// ten lines then give overflow 3, and the scroll range becomes 0 to 3. Capacity is at
        /// least 1.
        /// </summary>
        private static void DrawBody(string value, float width)
        {
            string[] lines = WrapLines(value, width, 0, _text);
            float height = LineBox(_text) / _scale;
            int capacity = Math.Max(1, (int)((_footerTop - 49f) / height));
            _bodyOverflow = Math.Max(0, lines.Length - capacity);
            _bodyScroll = Math.Clamp(_bodyScroll, 0, _bodyOverflow);
            for (int i = 0; i < Math.Min(capacity, lines.Length - _bodyScroll); i++)
            {
                TextRaw(BodyX, 45f + i * height, width, height, lines[i + _bodyScroll], _text, Ink);
            }
        }

        /// <summary>
        /// A control id is requested on every event so the IMGUI id sequence stays the same across
        /// events. A left press inside the header starts the drag and records the grab offset. Each
        /// drag event tests the whole panel at the new position and keeps that position only if
        /// CoachingLayout.IsFree accepts it; otherwise the last accepted position stays. The drag
        /// ends through ReleaseInput on the left release.
        /// </summary>
        private static void DragHeader(Rect hit, HudArea[] protectedAreas)
        {
            Event evt = Event.current;
            if (evt == null) return;
            int control = GUIUtility.GetControlID(FocusType.Passive, hit);
            if (evt.type == EventType.MouseDown
                && evt.button == 0
                && hit.Contains(evt.mousePosition))
            {
                _dragging = true;
                _dragControl = control;
                GUIUtility.hotControl = control;
                _grabX = evt.mousePosition.x - _layout.Area.Left;
                _grabY = evt.mousePosition.y - _layout.Area.Top;
                evt.Use();
            }
            if (_dragging && evt.type == EventType.MouseDrag)
            {
                float x = evt.mousePosition.x - _grabX;
                float y = evt.mousePosition.y - _grabY;
                HudArea candidate = new HudArea(
                    x,
                    y,
                    x + CoachingLayout.Width * _scale,
                    y + CoachingLayout.Height * _scale);
                if (CoachingLayout.IsFree(
                        candidate,
                        Screen.width,
                        Screen.height,
                        protectedAreas))
                {
                    _preferredX = x;
                    _preferredY = y;
                    // Zeroing the key makes the next Draw rebuild the layout at the new preferred
                    // position.
                    _layoutKey = 0;
                }
                evt.Use();
            }
        }

        /// <summary>
        /// Mixes screen size, collapse state and every protected-area edge with a 397 multiplier.
        /// Multiplication binds tighter than XOR here. The preferred position is not part of the
        /// key, so drag code zeroes _layoutKey instead.
        /// </summary>
        private static int GeometryKey(HudArea[] protectedAreas)
        {
            int key = Screen.width * 397 ^ Screen.height ^ (_collapsed ? 1 : 0);
            if (protectedAreas != null)
            {
                foreach (HudArea area in protectedAreas)
                {
                    key = key * 397 ^ area.Left.GetHashCode();
                    key = key * 397 ^ area.Top.GetHashCode();
                    key = key * 397 ^ area.Right.GetHashCode();
                    key = key * 397 ^ area.Bottom.GetHashCode();
                }
            }
            // Zero is reserved as the rebuild-now marker, so a real key of 0 becomes 1.
            return key == 0 ? 1 : key;
        }

        /// <summary>
        /// Styles depend only on the scale, measured to thousandths. When the scale changes, every
        /// style is rebuilt and both caches are dropped, since all font sizes change. The dynamic
        /// font is attempted once; if creation throws, the styles use a null font.
        /// </summary>
        private static void EnsureStyles()
        {
            int key = (int)(_scale * 1000f);
            if (key == _fontKey) return;
            _fontKey = key;
            Lines.Clear();
            Measurements.Clear();
            if (!_fontTried)
            {
                _fontTried = true;
                try
                {
                    _font = new Font();
                    Font.Internal_CreateDynamicFont(
                        _font,
                        new Il2CppStringArray(
                            new[] { "Bahnschrift", "Microsoft YaHei", "Yu Gothic UI", "Arial" }),
                        18);
                }
                catch { _font = null; }
            }
            _text = Style(20f, false);
            _small = Style(15f, false);
            _title = Style(26f, true);
            _strong = Style(22f, true);
            _heading = Style(20f, true);
            _button = Style(17f, false);
            _button.alignment = TextAnchor.MiddleCenter;
            // The texture style and white texture are kept across rebuilds; Fill tints this one
            // style.
            if (_texture == null) _texture = new GUIStyle();
            if (_white == null) _white = Texture2D.whiteTexture;
            _texture.normal.background = _white;
        }

        /// <summary>
        /// Font sizes have a floor of 10 for sizes below 20 and 12 otherwise. For example, at scale
        /// 0.6 a size of 15 gives 9, which is raised to 10, while 26 gives 16. Text is white so
        /// GUI.color alone sets its tint.
        /// </summary>
        private static GUIStyle Style(float size, bool bold) =>
            new GUIStyle
            {
                font = _font,
                fontSize = Math.Max(size < 20f ? 10 : 12, Mathf.RoundToInt(size * _scale)),
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                clipping = TextClipping.Clip,
                wordWrap = false,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(0, 0, 0, 0),
                normal = { textColor = Color.white }
            };

        /// <summary>
        /// Paints the dark background, four border strips at least one pixel thick, an accent strip
        /// at the top left and a violet strip at the bottom right.
        /// </summary>
        private static void Surface(Rect rect, Color accent)
        {
            Fill(rect, new Color(0.014f, 0.027f, 0.044f, 0.96f));
            float stroke = Math.Max(1f, _scale * 0.8f);
            Color border = new Color(0.31f, 0.52f, 0.62f, 0.65f);
            Fill(new Rect(rect.x, rect.y, rect.width, stroke), border);
            Fill(new Rect(rect.x, rect.yMax - stroke, rect.width, stroke), border);
            Fill(new Rect(rect.x, rect.y, stroke, rect.height), border);
            Fill(new Rect(rect.xMax - stroke, rect.y, stroke, rect.height), border);
            Fill(new Rect(rect.x + 12f * _scale, rect.y, 76f * _scale, 2f * _scale), accent);
            Fill(
                new Rect(rect.xMax - 49f * _scale, rect.yMax - 2f * _scale, 36f * _scale, 2f * _scale),
                new Color(0.63f, 0.48f, 0.94f, 1f));
        }

        private static bool Button(
            float x,
            float y,
            float w,
            float h,
            string label,
            Color accent)
        {
            Rect r = R(x, y, w, h);
            Event evt = Event.current;
            bool hot = evt != null && r.Contains(evt.mousePosition);
            // The id comes from the design position and the label hash, masked to be non-negative.
            // 0 becomes 1 because a Captured value of 0 means no capture.
            int id = ((int)x * 397 ^ (int)y * 397 ^ label.GetHashCode()) & int.MaxValue;
            if (id == 0) id = 1;
            int controlId = GUIUtility.GetControlID(FocusType.Passive, r);
            // Read before Handle, because handling a release can change Captured, and the release
            // branch below needs the owner as it was before.
            int oldOwner = Clicks.Captured;
            bool down = evt != null
                && evt.type == EventType.MouseDown
                && evt.button == 0;
            bool up = evt != null
                && evt.type == EventType.MouseUp
                && evt.button == 0;
            bool clicked = Clicks.Handle(id, down, up, GUI.enabled, hot);
            // The button that takes the press also takes IMGUI hotControl and uses the event, so
            // no other control receives it.
            if (down && Clicks.Captured == id)
            {
                _buttonControl = controlId;
                GUIUtility.hotControl = controlId;
                evt.Use();
            }
            // On release, hotControl is cleared only if this panel still owns it.
            if (up && oldOwner == id)
            {
                if (GUIUtility.hotControl == _buttonControl)
                    GUIUtility.hotControl = 0;
                _buttonControl = 0;
                evt.Use();
            }
            // Fill alpha is 0.13 when enabled and hovered, 0.07 when enabled, and 0.025 when
            // disabled; the label falls back to the muted color when disabled.
            Fill(
                r,
                new Color(
                    accent.r,
                    accent.g,
                    accent.b,
                    GUI.enabled ? (hot ? 0.13f : 0.07f) : 0.025f));
            Fill(
                new Rect(r.x, r.yMax - _scale, r.width, _scale),
                new Color(accent.r, accent.g, accent.b, GUI.enabled ? 0.50f : 0.18f));
            Text(x, y, w, h, label, _button, GUI.enabled ? accent : Muted);
            return clicked;
        }

        /// <summary>
        /// Translates the value and then draws it; callers holding text that is already translated
        /// use TextRaw directly.
        /// </summary>
        private static void Text(
            float x,
            float y,
            float w,
            float h,
            string value,
            GUIStyle style,
            Color color)
        {
            TextRaw(x, y, w, h, LocalText.T(value), style, color);
        }

        /// <summary>
        /// Draws only on Repaint. It shrinks the style's font until the text fits the box width
        /// minus 3 pixels, down to a floor of max(8, 12×scale), and restores the size afterwards
        /// because the styles are shared.
        /// </summary>
        private static void TextRaw(
            float x,
            float y,
            float w,
            float h,
            string value,
            GUIStyle style,
            Color color)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = color;
            int oldSize = style.fontSize;
            while (style.fontSize > Math.Max(8, (int)(12f * _scale))
                   && Measure(value ?? "", style).x > w * _scale - 3f)
            {
                style.fontSize--;
            }
            Rect rect = R(x, y, w, h);
            // The rectangle grows to the measured text height plus one pixel so the clipping style
            // does not cut off the glyphs.
            rect.height = Math.Max(rect.height, Measure(value ?? "", style).y + 1f);
            GUI.Label(rect, value ?? "", style);
            GUI.color = old;
            style.fontSize = oldSize;
        }

        /// <summary>
        /// Draws up to maximum wrapped lines. Outside English, the font shrinks, down to a floor of
        /// max(8, 14×scale), until the lines fit above the footer, and the text is wrapped again at
        /// each size.
        /// </summary>
        private static void DrawLines(
            float x,
            float y,
            float w,
            int maximum,
            string value,
            GUIStyle style,
            Color color)
        {
            int originalSize = style.fontSize;
            string[] lines = WrapLines(value, w, maximum, style);
            if (LocalText.Language != UiLanguage.English)
            {
                while (lines.Length * LineBox(style) > (_footerTop - y - 3f) * _scale
                       && style.fontSize > Math.Max(8, (int)(14f * _scale)))
                {
                    style.fontSize--;
                    lines = WrapLines(value, w, maximum, style);
                }
            }
            float height = LineBox(style) / _scale;
            for (int i = 0; i < lines.Length; i++)
                TextRaw(x, y + i * height, w, height, lines[i], style, color);
            style.fontSize = originalSize;
        }

        /// <summary>
        /// Splits translated text into lines no wider than the box in pixels, one paragraph per
        /// newline, and caches the result. Each line is the longest prefix that a binary search
        /// finds fitting, and at least one character is always taken so the loop always advances. A
        /// positive maximum stops after that many lines, with no marker for the dropped text.
        /// </summary>
        private static string[] WrapLines(
            string value,
            float w,
            int maximum,
            GUIStyle style)
        {
            if (string.IsNullOrEmpty(value)) return Array.Empty<string>();
            value = LocalText.T(value);
            // For example, a 588-unit width at scale 1.5 gives floor(882 - 3) = 879 pixels.
            int pixels = Math.Max(1, (int)Math.Floor(w * _scale - 3f));
            var key = (value, pixels, style.fontSize * 64 + (int)style.fontStyle * 16 + maximum);
            if (!Lines.TryGetValue(key, out string[] cached))
            {
                var lines = new List<string>();
                string[] paragraphs = value.Split('\n');
                foreach (string paragraph in paragraphs)
                {
                    int cursor = 0;
                    while (cursor < paragraph.Length)
                    {
                        int low = 1, high = paragraph.Length - cursor, fit = 1;
                        while (low <= high)
                        {
                            int middle = (low + high) / 2;
                            if (Measure(paragraph.Substring(cursor, middle), style).x <= pixels)
                            {
                                fit = middle;
                                low = middle + 1;
                            }
                            else high = middle - 1;
                        }
                        int breakAt = cursor + fit;
                        // Moves the break back one character so a surrogate pair is not split
                        // across lines.
                        if (breakAt < paragraph.Length
                            && char.IsHighSurrogate(paragraph[breakAt - 1])
                            && char.IsLowSurrogate(paragraph[breakAt])
                            && fit > 1)
                        {
                            fit--;
                            breakAt--;
                        }
                        // When the break falls inside an ASCII word or number, the whole word
                        // moves to the next line, unless it starts the line, in which case it is
                        // split. '.' counts as a word character, so 1.5 stays together.
                        if (breakAt < paragraph.Length
                            && IsLatinWord(paragraph[breakAt - 1])
                            && IsLatinWord(paragraph[breakAt]))
                        {
                            int wordStart = breakAt;
                            while (wordStart > cursor && IsLatinWord(paragraph[wordStart - 1]))
                                wordStart--;
                            if (wordStart > cursor)
                            {
                                fit = wordStart - cursor;
                                breakAt = wordStart;
                            }
                        }
                        // A closing punctuation mark must not start a line. The break moves back
                        // until the character before it is not part of an ASCII word and the
                        // character at it is not punctuation, so the mark carries the preceding
                        // CJK character, or the whole preceding word, onto the next line with it.
                        // The break is kept as it is if backing up would leave the line empty.
                        if (breakAt < paragraph.Length
                            && "，。；：、！？）》】.,;:!?%)]}".IndexOf(paragraph[breakAt]) >= 0
                            && fit > 1)
                        {
                            int removeFrom = breakAt - 1;
                            while (removeFrom > cursor
                                   && (IsLatinWord(paragraph[removeFrom - 1])
                                       || "，。；：、！？）》】.,;:!?%)]}"
                                           .IndexOf(paragraph[removeFrom]) >= 0))
                            {
                                removeFrom--;
                            }
                            if (removeFrom > cursor) fit = removeFrom - cursor;
                        }
                        lines.Add(paragraph.Substring(cursor, fit));
                        cursor += fit;
                        if (maximum > 0 && lines.Count >= maximum) break;
                    }
                    if (maximum > 0 && lines.Count >= maximum) break;
                }
                cached = lines.ToArray();
                if (Lines.Count >= 1024) Lines.Clear();
                Lines[key] = cached;
            }
            return cached;
        }

        private static bool IsLatinWord(char c) =>
            c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '.');

        /// <summary>
        /// Falls back to an estimate if CalcSize throws: 0.8×size per ASCII character and 1.1×size
        /// otherwise, with a height of 1.3×size. For example, size 20 with two ASCII letters and
        /// one CJK character gives 54 by 26. One GUIContent is reused for every call.
        /// </summary>
        private static Vector2 Measure(string value, GUIStyle style)
        {
            var key = (value, style.fontSize, (int)style.fontStyle);
            if (Measurements.TryGetValue(key, out Vector2 cached)) return cached;
            _measure ??= new GUIContent();
            _measure.text = value;
            try { cached = style.CalcSize(_measure); }
            catch
            {
                double width = 0;
                foreach (char character in value) width += style.fontSize * (character < 128 ? 0.8 : 1.1);
                cached = new Vector2((float)width, style.fontSize * 1.3f);
            }
            if (Measurements.Count >= 4096) Measurements.Clear();
            Measurements[key] = cached;
            return cached;
        }

        /// <summary>
        /// Pixel row height: the largest of font size + 1, the style's line height and the measured
        /// height of a sample with a CJK character, a capital and descenders, plus one pixel.
        /// </summary>
        private static float LineBox(GUIStyle style) =>
            Math.Max(style.fontSize + 1, Math.Max(style.lineHeight, Measure("国Agj", style).y)) + 1f;

        /// <summary>
        /// Paints only on Repaint and skips empty rectangles; the color tints the shared white
        /// texture.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Event evt = Event.current;
            if (evt == null || evt.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f)
                return;
            Color old = GUI.color;
            GUI.color = color;
            _texture.Draw(rect, GUIContent.none, false, false, false, false);
            GUI.color = old;
        }

        /// <summary>
        /// Maps design units relative to the panel's top-left corner to screen pixels; for example,
        /// at scale 1.5, x = 14 lands 21 pixels right of the panel's left edge.
        /// </summary>
        private static Rect R(float x, float y, float w, float h) =>
            new Rect(
                _layout.Area.Left + x * _scale,
                _layout.Area.Top + y * _scale,
                w * _scale,
                h * _scale);

        private static void Consume(Rect rect)
        {
            Event evt = Event.current;
            if (evt != null && rect.Contains(evt.mousePosition)
                && (evt.type == EventType.MouseDown
                    || evt.type == EventType.MouseUp
                    || evt.type == EventType.ScrollWheel))
            {
                evt.Use();
            }
        }

        /// <summary>
        /// Clears hotControl only when this panel's drag or button owns it, so other controls keep
        /// their capture, and then drops the drag and button state.
        /// </summary>
        private static void ReleaseInput()
        {
            if ((_dragControl != 0 && GUIUtility.hotControl == _dragControl)
                || (_buttonControl != 0 && GUIUtility.hotControl == _buttonControl))
            {
                GUIUtility.hotControl = 0;
            }
            _dragControl = _buttonControl = 0;
            _dragging = false;
            Clicks.Cancel();
        }

        /// <summary>
        /// Wraps in both directions: with count 3, -1 gives 2 and 3 gives 0. A count of 0 gives 0.
        /// </summary>
        private static int ClampIndex(int value, int count)
        {
            if (count == 0) return 0;
            return ((value % count) + count) % count;
        }

        private static double Clamp(double value, double min, double max)
        {
            // NaN and both infinities map to min, not to the nearer bound.
            if (!double.IsFinite(value)) return min;
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Always shows a sign on non-zero values: 12.34 gives +12.3, -3.5 gives -3.5 and 0 gives
        /// 0.0.
        /// </summary>
        private static string Signed(double value) =>
            value.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats seconds as mm:ss.s; for example, 125.34 gives "02:05.3" and 119.97 "02:00.0".
        /// Values are held to 0 through 10 hours and rounded to tenths first, so minutes never go
        /// negative and seconds never show 60.
        /// </summary>
        private static string Time(double seconds)
        {
            // Non-finite input becomes 0 and shows as 00:00.0. The minute field takes three digits
            // from 100 minutes up, so 6000 s shows as 100:00.0.
            seconds = Math.Round(Clamp(seconds, 0d, 36000d), 1, MidpointRounding.AwayFromZero);
            return ((int)seconds / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + ":"
                + (seconds % 60d).ToString("00.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
