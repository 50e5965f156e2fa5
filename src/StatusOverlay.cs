/*
 * Draws a practice status panel in its own top-most, click-through, non-activating layered window
 * that asks to be excluded from screen capture and tracks the game window's client area. Game code
 * calls Publish with a StatusPose in Unity screen pixels. A background thread started by Start
 * snapshots the latest pose under a lock and locates this process's Unity window. It then maps the
 * pose to desktop pixels with StatusPose.Map, draws through StatusSurface and pushes the bitmap
 * with UpdateLayeredWindow. The panel hides after Hide, after two seconds without Publish, or when
 * the game window is minimized, hidden or not in the foreground.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace InFalsusPractice;

/// <summary>
/// Holds the requested panel rectangle and font size in Unity screen pixels, plus the screen size
/// they were measured against so Map can rescale them.
/// </summary>
public readonly struct StatusPose
{
    public readonly float X, Y, Width, Height;
    public readonly int ScreenWidth, ScreenHeight, FontPixels;
    public readonly bool Enabled, Hover;

    public StatusPose(float x, float y, float width, float height, int screenWidth, int screenHeight,
        int fontPixels, bool enabled, bool hover)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        ScreenWidth = screenWidth;
        ScreenHeight = screenHeight;
        FontPixels = fontPixels;
        Enabled = enabled;
        Hover = hover;
    }

    /// <summary>
    /// This is an exact comparison. Publish wakes the render thread only when it reports a
    /// difference or when the panel was hidden.
    /// </summary>
    public bool Same(StatusPose b) => X == b.X && Y == b.Y && Width == b.Width &&
        Height == b.Height && ScreenWidth == b.ScreenWidth && ScreenHeight == b.ScreenHeight &&
        FontPixels == b.FontPixels && Enabled == b.Enabled && Hover == b.Hover;

    /// <summary>
    /// Rescales from the Unity screen size to the client size, then adds the client origin.
    /// Example: screen 1920x1080, client 1280x720 at origin (100, 50): X 1500 and Width 300 become
    /// 1000 and 200, so placement X is 1100, and FontPixels 24 becomes 16, clamped to 6..128. It
    /// returns false for zero sizes, non-finite or non-positive inputs, a result more than 1 px
    /// outside the client, or one wider than 1024 or taller than 256.
    /// </summary>
    public bool Map(int originX, int originY, int clientWidth, int clientHeight,
        out StatusPlacement placement)
    {
        placement = default;
        if (ScreenWidth <= 0 || ScreenHeight <= 0 || clientWidth <= 0 || clientHeight <= 0 ||
            !float.IsFinite(X) || !float.IsFinite(Y) || !float.IsFinite(Width) ||
            !float.IsFinite(Height) || Width <= 0 || Height <= 0) return false;
        double scaleX = (double)clientWidth / ScreenWidth;
        double scaleY = (double)clientHeight / ScreenHeight;
        int x = (int)Math.Round(X * scaleX), y = (int)Math.Round(Y * scaleY);
        int width = (int)Math.Round(Width * scaleX), height = (int)Math.Round(Height * scaleY);
        if (x < 0 || y < 0 || width < 1 || height < 1 ||
            x + width > clientWidth + 1 || y + height > clientHeight + 1 ||
            width > 1024 || height > 256) return false;
        placement = new StatusPlacement(originX + x, originY + y, width, height,
            Math.Clamp((int)Math.Round(FontPixels * scaleY), 6, 128));
        return true;
    }
}

public readonly struct StatusPlacement
{
    public readonly int X, Y, Width, Height, FontPixels;

    public StatusPlacement(int x, int y, int width, int height, int fontPixels)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        FontPixels = fontPixels;
    }
}

/// <summary>
/// A capture-excluded layered Windows overlay. It owns its own top-most window
/// and renderer and follows the game window's client area.
/// </summary>
public static class StatusOverlay
{
    /// <summary>
    /// Layered is what UpdateLayeredWindow needs. The other flags, with WndProc's answers, keep the
    /// panel from taking focus or clicks from the game.
    /// </summary>
    private const uint ExStyle = 0x08000000u /* no activation (WS_EX_NOACTIVATE) */
        | 0x00080000u /* layered */
        | 0x00000080u /* off the taskbar */
        | 0x00000020u; /* click-through */
    public const uint CaptureExclusion = 0x00000011u; // WDA_EXCLUDEFROMCAPTURE

    /// <summary>
    /// Guards _visible, _pose and _publishedAt, which are shared between callers and the render
    /// thread.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Signalled on a state change or on Stop, so the render thread wakes before its 33 or 100 ms
    /// timeout.
    /// </summary>
    private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
    /// <summary>
    /// Kept in a static field so the delegate behind the native window procedure pointer stays
    /// alive while the class is registered.
    /// </summary>
    private static readonly WindowProc Procedure = WndProc;
    private static Thread _thread;
    private static volatile bool _running;
    private static bool _visible;
    private static StatusPose _pose;
    /// <summary>
    /// The render thread treats a pose older than two seconds as stale and hides it, so callers
    /// must keep publishing while the panel should stay up.
    /// </summary>
    private static long _publishedAt;

    /// <summary>
    /// This is true only when the display affinity was both set and read back as capture exclusion.
    /// It is cleared when the thread ends.
    /// </summary>
    public static bool CaptureExcluded { get; private set; }

    /// <summary>
    /// Launches the render thread unless one is running. report receives its status and failure
    /// messages, and the background flag keeps it from holding the process open.
    /// </summary>
    public static void Start(Action<string> report)
    {
        lock (Gate)
        {
            if (_running) return;
            _running = true;
            _visible = false;
            CaptureExcluded = false;
            _thread = new Thread(() => Run(report))
            { IsBackground = true, Name = "Practice status overlay" };
            _thread.Start();
        }
    }

    public static void Publish(StatusPose pose)
    {
        bool changed;
        lock (Gate)
        {
            // Republishing an identical pose while visible only refreshes the timestamp, without
            // waking the thread.
            changed = !_visible || !_pose.Same(pose);
            _visible = true;
            _pose = pose;
            _publishedAt = Stopwatch.GetTimestamp();
        }
        if (changed) Wake.Set();
    }

    public static void Hide()
    {
        bool changed;
        lock (Gate)
        {
            changed = _visible;
            _visible = false;
        }
        if (changed) Wake.Set();
    }

    /// <summary>
    /// Waits up to one second for the thread. The join is skipped when called on the render thread
    /// itself, where it would wait on itself.
    /// </summary>
    public static void Stop()
    {
        _running = false;
        Hide();
        Wake.Set();
        var thread = _thread;
        if (thread != null && thread != Thread.CurrentThread) thread.Join(1000);
    }

    /// <summary>
    /// Creates and uses every window handle here, because a window's messages go to its creating
    /// thread. Any exception is reported and ends the thread. finally destroys the window,
    /// unregisters the class, restores the DPI context and clears _running so Start can launch
    /// again.
    /// </summary>
    private static void Run(Action<string> report)
    {
        IntPtr window = IntPtr.Zero, game = IntPtr.Zero;
        IntPtr instance = GetModuleHandleW(null), previousDpi = IntPtr.Zero;
        // A PID-scoped class name keeps separate processes from clashing.
        string className = "InFalsusPractice.PrivateStatus." + Environment.ProcessId;
        bool registered = false;
        uint visibleAlpha = 0;
        using var renderer = new StatusSurface();
        try
        {
            // Changes this thread's DPI awareness context, which finally restores. If user32 lacks
            // the export, the call is skipped.
            try { previousDpi = SetThreadDpiAwarenessContext((IntPtr)(-4)); } catch (EntryPointNotFoundException) { }
            var cls = new WindowClass { Instance = instance, Procedure = Marshal.GetFunctionPointerForDelegate(Procedure), Name = className };
            registered = RegisterClassW(ref cls) != 0;
            if (!registered) throw new InvalidOperationException("RegisterClass: " + Marshal.GetLastWin32Error());
            window = CreateWindowExW(ExStyle, className, "In Falsus Practice status", 0x80000000u /* WS_POPUP */,
                0, 0, 1, 1, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
            if (window == IntPtr.Zero) throw new InvalidOperationException("CreateWindow: " + Marshal.GetLastWin32Error());
            // Either outcome is reported, and the overlay keeps running when the exclusion is not
            // confirmed.
            CaptureExcluded = SetWindowDisplayAffinity(window, CaptureExclusion) &&
                GetWindowDisplayAffinity(window, out uint affinity) && affinity == CaptureExclusion;
            if (!CaptureExcluded)
                report?.Invoke("状态浮层捕捉排除未确认，Windows 错误 " +
                    Marshal.GetLastWin32Error() + "；状态仍只在外部窗口绘制。F8/F9 保持可用。");
            else
                report?.Invoke("练习状态浮层已创建：仅该窗口启用 WDA_EXCLUDEFROMCAPTURE，游戏窗口及谱面预览保持可捕捉。");
            long nextFind = 0;
            int renderedX = int.MinValue, renderedY = int.MinValue;
            while (_running)
            {
                // Remove flag 1 takes each message off the queue, and the drain never blocks the
                // loop.
                while (PeekMessageW(out var message, IntPtr.Zero, 0, 0, 1))
                {
                    if (message.MessageId == 0x12 /* WM_QUIT */) { _running = false; break; }
                    TranslateMessage(ref message);
                    DispatchMessageW(ref message);
                }
                StatusPose pose;
                bool show;
                long publishedAt;
                lock (Gate) { pose = _pose; show = _visible; publishedAt = _publishedAt; }

                long now = Stopwatch.GetTimestamp();
                // While no live game window is known, a search runs at most once per second
                // (Stopwatch.Frequency ticks). The window found becomes the overlay's owner.
                if (game == IntPtr.Zero || !IsWindow(game))
                {
                    if (now >= nextFind)
                    {
                        game = FindGameWindow();
                        nextFind = now + Stopwatch.Frequency;
                        if (game != IntPtr.Zero) SetWindowLongPtrW(window, -8 /* hwndParent/owner */, game);
                    }
                }
                // A failed client-rect query or a pose that Map rejects also hides the panel.
                bool wanted = show && now - publishedAt < 2 * Stopwatch.Frequency &&
                    game != IntPtr.Zero && !IsIconic(game) &&
                    IsWindowVisible(game) && GetForegroundWindow() == game;
                Point origin = default;
                StatusPlacement placement = default;
                if (wanted && (!GetClientRect(game, out var client) ||
                    !ClientToScreen(game, ref origin) ||
                    !pose.Map(origin.X, origin.Y,
                        client.Right - client.Left,
                        client.Bottom - client.Top, out placement)))
                    wanted = false;
                if (!wanted)
                {
                    // visibleAlpha serves as the shown flag: 0 when hidden, 255 when shown.
                    if (visibleAlpha != 0)
                    {
                        // Hide as soon as the game window is no longer in the foreground.
                        ShowWindow(window, 0);
                        visibleAlpha = 0;
                    }
                    Wake.WaitOne(100);
                    continue;
                }

                // The bitmap is pushed when Render returns true, or when the panel is about to be
                // reshown so it gets fresh pixels. UpdateLayeredWindow also moves the window,
                // hence renderedX and renderedY are updated.
                if (renderer.Render(placement, pose.Enabled, pose.Hover) || visibleAlpha == 0)
                {
                    var at = new Point { X = placement.X, Y = placement.Y };
                    var source = new Point();
                    var size = new Size { Width = placement.Width, Height = placement.Height };
                    var blend = new Blend { ConstantAlpha = 255, AlphaFormat = 1 /* AC_SRC_ALPHA */ };
                    // Per-pixel alpha only; no constant LWA_ALPHA on top of it.
                    if (!UpdateLayeredWindow(window, IntPtr.Zero, ref at, ref size,
                        renderer.Dc, ref source, 0, ref blend, 0x00000002)) /* ULW_ALPHA */
                        throw new InvalidOperationException("UpdateLayeredWindow: " + Marshal.GetLastWin32Error());
                    renderedX = placement.X;
                    renderedY = placement.Y;
                }
                if (visibleAlpha == 0)
                {
                    // Topmost without activation; a normal SetWindowPos activates the popup.
                    SetWindowPos(window, new IntPtr(-1), placement.X, placement.Y,
                        placement.Width, placement.Height, 0x00000210u /* no activate, no owner z-order */);
                    // SW_SHOWNOACTIVATE reveals the popup without taking focus.
                    ShowWindow(window, 4);
                    visibleAlpha = 255;
                }
                else if (renderedX != placement.X || renderedY != placement.Y)
                {
                    SetWindowPos(window, IntPtr.Zero, placement.X, placement.Y, 0, 0,
                        0x00000215u /* no size/z/activate */);
                    renderedX = placement.X;
                    renderedY = placement.Y;
                }
                Wake.WaitOne(33);
            }
        }
        catch (Exception ex) { report?.Invoke("练习状态浮层失败：" + ex.Message + "；请用 F8 展开控制，F9 切换练习。"); }
        finally
        {
            _running = false;
            CaptureExcluded = false;
            if (window != IntPtr.Zero) DestroyWindow(window);
            if (registered) UnregisterClassW(className, instance);
            if (previousDpi != IntPtr.Zero) SetThreadDpiAwarenessContext(previousDpi);
        }
    }

    /// <summary>
    /// Returns the first visible top-level window of this process whose class is UnityWndClass, or
    /// IntPtr.Zero. Returning false ends the enumeration at that match.
    /// </summary>
    private static IntPtr FindGameWindow()
    {
        var found = IntPtr.Zero;
        var name = new StringBuilder(128);
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out uint pid);
            if (pid != Environment.ProcessId || !IsWindowVisible(window)) return true;
            name.Clear();
            GetClassNameW(window, name, name.Capacity);
            if (name.ToString() != "UnityWndClass") return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool EnumProc(IntPtr window, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr WindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    private static IntPtr WndProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        const uint NcHitTest = 0x0084, MouseActivate = 0x0021;
        const int Transparent = -1, NoActivate = 3;
        // Transparent hit-testing passes mouse input to the window beneath, and refusing
        // activation keeps focus on the game.
        if (message == NcHitTest) return new IntPtr(Transparent);
        if (message == MouseActivate) return new IntPtr(NoActivate);
        return DefWindowProcW(window, message, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Style;
        public IntPtr Procedure;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string Menu, Name;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Size { public int Width, Height; }
    /// <summary>
    /// Matches BLENDFUNCTION as four packed bytes. Operation is left at 0, source-over.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Blend { public byte Operation, Flags, ConstantAlpha, AlphaFormat; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint MessageId;
        public nuint WParam;
        public IntPtr LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassW(ref WindowClass cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClassW(string cls, IntPtr instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowExW(uint exStyle, string cls, string title, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowDisplayAffinity(IntPtr window, out uint affinity);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(IntPtr window, StringBuilder name, int size);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SetWindowLongPtrW(IntPtr window, int index, IntPtr value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Message message, IntPtr window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProcW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screenDc, ref Point destination, ref Size size, IntPtr sourceDc, ref Point source, uint colorKey, ref Blend blend, uint flags);
}
