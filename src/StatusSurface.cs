using System;
using System.Runtime.InteropServices;

namespace InFalsusPractice;

/// <summary>
/// The practice status pill, drawn as PracticeWidget draws it in the game, into a 32-bit
/// premultiplied-alpha bitmap selected into a memory DC that StatusOverlay hands to
/// UpdateLayeredWindow. It uses GDI, so it runs on Windows only. The DC is created on the first
/// Render, inside the overlay's error handling, so constructing the surface calls nothing native.
/// </summary>
public sealed class StatusSurface : IDisposable
{
    private IntPtr _bitmap, _oldBitmap, _font, _oldFont, _bits;
    private int _width, _height, _fontPixels;
    private bool _enabled, _hover, _drawn;
    private string _text = "";

    public IntPtr Dc { get; private set; }

    /// <summary>
    /// Redraws only when the size, font, state, hover or language changed; returns whether the
    /// bitmap has new content.
    /// </summary>
    public bool Render(StatusPlacement placement, bool enabled, bool hover)
    {
        string text = LocalText.T(enabled ? "练习已开启" : "练习未启用");
        if (_drawn && placement.Width == _width && placement.Height == _height &&
            placement.FontPixels == _fontPixels && enabled == _enabled && hover == _hover && text == _text)
            return false;
        if (Dc == IntPtr.Zero)
        {
            Dc = CreateCompatibleDC(IntPtr.Zero);
            if (Dc == IntPtr.Zero) throw new InvalidOperationException("CreateCompatibleDC");
        }
        if (placement.Width != _width || placement.Height != _height || _bitmap == IntPtr.Zero)
        {
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = placement.Width,
                // A negative height makes the rows run top-down.
                Height = -placement.Height, Planes = 1, BitCount = 32
            };
            var bitmap = CreateDIBSection(Dc, ref header, 0, out var bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection");
            var previous = SelectObject(Dc, bitmap);
            if (_bitmap != IntPtr.Zero) DeleteObject(_bitmap); else _oldBitmap = previous;
            _bitmap = bitmap; _bits = bits;
            _width = placement.Width; _height = placement.Height;
        }
        if (placement.FontPixels != _fontPixels || _font == IntPtr.Zero)
        {
            // A negative height asks for the character height in pixels, as IMGUI's font size.
            var font = CreateFontW(-placement.FontPixels, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Microsoft YaHei");
            if (font == IntPtr.Zero) throw new InvalidOperationException("CreateFont");
            var previous = SelectObject(Dc, font);
            if (_font != IntPtr.Zero) DeleteObject(_font); else _oldFont = previous;
            _font = font;
            _fontPixels = placement.FontPixels;
        }
        int count = _width * _height;
        var pixels = new int[count];
        // GDI draws the text as white on black; the result is read back as coverage.
        Marshal.Copy(pixels, 0, _bits, count);
        SetBkMode(Dc, 1 /* TRANSPARENT */);
        SetTextColor(Dc, 0x00FFFFFF);
        var rect = new Box { Right = _width, Bottom = _height };
        DrawTextW(Dc, text, -1, ref rect, 0x25 /* DT_CENTER | DT_VCENTER | DT_SINGLELINE */);
        GdiFlush();
        Marshal.Copy(_bits, pixels, 0, count);
        // The same geometry as in the game: a dark backing, stronger on hover, a short accent bar at
        // the left, and the text in the accent colour at 85%. The in-game pill is 23 units tall.
        float scale = _height / 23f;
        float accentR = enabled ? 0.43f : 0.94f, accentG = enabled ? 0.84f : 0.40f, accentB = enabled ? 0.66f : 0.45f;
        float backAlpha = hover ? 0.72f : 0.38f;
        int barLeft = (int)Math.Round(3 * scale), barRight = barLeft + Math.Max(1, (int)Math.Round(2 * scale));
        int barTop = (int)Math.Round(_height * 0.36f), barBottom = barTop + Math.Max(1, (int)Math.Round(_height * 0.28f));
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
            {
                int i = y * _width + x;
                float r = 0.018f * backAlpha, g = 0.035f * backAlpha, b = 0.052f * backAlpha, a = backAlpha;
                if (x >= barLeft && x < barRight && y >= barTop && y < barBottom)
                    Over(ref r, ref g, ref b, ref a, accentR, accentG, accentB, 0.8f);
                int coverage = Math.Max(pixels[i] & 0xFF, Math.Max((pixels[i] >> 8) & 0xFF, (pixels[i] >> 16) & 0xFF));
                if (coverage > 0) Over(ref r, ref g, ref b, ref a, accentR, accentG, accentB, 0.85f * coverage / 255f);
                pixels[i] = (int)Math.Round(a * 255) << 24 | (int)Math.Round(r * 255) << 16 | (int)Math.Round(g * 255) << 8 | (int)Math.Round(b * 255);
            }
        Marshal.Copy(pixels, 0, _bits, count);
        _enabled = enabled; _hover = hover; _text = text; _drawn = true;
        return true;
    }

    /// <summary>
    /// Source-over blending of a straight colour onto a premultiplied one.
    /// </summary>
    private static void Over(ref float r, ref float g, ref float b, ref float a, float sr, float sg, float sb, float sa)
    {
        r = sr * sa + r * (1 - sa); g = sg * sa + g * (1 - sa); b = sb * sa + b * (1 - sa); a = sa + a * (1 - sa);
    }

    public void Dispose()
    {
        if (Dc == IntPtr.Zero) return;
        if (_oldFont != IntPtr.Zero) SelectObject(Dc, _oldFont);
        if (_oldBitmap != IntPtr.Zero) SelectObject(Dc, _oldBitmap);
        if (_font != IntPtr.Zero) DeleteObject(_font);
        if (_bitmap != IntPtr.Zero) DeleteObject(_bitmap);
        DeleteDC(Dc);
        Dc = _bitmap = _font = _oldBitmap = _oldFont = _bits = IntPtr.Zero;
        _drawn = false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Box { public int Left, Top, Right, Bottom; }

    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader header, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr gdiObject);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(IntPtr dc, uint color);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawTextW(IntPtr dc, string text, int length, ref Box rect, uint format);
}
