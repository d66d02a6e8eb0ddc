/*
 * Declares user32 functions and constants for Platform Invoke, plus two small wrappers.
 * GetWindowTitle reads a window caption into a fixed buffer, and MouseWheel turns a notch count
 * into a wheel event at the cursor. The hot-key members go together: RegisterHotKey with the MOD_
 * flags, then WM_HOTKEY messages to that window, then UnregisterHotKey with the same id.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Capturix.Core.Interop;

/// <summary>Funciones de Windows sin equivalente en Windows Forms.</summary>
public static class Native
{
    /// <summary>La ventana no aparece en capturas ni grabaciones.</summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// These flags combine with bitwise OR into RegisterHotKey's modifiers argument, e.g.
    /// MOD_CONTROL | MOD_SHIFT = 0x6.
    /// </summary>
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;
    public const int WM_HOTKEY = 0x0312;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    /// <summary>
    /// One wheel notch, so MouseWheel(-3) sends -360, which is three notches down.
    /// </summary>
    public const int WHEEL_DELTA = 120;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    /// <summary>
    /// SetLastError lets a caller read Marshal.GetLastWin32Error when registration fails, such as
    /// when the combination is already taken.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public static string GetWindowTitle(IntPtr hWnd)
    {
        // maxCount is the buffer capacity, so titles longer than 511 characters come back cut. The
        // call's result is not checked, and a window with no title gives an empty string.
        var text = new StringBuilder(512);
        GetWindowText(hWnd, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>Gira la rueda del ratón donde está el cursor; negativo = hacia abajo.</summary>
    public static void MouseWheel(int notches) => mouse_event(MOUSEEVENTF_WHEEL, 0, 0, notches * WHEEL_DELTA, UIntPtr.Zero);
}
