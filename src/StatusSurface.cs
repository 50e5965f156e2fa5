using System;

namespace InFalsusPractice;

public sealed class StatusSurface : IDisposable
{
    public IntPtr Dc { get; private set; }

    public bool Render(StatusPlacement placement, bool enabled, bool hover) => false;

    public void Dispose() { }
}
