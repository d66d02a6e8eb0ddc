using Capturix.Core.Interop;

namespace Capturix.Core.Capture;

public static class WindowEnumerator
{
    /// <summary>Ventanas de nivel superior visibles y con título, de la más alta a la más baja.</summary>
    public static IReadOnlyList<WindowInfo> GetVisibleWindows()
    {
        var windows = new List<WindowInfo>();
        Native.EnumWindows((hWnd, _) =>
        {
            if (Native.IsWindowVisible(hWnd) && Native.GetWindowTitle(hWnd) is { Length: > 0 } title
                && Native.GetWindowRect(hWnd, out var r) && r.Right > r.Left && r.Bottom > r.Top)
                windows.Add(new WindowInfo(title, Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>La ventana más alta que contiene el punto, o null.</summary>
    public static WindowInfo? HitTest(IReadOnlyList<WindowInfo> windows, Point point) =>
        windows.FirstOrDefault(w => w.Bounds.Contains(point));
}
