/*
 * Rasterises practice notes into packed 32-bit pixel buffers laid out as a six-column highway. It
 * does this in one of two ways: over a whole pattern, where Build spreads rows across the duration
 * and can map times through a MusicalTimeline, or over a window, where BuildRange and RenderRange
 * use a fixed number of rows per second counted from an origin. Both paths make four passes over
 * the notes so that later layers composite over earlier ones. Bodies become per-row ribbons whose
 * edges move from the start lane and width to the end lane and width. PaintRibbonRow supersamples
 * each row and blends it with Over, while heads are short bars drawn through Rect, and Flick heads
 * add a tapering sweep.
 */
namespace InFalsusPractice;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Rasterises a pattern's notes onto the highway projection as packed RGBA pixels. Row 0 is
/// time 0. Floor notes are drawn before sky notes; within each, bodies are drawn first and heads above.
/// Floor and Air notes are clipped to the centre four of the six columns.</summary>
public static class ProjectionRaster
{
    /// <summary>
    /// Fraction by which the far edge of a directional flick sweep closes in at full progress: r =
    /// 1 - 0.82 * t^(1/4), so at t = 1 it meets the near edge at 0.18.
    /// </summary>
    private const float Spread = 0.82f;
    /// <summary>
    /// Fourth root with negative input treated as 0, so it rises steeply near 0 and flattens later;
    /// for example 0.5 gives about 0.84.
    /// </summary>
    private static float Power(float value) => MathF.Sqrt(MathF.Sqrt(MathF.Max(0f, value)));

    /// <summary>
    /// Maps a display position p to row p / displayDuration * (height - 1), so time 0 lands on row
    /// 0 and the full duration lands on the last row. The checked product throws on overflow
    /// instead of allocating a wrong size. A duration of zero or less returns an all-zero buffer.
    /// </summary>
    public static uint[] Build(IReadOnlyList<PracticeNote> notes, double duration, int width, int height, CancellationToken cancellation = default, MusicalTimeline? timing = null)
    {
        cancellation.ThrowIfCancellationRequested();
        var pixels = new uint[checked(width * height)];
        if (duration <= 0) return pixels;
        // Bit 0 of pass selects bodies on even passes and heads on odd ones, and passes 2 and 3
        // select sky notes, giving floor bodies, floor heads, sky bodies, sky heads.
        for (var pass = 0; pass < 4; pass++)
        {
            var body = (pass & 1) == 0;
            var sky = pass >= 2;
            for (var i = 0; i < notes.Count; i++)
            {
                // Cancellation is polled once every 64 notes to keep the loop cheap.
                if ((i & 63) == 0) cancellation.ThrowIfCancellationRequested();
                var note = notes[i];
                // Bodies of zero or negative length are skipped; otherwise Draw would divide by
                // End - Start when it computes row progress.
                if ((note.Kind == PracticeNoteKind.Sky) != sky || (body && note.End <= note.Start)) continue;
                Draw(pixels, width, height, note, duration, body, cancellation, timing);
            }
        }
        return pixels;
    }

    internal static float CurveProgress(SkyEdgeCurve curve, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        if (t == 0f || t == 1f) return t;
        return curve switch { SkyEdgeCurve.SineIn => 1f - MathF.Cos(t * MathF.PI * 0.5f), SkyEdgeCurve.SineOut => MathF.Sin(t * MathF.PI * 0.5f), _ => t };
    }

    private static void Draw(uint[] pixels, int width, int height, PracticeNote note, double duration, bool body, CancellationToken cancellation, MusicalTimeline? timing)
    {
        // A note lying entirely before 0 or after the duration draws nothing.
        if (note.Start > duration || note.End < 0) return;
        // Each column is width / 6 pixels wide. For example, at width 600 a note on lane 2 with
        // width 1 has its centre at 250, halfW 50 and left edge 200. Widths are held to 0.1 to 6
        // columns.
        var unit = width / 6f;
        var halfW = Math.Clamp(note.Width, 0.1f, 6f) * unit / 2f;
        // With a timeline, vertical placement uses display positions; without one, it uses raw
        // seconds.
        var displayDuration = timing?.DisplayPositionAt(duration) ?? duration;
        var startDisplay = timing?.DisplayPositionAt(Math.Clamp(note.Start, 0, duration)) ?? Math.Clamp(note.Start, 0, duration);
        var center = (note.Lane + 0.5f) * unit;
        var left = center - halfW;
        var y = (float)(startDisplay / displayDuration) * (height - 1);
        // For Floor and Air notes the horizontal clip is [unit, 5 * unit), which is [100, 500) at
        // width 600; other surfaces may use the full width.
        var surfaceLeft = note.Surface == PracticeNoteSurface.Floor || note.Surface == PracticeNoteSurface.Air ? unit : 0f;
        var surfaceRight = note.Surface == PracticeNoteSurface.Floor || note.Surface == PracticeNoteSurface.Air ? 5f * unit : width;
        var sky = note.Kind == PracticeNoteKind.Sky;
        var color = NotePalette.Rgba(body ? NotePalette.Body(note) : NotePalette.Head(note), 255);
        if (body)
        {
            var endDisplay = timing?.DisplayPositionAt(Math.Clamp(note.End, 0, duration)) ?? Math.Clamp(note.End, 0, duration);
            var endY = (float)(endDisplay / displayDuration) * (height - 1);
            var endHalf = Math.Clamp(note.EndWidth, 0.1f, 6f) * unit / 2f;
            var endCenter = (note.EndLane + 0.5f) * unit;
            var endLeft = endCenter - endHalf;
            // The body spans from the floor of the start row to the ceiling of the end row, and
            // always covers at least one row even when both ends round to the same row.
            var row0 = Math.Clamp((int)Math.Floor(y), 0, height - 1);
            var row1 = Math.Clamp((int)Math.Ceiling(endY), row0 + 1, height);
            for (var row = row0; row < row1; row++)
            {
                if ((row & 127) == 0) cancellation.ThrowIfCancellationRequested();
                // The top and bottom edges of each row are turned back into times (through
                // TimeAtDisplayPosition when a timeline is given) and expressed as fractions of
                // the note's length, so the edges follow time even where display spacing is not
                // linear.
                var t0 = (float)Math.Clamp(((timing?.TimeAtDisplayPosition(row * displayDuration / (height - 1)) ?? row * displayDuration / (height - 1)) - note.Start) / (note.End - note.Start), 0, 1);
                var t1 = (float)Math.Clamp(((timing?.TimeAtDisplayPosition((row + 1) * displayDuration / (height - 1)) ?? (row + 1) * displayDuration / (height - 1)) - note.Start) / (note.End - note.Start), 0, 1);
                // For non-sky bodies the left edge and the width both move linearly, from left and
                // 2 * halfW to endLeft and 2 * endHalf.
                var l0 = left + (endLeft - left) * t0;
                var l1 = left + (endLeft - left) * t1;
                var r0 = l0 + halfW * 2f + (endHalf - halfW) * 2f * t0;
                var r1 = l1 + halfW * 2f + (endHalf - halfW) * 2f * t1;
                // Sky bodies ease their two edges independently, each with its own curve; the
                // right edge runs from left + 2 * halfW to endLeft + 2 * endHalf.
                if (sky)
                {
                    l0 = left + (endLeft - left) * CurveProgress(note.LeftCurve, t0);
                    l1 = left + (endLeft - left) * CurveProgress(note.LeftCurve, t1);
                    r0 = left + halfW * 2f + (endLeft + endHalf * 2f - left - halfW * 2f) * CurveProgress(note.RightCurve, t0);
                    r1 = left + halfW * 2f + (endLeft + endHalf * 2f - left - halfW * 2f) * CurveProgress(note.RightCurve, t1);
                }
                PaintRibbonRow(pixels, width, height, row, l0, r0, l1, r1, color, surfaceLeft, surfaceRight, sky ? 0 : 1);
            }
            return;
        }
        // head marker: 3 rows either side for Tap and Hold, 1 for the rest
        var headX = left + 0.5f;
        // The bar is inset by half a pixel on each side and is never narrower than one pixel.
        var w = Math.Max(1f, halfW * 2f - 1f);
        var tolerance = note.Kind is PracticeNoteKind.Tap or PracticeNoteKind.Hold ? 3 : 1;
        // For a Tap at y = 100.0 this gives rows 97 to 102; at y = 100.4 it gives rows 97 to 103.
        // Rows outside the buffer are dropped by Rect.
        var headTop = (int)Math.Floor(y - tolerance);
        var headBottom = (int)Math.Ceiling(y + tolerance);
        for (var row = headTop; row < headBottom; row++)
        {
            // The first row is lightened 45% toward white. Alpha is then replaced: sky heads use
            // SkyHeadAlpha and are blended, while other heads are opaque and overwrite the pixels.
            var shade = row == headTop ? Tint(color, 0.45f) : color;
            shade = shade & 0xffffffu | ((sky ? NotePalette.SkyHeadAlpha : 255u) << 24);
            Rect(pixels, width, height, headX, row, w, 1, shade, surfaceLeft, surfaceRight, sky);
        }
        // Flick sweep: eighteen rows directly above the head marker.
        if (note.Kind == PracticeNoteKind.Flick) DrawFlickSweep(pixels, width, height, headX, headBottom, w, color, surfaceLeft, surfaceRight, note.RightFlick, note.FlickMirrorInvariant);
    }

    /// <summary>
    /// Draws 18 rows starting at row y. In neutral mode both edges close symmetrically to meet at
    /// 0.5. In directional mode the left edge creeps to 0.18 while the right edge falls quickly
    /// toward it; for example, at t = 0.5 the edges are 0.09 and about 0.31.
    /// </summary>
    private static void DrawFlickSweep(uint[] pixels, int width, int height, float x, int y, float w, uint color, float clipLeft, float clipRight, bool right, bool neutral)
    {
        for (var row = 0; row < 18; row++)
        {
            var t0 = row / 18f; var t1 = (row + 1) / 18f;
            float l0, r0, l1, r1;
            if (neutral) { l0 = 0.5f * t0; r0 = 1f - l0; l1 = 0.5f * t1; r1 = 1f - l1; }
            else
            {
                l0 = 0.18f * t0; r0 = 1 - Spread * Power(t0); l1 = 0.18f * t1; r1 = 1 - Spread * Power(t1);
                // A right flick mirrors the span about 0.5, so it converges toward 0.82 instead.
                if (right) { var swap = l0; l0 = 1f - r0; r0 = 1f - swap; swap = l1; l1 = 1f - r1; r1 = 1f - swap; }
            }
            PaintRibbonRow(pixels, width, height, y + row, x + w * l0, x + w * r0, x + w * l1, x + w * r1, color, clipLeft, clipRight, 2);
        }
    }

    // four-sample coverage of a row whose edges run from (left0, right0) to (left1, right1), clipped to
    // [clipLeft, clipRight) and composited source-over.
    // material: 0 sky body, 1 other bodies, 2 flick sweep.
    private static void PaintRibbonRow(uint[] pixels, int width, int height, int row, float left0, float right0, float left1, float right1, uint color, float clipLeft, float clipRight, int material)
    {
        // Rows outside the buffer are ignored, so callers may pass rows that are out of range.
        if (row < 0 || row >= height) return;
        // The pixel range covers the widest extent of the row's top and bottom edges, intersected
        // with the clip.
        var lo = Math.Max(Math.Min(left0, left1), clipLeft);
        var hi = Math.Min(Math.Max(right0, right1), clipRight);
        if (hi <= lo) return;
        var x0 = Math.Clamp((int)Math.Floor(lo), 0, width - 1);
        var x1 = Math.Clamp((int)Math.Ceiling(hi), x0 + 1, width);
        for (var x = x0; x < x1; x++)
        {
            var alpha = 0f; var red = 0f; var green = 0f; var blue = 0f;
            for (var sample = 0; sample < 4; sample++)
            {
                // The four samples sit at 0.125, 0.375, 0.625 and 0.875 down the row, and each one
                // interpolates its own edges.
                var p = (sample + 0.5f) / 4f;
                var l = left0 + (left1 - left0) * p;
                var r = right0 + (right1 - right0) * p;
                // Horizontal overlap, from 0 to 1, of pixel [x, x + 1) with the clipped span at
                // this sample.
                var visible = Math.Clamp(Math.Min(MathF.Min(r, clipRight), x + 1) - Math.Max(MathF.Max(l, clipLeft), x), 0, 1);
                if (visible <= 0 || r <= l) continue;
                // body is the pixel centre's position across the ribbon (0 to 1) and depth peaks
                // at 1 in the middle. edge is 1 within 0.3 px of the nearer edge and falls to 0 at
                // 1.3 px.
                var body = Math.Clamp((x + 0.5f - l) / (r - l), 0f, 1f);
                var dominantEdge = MathF.Min(x + 0.5f - l, r - x - 0.5f);
                var edge = Math.Clamp(1.3f - dominantEdge, 0f, 1f);
                var depth = 1f - Math.Abs(2f * body - 1f);
                float amplitude, tint;
                // Sky bodies base their strength on SkyBodyAlpha, scaled from 65% to 100% by
                // depth. Other bodies add brim, a thin highlight where |body - 0.5| < 1/13. Flick
                // sweeps tint their edges most strongly.
                if (material == 0) { amplitude = NotePalette.SkyBodyAlpha * (0.65f + 0.35f * depth) + edge * 62f; tint = edge * 0.26f; }
                else if (material == 1) { var brim = Math.Clamp(1f - Math.Abs(body - 0.5f) * 13f, 0f, 1f); amplitude = 125f + depth * 50f + edge * 60f; tint = brim * 0.42f + edge * 0.22f; }
                else { amplitude = 105f + depth * 65f + edge * 90f; tint = depth * 0.18f + edge * 0.55f; }
                // Each sample weights its tinted colour by visible coverage times strength. The
                // result is the weighted mean colour, with alpha equal to the mean of the four
                // sample strengths; four full samples of strength 200 give alpha 200.
                var value = visible * Math.Clamp(amplitude, 0f, 255f);
                var colored = Tint(color, tint);
                alpha += value; red += (colored & 0xffu) * value; green += (colored >> 8 & 0xffu) * value; blue += (colored >> 16 & 0xffu) * value;
            }
            if (alpha <= 0) continue;
            var source = (uint)(Math.Clamp((int)MathF.Round(red / alpha), 0, 255) | Math.Clamp((int)MathF.Round(green / alpha), 0, 255) << 8 | Math.Clamp((int)MathF.Round(blue / alpha), 0, 255) << 16 | Math.Clamp((int)MathF.Round(alpha * 0.25f), 0, 255) << 24);
            pixels[row * width + x] = Over(pixels[row * width + x], source);
        }
    }

    /// <summary>
    /// Moves each of the low three bytes toward 255 by the fraction light and keeps the top (alpha)
    /// byte. For example, a channel of 100 with light 0.45 becomes 100 + 69 = 169.
    /// </summary>
    private static uint Tint(uint color, float light)
    {
        var r = color & 0xffu; var g = color >> 8 & 0xffu; var b = color >> 16 & 0xffu;
        return r + (uint)((255 - r) * light) | (g + (uint)((255 - g) * light) << 8) | (b + (uint)((255 - b) * light) << 16) | (color & 0xff000000u);
    }

    // fractional coverage in [clipLeft, clipRight)
    private static void Rect(uint[] pixels, int width, int height, float x, float y, float w, float h, uint color, float clipLeft, float clipRight, bool blend = false)
    {
        // Covers whole pixels from the floor of the left edge to the ceiling of the right edge, at
        // least one pixel and one row. With blend false it overwrites; with blend true it
        // composites through Over.
        if (y + h <= 0 || y >= height) return;
        var lo = Math.Max(x, clipLeft);
        var hi = Math.Min(x + w, clipRight);
        if (hi <= lo) return;
        var x0 = Math.Clamp((int)Math.Floor(lo), 0, width - 1);
        var x1 = Math.Clamp((int)Math.Ceiling(hi), x0 + 1, width);
        var r0 = Math.Clamp((int)Math.Floor(y), 0, height - 1);
        var r1 = Math.Clamp((int)Math.Ceiling(y + h), r0 + 1, height);
        for (var row = r0; row < r1; row++)
        {
            var index = row * width + x0;
            if (!blend) Array.Fill(pixels, color, index, x1 - x0);
            else for (var pixel = index; pixel < row * width + x1; pixel++) pixels[pixel] = Over(pixels[pixel], color);
        }
    }

    private static uint Over(uint below, uint above)
    {
        var sourceAlpha = above >> 24; var targetAlpha = below >> 24;
        // If the destination is empty or the source is opaque, the source is returned unchanged;
        // if the source is fully transparent, the destination is kept.
        if (targetAlpha == 0 || sourceAlpha == 255) return above;
        if (sourceAlpha == 0) return below;
        // Straight-alpha source-over: weights are sa * 255 and ta * (255 - sa), and their sum is
        // 255 times the result alpha. For example, sa 128 over ta 255 gives total 65025, so the
        // result alpha is 255.
        var source = sourceAlpha * 255; var target = targetAlpha * (255 - sourceAlpha); var total = source + target;
        // Adding total / 2 before dividing rounds each channel's weighted mean to the nearest
        // integer.
        var blue = ((above & 255u) * source + (below & 255u) * target + total / 2) / total;
        var green = ((above >> 8 & 255u) * source + (below >> 8 & 255u) * target + total / 2) / total;
        var red = ((above >> 16 & 255u) * source + (below >> 16 & 255u) * target + total / 2) / total;
        return blue | green << 8 | red << 16 | ((total + 127u) / 255u << 24);
    }

    /// <summary>Renders the time range starting at <paramref name="origin"/>, with <paramref name="density"/>
    /// rows per second of pattern time.</summary>
    public static uint[] BuildRange(IReadOnlyList<PracticeNote> notes, double duration, double origin, double density, int width, int height, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Widths below six columns or heights below one row are rejected before anything is
        // allocated.
        if (width < 6 || height < 1) throw new ArgumentOutOfRangeException(nameof(width));
        var pixels = new uint[checked(width * height)]; RenderRange(pixels, notes, duration, origin, density, width, height, cancellation); return pixels;
    }

    /// <summary>
    /// Renders into a caller-supplied buffer that may be larger than needed; only its first width *
    /// height entries are cleared and drawn. Row r corresponds to time origin + r / density.
    /// </summary>
    internal static void RenderRange(uint[] pixels, IReadOnlyList<PracticeNote> notes, double duration, double origin, double density, int width, int height, CancellationToken cancellation = default)
    {
        if (!double.IsFinite(duration) || duration <= 0 || !double.IsFinite(origin) || !double.IsFinite(density) || density <= 0 || width < 6 || height < 1) throw new ArgumentOutOfRangeException(nameof(density));
        var needed = checked(width * height);
        if (pixels is null || pixels.Length < needed) throw new ArgumentOutOfRangeException(nameof(pixels));
        cancellation.ThrowIfCancellationRequested(); Array.Clear(pixels, 0, needed);
        // Uses the same four-pass order as Build, and also skips notes whose start or end is not
        // finite.
        for (var pass = 0; pass < 4; pass++) { var body = (pass & 1) == 0; var sky = pass >= 2; for (var i = 0; i < notes.Count; i++) { if ((i & 63) == 0) cancellation.ThrowIfCancellationRequested(); var n = notes[i]; if (!double.IsFinite(n.Start) || !double.IsFinite(n.End) || n.Start > duration || n.End < 0 || (n.Kind == PracticeNoteKind.Sky) != sky || (body && n.End <= n.Start)) continue; DrawRange(pixels, width, height, n, duration, origin, density, body, cancellation); } }
    }

    private static void DrawRange(uint[] pixels, int width, int height, PracticeNote n, double duration, double origin, double density, bool body, CancellationToken token)
    {
        var unit = width / 6f; var halfW = Math.Clamp(n.Width, 0.1f, 6f) * unit / 2f; var center = (n.Lane + 0.5f) * unit; var left = center - halfW;
        var surfaceLeft = n.Surface is PracticeNoteSurface.Floor or PracticeNoteSurface.Air ? unit : 0f; var surfaceRight = n.Surface is PracticeNoteSurface.Floor or PracticeNoteSurface.Air ? 5f * unit : width; var sky = n.Kind == PracticeNoteKind.Sky;
        var color = NotePalette.Rgba(body ? NotePalette.Body(n) : NotePalette.Head(n), 255);
        if (body)
        {
            // The body is clipped to both the pattern [0, duration] and the window [origin, origin
            // + height / density]. For example, with origin 10, density 100 and height 1024, a
            // note from 9.5 to 10.5 draws over rows 0 to 50.
            var t0 = Math.Max(Math.Max(0, n.Start), origin); var t1 = Math.Min(Math.Min(duration, n.End), origin + (height / density)); if (t1 <= t0) return;
            var row0 = Math.Clamp((int)Math.Floor((t0 - origin) * density), 0, height - 1); var row1 = Math.Clamp((int)Math.Ceiling((t1 - origin) * density), row0 + 1, height);
            var endHalf = Math.Clamp(n.EndWidth, 0.1f, 6f) * unit / 2f; var endCenter = (n.EndLane + 0.5f) * unit; var endLeft = endCenter - endHalf;
            for (var row = row0; row < row1; row++)
            {
                if ((row & 31) == 0) token.ThrowIfCancellationRequested();
                // Row edges map linearly to time here, because this path does not use a timeline.
                var q0 = (float)Math.Clamp(((origin + row / density) - n.Start) / (n.End - n.Start), 0, 1); var q1 = (float)Math.Clamp(((origin + (row + 1) / density) - n.Start) / (n.End - n.Start), 0, 1);
                var l0 = left + (endLeft - left) * q0; var l1 = left + (endLeft - left) * q1; var r0 = l0 + halfW * 2f + (endHalf - halfW) * 2f * q0; var r1 = l1 + halfW * 2f + (endHalf - halfW) * 2f * q1;
                if (sky)
                {
                    l0 = left + (endLeft - left) * CurveProgress(n.LeftCurve, q0); l1 = left + (endLeft - left) * CurveProgress(n.LeftCurve, q1);
                    r0 = left + halfW * 2f + (endLeft + endHalf * 2f - left - halfW * 2f) * CurveProgress(n.RightCurve, q0); r1 = left + halfW * 2f + (endLeft + endHalf * 2f - left - halfW * 2f) * CurveProgress(n.RightCurve, q1);
                }
                PaintRibbonRow(pixels, width, height, row, l0, r0, l1, r1, color, surfaceLeft, surfaceRight, sky ? 0 : 1);
            }
            return;
        }
        // The half-height of the head is given in seconds and converted to rows: 0.02 s for Tap
        // and Hold, 0.006 s for other kinds. At density 100 that is 2 rows and 0.6 rows.
        var yExact = (n.Start - origin) * density; var tolerance = (n.Kind is PracticeNoteKind.Tap or PracticeNoteKind.Hold ? 0.02 : 0.006) * density;
        var top = (int)Math.Floor(yExact - tolerance); var bottom = (int)Math.Ceiling(yExact + tolerance);
        for (var row = Math.Max(0, top); row < Math.Min(height, bottom); row++)
        {
            // Rows only partly inside [yExact - tolerance, yExact + tolerance] get proportionally
            // lower alpha, which gives a sub-row edge. Rows beyond 0.7 of the half-height are
            // lightened by up to 35%.
            var coverage = (float)Math.Clamp(Math.Min(yExact + tolerance, row + 1) - Math.Max(yExact - tolerance, row), 0, 1);
            var distance = Math.Abs((row + 0.5 - yExact) / Math.Max(1e-6, tolerance)); var c = Tint(color, (float)(0.35 * Math.Clamp((distance - 0.7) / 0.3, 0, 1)));
            var alpha = (uint)Math.Clamp((int)Math.Round((sky ? NotePalette.SkyHeadAlpha : 255) * coverage), 0, 255);
            // Heads here are always blended, including opaque floor heads.
            Rect(pixels, width, height, left + 0.5f, row, Math.Max(1, halfW * 2f - 1), 1, c & 0xffffffu | alpha << 24, surfaceLeft, surfaceRight, true);
        }
        if (n.Kind == PracticeNoteKind.Flick)
        {
            // sweep patch spanning 0.12 s directly above the head marker
            DrawFlickRange(pixels, width, height, left + 0.5f, yExact + tolerance, Math.Max(1, halfW * 2f - 1), density, color, surfaceLeft, surfaceRight, n.RightFlick, n.FlickMirrorInvariant, token);
        }
    }

    private static void DrawFlickRange(uint[] pixels, int width, int height, float x, double y, float w, double density, uint color, float clipLeft, float clipRight, bool right, bool neutral, CancellationToken token)
    {
        // The sweep begins at the bottom of the head span, and its height of 0.12 s is converted
        // to rows using density.
        var patch = 0.12 * density; var row0 = Math.Max(0, (int)Math.Floor(y)); var row1 = Math.Min(height, (int)Math.Ceiling(y + patch));
        for (var row = row0; row < row1; row++)
        {
            if ((row & 31) == 0) token.ThrowIfCancellationRequested();
            var q0 = (float)Math.Clamp((row - y) / patch, 0, 1); var q1 = (float)Math.Clamp(((row + 1) - y) / patch, 0, 1);
            Edge(q0, right, neutral, out var l0, out var r0); Edge(q1, right, neutral, out var l1, out var r1);
            PaintRibbonRow(pixels, width, height, row, x + w * l0, x + w * r0, x + w * l1, x + w * r1, color, clipLeft, clipRight, 2);
        }
    }

    /// <summary>
    /// Same edge geometry as DrawFlickSweep, for a single progress value t.
    /// </summary>
    private static void Edge(float t, bool right, bool neutral, out float l, out float r)
    {
        if (neutral) { l = 0.5f * t; r = 1 - l; return; }
        l = 0.18f * t; r = 1 - Spread * Power(t);
        if (right) { var swap = l; l = 1 - r; r = 1 - swap; }
    }
}
