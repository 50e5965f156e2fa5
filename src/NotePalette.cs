/*
 * Maps a practice note to packed 0xRRGGBB colours by kind, surface and lane, and converts such a
 * colour plus an alpha byte into 0xAABBGGRR order.
 */
namespace InFalsusPractice;

public static class NotePalette {
    public const uint Floor = 0x8FE3E6u;
    public const uint FloorHold = 0x52B2D3u;
    public const uint SideLeft = 0xA87FFBu;
    public const uint SideLeftHold = 0x9469F7u;
    public const uint SideRight = 0xFCA6B5u;
    public const uint SideRightHold = 0xD64D87u;
    public const uint Sky = 0xB0A0F8u;
    public const uint FlickLeft = 0xFFFF94u;
    public const uint FlickRight = 0x6BFFD6u;
    public const byte SkyHeadAlpha = 112;
    public const byte SkyBodyAlpha = 34;

    /// <summary>
    /// Flick is tested before Sky, and both before surface. Side notes split at lane 2.5, so lanes
    /// below 2.5 get the left colour and the rest get the right colour. Every other note falls
    /// through to Floor.
    /// </summary>
    public static uint Head(PracticeNote note) {
        if (note.Kind == PracticeNoteKind.Flick) return note.RightFlick ? FlickRight : FlickLeft;
        if (note.Kind == PracticeNoteKind.Sky) return Sky;
        if (note.Surface == PracticeNoteSurface.Side)
            return note.Lane < 2.5f ? SideLeft : SideRight;
        return Floor;
    }

    /// <summary>
    /// Only holds get separate body colours. Any other kind reuses its head colour, and a hold that
    /// is not on the side surface uses FloorHold.
    /// </summary>
    public static uint Body(PracticeNote note) {
        if (note.Kind != PracticeNoteKind.Hold) return Head(note);
        if (note.Surface == PracticeNoteSurface.Side)
            return note.Lane < 2.5f ? SideLeftHold : SideRightHold;
        return FloorHold;
    }

    /// <summary>
    /// Swaps the red and blue bytes and puts alpha in the top byte. For example, rgb 0x123456 with
    /// alpha 0x80 gives 0x80563412, which a little-endian store lays out as R, G, B, A.
    /// </summary>
    public static uint Rgba(uint rgb, byte alpha) =>
        ((rgb >> 16) & 0xFFu) | (rgb & 0xFF00u) | ((rgb & 0xFFu) << 16) | ((uint)alpha << 24);
}
