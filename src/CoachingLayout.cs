/*
 * Chooses where the coaching panel, or its small tab, sits on screen. The constructor works out a
 * starting scale and asks TryPlace for a spot at each panel scale from there down to 0.5. If no
 * panel size fits, it tries the tab at the starting scale. TryPlace builds candidate positions
 * from the band edges and from each protected area, and keeps the free one nearest the preferred
 * or centred point. IsFree is the only fit test.
 */
using System;
using System.IO.Compression;
using System.Text.Json;

namespace InFalsusPractice;

// The coaching surface is either a larger content panel or a small tab. It is
// placed inside a fixed band of the screen, clear of the protected HUD areas.
// The panel shrinks step by step; when no size fits, the tab is used instead.
public readonly struct CoachingLayout
{
    public const float Width = 860f, Height = 230f, TabWidth = 186f, TabHeight = 32f;
    public readonly HudArea Area; public readonly float Scale; public readonly bool Compact;
    public bool Visible => Area.Valid;
    public CoachingLayout(int width, int height, bool collapsed, HudArea[] protectedAreas,
        float preferredX = -1f, float preferredY = -1f)
    {
        Area = default; Scale = 1f; Compact = collapsed;
        if (width < 320 || height < 240) return;
        HudArea band = Band(width, height);
        // Example at 1920x1080: the height term gives 1.10, the band width allows (758.4 - 1) /
        // 860 = 0.88 and the band height allows (185.8 - 1) / 230 = 0.80, so the scale starts at
        // 0.80.
        float bandScale = Math.Min(Math.Clamp(height / 980f, .5f, 1.35f),
            Math.Min((band.Right - band.Left - 1) / Width, (band.Bottom - band.Top - 1) / Height));

        // Panel sizes step down by 0.01; if the starting scale is already below 0.5, no panel size
        // is tried.
        if (!collapsed)
            for (float s = bandScale; s >= .499f; s -= .01f)
            {
                if (TryPlace(width, height, Width * s, Height * s, protectedAreas, preferredX, preferredY, out HudArea expanded))
                    { Area = expanded; Scale = s; return; }
            }
        // The tab keeps the starting scale, and Area keeps its default when the tab does not fit
        // either.
        Compact = true; Scale = bandScale;
        if (TryPlace(width, height, TabWidth * bandScale, TabHeight * bandScale, protectedAreas, preferredX, preferredY, out HudArea compact))
            Area = compact;
    }

    public static bool IsFree(HudArea area, int width, int height, HudArea[] protectedAreas)
    {
        if (!area.Valid || area.Left < 8 || area.Top < 8 || area.Right > width - 8 || area.Bottom > height - 8)
            return false;
        // Stay inside the band and six pixels clear of every protected element.
        HudArea band = Band(width, height);
        if (area.Left < band.Left || area.Right > band.Right || area.Top < band.Top || area.Bottom > band.Bottom)
            return false;
        if (protectedAreas is null) return true;
        foreach (HudArea p in protectedAreas)
            if (p.Valid && area.Left < p.Right + 6 && area.Right > p.Left - 6 &&
                area.Top < p.Bottom + 6 && area.Bottom > p.Top - 6) return false;
        return true;
    }

    /// <summary>
    /// The band runs from 30.1% to 69.6% of the width and from 62.8% to 80% of the height.
    /// </summary>
    private static HudArea Band(int width, int height) => new(width * .301f, height * .628f,
        width * .696f, height * .8f);

    /// <summary>
    /// Clips a projected area so it ends no further right than a third of the screen width; an
    /// invalid input gives the default area.
    /// </summary>
    public static HudArea CharacterProtection(HudArea projected, int width) => projected.Valid
        ? new HudArea(projected.Left, projected.Top, Math.Min(projected.Right, width * .334f), projected.Bottom)
        : default;

    private static bool TryPlace(int width, int height, float panelWidth, float panelHeight,
        HudArea[] protectedAreas, float preferredX, float preferredY, out HudArea result)
    {
        result = default;
        int obstacles = protectedAreas is null ? 0 : protectedAreas.Length;
        // A panel shorter than 6% of the screen height is treated as the tab, whose default row
        // sits 4 pixels above the band bottom instead of centred.
        bool compact = panelHeight < height * .06f;
        HudArea band = Band(width, height);
        float left = band.Left, top = band.Top, right = band.Right, bottom = band.Bottom;
        if (right - left < panelWidth || bottom - top < panelHeight) return false;
        float fixedX = preferredX >= 0 ? preferredX : (left + right - panelWidth) * .5f;
        float fixedY = preferredY >= 0 ? preferredY : compact ? bottom - panelHeight - 4f : (top + bottom - panelHeight) * .5f;
        float best = float.MaxValue;
        // Three fixed positions plus two per obstacle: with no obstacles each axis has 3
        // candidates, and with 2 obstacles it has 7, so 49 rectangles are tested.
        int candidates = obstacles * 2 + 3;
        for (int i = 0; i < candidates; i++)
        {
            // Odd offsets past index 2 sit 7 pixels right of an obstacle and even ones 7 pixels
            // left of it, one pixel beyond the 6-pixel clearance that IsFree requires.
            float x = i switch { 0 => fixedX, 1 => left, 2 => right - panelWidth,
                var index when (index - 3) % 2 != 0 => protectedAreas[(index - 3) / 2].Right + 7f,
                var index => protectedAreas[(index - 3) / 2].Left - panelWidth - 7f };
            x = Math.Clamp(x, left, Math.Max(left, right - panelWidth));
            for (int j = 0; j < candidates; j++)
            {
                // Every column candidate is tried with every row candidate.
                float y = j switch { 0 => fixedY, 1 => top, 2 => bottom - panelHeight,
                    var index when (index - 3) % 2 != 0 => protectedAreas[(index - 3) / 2].Bottom + 7f,
                    var index => protectedAreas[(index - 3) / 2].Top - panelHeight - 7f };
                y = Math.Clamp(y, top, Math.Max(top, bottom - panelHeight));
                HudArea candidate = new(x, y, x + panelWidth, y + panelHeight);
                if (!IsFree(candidate, width, height, protectedAreas)) continue;
                // Vertical moves cost 1.25 times as much as horizontal ones, so of two equal
                // shifts the sideways one wins; on a tie the first free candidate found stays.
                float distance = Math.Abs(x - fixedX) + Math.Abs(y - fixedY) * 1.25f;
                if (distance < best) { best = distance; result = candidate; }
            }
        }
        return result.Valid;
    }
}
