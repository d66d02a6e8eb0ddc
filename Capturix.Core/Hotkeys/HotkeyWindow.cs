using Capturix.Core.Interop;

namespace Capturix.Core.Hotkeys;

/// <summary>Ventana oculta que recibe los atajos globales (WM_HOTKEY) y ejecuta su acción.</summary>
public sealed class HotkeyWindow : NativeWindow, IDisposable
{
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "" });

    /// <summary>Registra el atajo; false si otra aplicación ya lo usa.</summary>
    public bool Register(HotkeyBinding binding, Action action)
    {
        var id = _nextId++;
        if (!Native.RegisterHotKey(Handle, id, binding.Modifiers, (uint)binding.Key)) return false;
        _actions[id] = action;
        return true;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_HOTKEY && _actions.TryGetValue(m.WParam.ToInt32(), out var action))
            action();
        else
            base.WndProc(ref m);
    }

    public void Dispose()
    {
        foreach (var id in _actions.Keys) Native.UnregisterHotKey(Handle, id);
        _actions.Clear();
        try
        {
            DestroyHandle();
        }
        catch (InvalidCastException)
        {
            // Mono's X11 driver takes every window it destroys for a control's; the handle is let go instead.
            ReleaseHandle();
        }
    }
}
