namespace InFalsusPractice;

/// <summary>
/// Reference 1080p geometry limited by observed chart HUD extents. Coordinates
/// are Unity overlay pixels with a top-left origin.
/// </summary>
public readonly struct HudArea
{
    public readonly float Left, Top, Right, Bottom;
    public bool Valid => float.IsFinite(Left) && float.IsFinite(Top) &&
                         float.IsFinite(Right) && float.IsFinite(Bottom) &&
                         Right > Left && Bottom > Top;
    public HudArea(float left, float top, float right, float bottom)
    { Left = left; Top = top; Right = right; Bottom = bottom; }
    /// <summary>
    /// If only one side is valid it is returned unchanged; if neither is, the result is this
    /// invalid area.
    /// </summary>
    public HudArea Union(HudArea other) => Valid && other.Valid
        ? new HudArea(Math.Min(Left, other.Left), Math.Min(Top, other.Top),
                      Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom))
        : (Valid ? this : other);
}

public readonly struct ProjectionLayout
{
    public const float Width = 272f, Height = 560f;
    public const float ControlWidth = 748f, ControlHeight = 276f, PanelLift = 6f;
    public const float EntryWidth = 116f, EntryHeight = 23f, EntryInset = 8f, EntryRowTop = 6f;
    public const float HeaderExtra = 26f, Gap = 2f, Margin = 12f;
    public readonly float Left, Top, ProjectionHeight;
    public readonly float PanelLeft, PanelTop, PanelHeight, PanelScale;
    public readonly float EntryLeft, EntryTop;
    public ProjectionLayout(int screenWidth, int screenHeight, float scale,
                            bool rightSide, HudArea songHud,
                            HudArea topButtons = default, bool inGameplay = true,
                            TrackOutline track = default, bool externalPaused = false,
                            HudArea smallPauseFrame = default, HudArea pauseButtons = default)
    {
        float bottom = screenHeight - Margin * scale;
        // Validity is recorded before the fallback areas below replace the arguments, so later
        // checks can tell real HUD geometry from guesses.
        bool hasButtons = topButtons.Valid;
        bool hasSongHud = songHud.Valid;
        if (!topButtons.Valid)
            topButtons = new HudArea(Math.Max(0f, screenWidth - 256f * scale), 0f, screenWidth, 112f * scale);
        // The rail sits immediately outside the combo/song-name block.
        Left = rightSide ? screenWidth - 284f * scale : Margin * scale;
        // Clamp keeps the rail on screen; on screens narrower than Width*scale it pins to 0 and
        // may overflow right.
        Left = Math.Max(0f, Math.Min(Left, screenWidth - Width * scale));
        if (!songHud.Valid)
            songHud = new HudArea(Math.Max(0f, screenWidth - 500f * scale), 0f, screenWidth, 106f * scale);
        Top = Math.Max(Margin * scale, songHud.Bottom + 8f * scale);
        if (hasButtons || !inGameplay) Top = Math.Max(Top, topButtons.Bottom + 8f * scale);
        // Without accurate geometry, ordinary areas above 68% of screen height
        // keep their clearance. Track lines, however, are deliberate gameplay
        // content: a projection which reaches a short landscape screen merely
        // needs enough clearance to remain one segment away from its outlines.
        float bottomLimit = bottom;
        bool trackClearance = false;
        if (inGameplay)
        {
            // CeilingOver measures the track only across the rail's horizontal span; without an
            // outline, 68% of height stands in.
            float trackLimit = track.Valid ? track.CeilingOver(Left, Left + Width * scale)
                                           : screenHeight * 0.68f;
            if (float.IsFinite(trackLimit)) { bottomLimit = Math.Min(bottomLimit, trackLimit - 2f * scale); trackClearance = track.Valid; }
        }
        float maximumHeight = Math.Max(0f, (bottomLimit - Top) / scale);
        // With a measured track the rail may grow past Height to fill the space; otherwise it is
        // capped at Height.
        ProjectionHeight = trackClearance ? maximumHeight : Math.Min(Height, maximumHeight);
        PanelTop = inGameplay && !externalPaused ? Math.Max(Margin * scale, Top - PanelLift * scale) : Margin * scale;
        // Observed judgement banners occupy the left of centre. Keep the whole
        // keyboard clear of their native geometry and scale it down in landscape.
        PanelScale = scale;
        if (inGameplay)
        {
            float rightSpace = rightSide ? Left - 14f * scale : screenWidth - Left - 286f * scale;
            // Panel scale shrinks until ControlWidth fits the side space; e.g. 500px of space
            // gives 500/748 = 0.668.
            PanelScale = Math.Min(PanelScale, Math.Max(0f, rightSpace / ControlWidth));
            float panelX = rightSide ? Left - ControlWidth * PanelScale - 2f * scale : Left + 274f * scale;
            // Most chart/practice buttons are low enough to block the projection.
            // The fixed observed top-right group is the exception: only the
            // keyboard column beside it is moved below its visible row.
            if ((hasButtons || (!hasSongHud && !externalPaused)) && panelX < topButtons.Right && panelX + ControlWidth * PanelScale > topButtons.Left)
                PanelTop = Math.Max(PanelTop, topButtons.Bottom + 2f * scale);
            if (externalPaused)
            {
                float maximumBottom = smallPauseFrame.Valid ? smallPauseFrame.Top : screenHeight * 0.304f;
                if (pauseButtons.Valid) maximumBottom = Math.Min(maximumBottom, pauseButtons.Top);
                // When paused the panel must end above the pause frame or buttons, so height, not
                // width, can bound the scale.
                PanelScale = Math.Min(PanelScale, Math.Max(0f, (maximumBottom - PanelTop - 2f * scale) / ControlHeight));
            }
            // Rounding down to whole hundredths, e.g. 0.668 becomes 0.66; the epsilon stops 0.67
            // stored as 0.66999 dropping to 0.66.
            PanelScale = (float)Math.Floor(PanelScale * 100f + 0.0001f) / 100f;
            // PanelLeft is recomputed with the rounded scale so the right-side panel still ends
            // 2px before the rail.
            PanelLeft = rightSide ? Left - ControlWidth * PanelScale - 2f * scale : Left + 274f * scale;
        }
        else
        {
            // Outside gameplay, keep the panel clear of the top buttons.
            PanelLeft = rightSide ? screenWidth - 760f * scale : Margin * scale;
            if (PanelLeft < topButtons.Right + 8f * scale && PanelLeft + ControlWidth * scale > topButtons.Left - 8f * scale)
                PanelLeft = topButtons.Left - 756f * scale;
        }
        PanelLeft = Math.Max(0f, Math.Min(PanelLeft, screenWidth - ControlWidth * PanelScale));
        PanelHeight = ControlHeight;
        EntryLeft = inGameplay ? Left + EntryInset * scale : rightSide ? screenWidth - 128f * scale : Margin * scale;
        EntryLeft = Math.Clamp(EntryLeft, 0f, Math.Max(0f, screenWidth - EntryWidth * scale));
        EntryTop = inGameplay ? Top + EntryRowTop * scale
                              : BelowIfOverlapping(EntryLeft, EntryWidth * scale, Margin * scale, topButtons, scale);
        // Keeps the entry row on screen above the bottom margin even if Top was pushed low.
        EntryTop = Math.Min(EntryTop, Math.Max(0f, bottom - EntryHeight * scale));
    }
    static float BelowIfOverlapping(float left, float width, float top, HudArea obstacle, float scale)
    {
        return left < obstacle.Right + 8f * scale && left + width > obstacle.Left - 8f * scale
            ? Math.Max(top, obstacle.Bottom + 8f * scale)
            : top;
    }

    /// <summary>Cap the settings card by the visible gap above native buttons.</summary>
    public static float FitScale(int screenWidth, int screenHeight, float scale, bool panelVisible,
                                 bool externalPaused, HudArea pauseButtons)
    {
        // 1046x300 reference pixels must fit at the chosen scale; e.g. a 1280-wide screen caps
        // scale at 1.22.
        scale = Math.Min(scale, Math.Min(screenWidth / 1046f, screenHeight / 300f));
        if (panelVisible && externalPaused)
        {
            float bottom = pauseButtons.Valid ? pauseButtons.Top : screenHeight * 0.57f;
            // A pause-button top in the upper quarter is treated as unusable and ignored rather
            // than shrinking the card to near nothing.
            if (bottom > screenHeight * 0.25f) scale = Math.Min(scale, bottom / 302f);
        }
        // Scale never drops below 0.25, even if the card then does not fit.
        return Math.Max(0.25f, scale);
    }
}
