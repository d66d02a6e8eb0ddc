using Capturix.Core.Interop;

namespace Capturix.Core.Hotkeys;

/// <summary>Un atajo global: modificadores (MOD_*) y una tecla.</summary>
public readonly record struct HotkeyBinding(uint Modifiers, Keys Key)
{
    /// <summary>Texto como "Ctrl+Shift+S": Ctrl, Alt, Shift o Win unidos por '+', y al final una tecla por su nombre de <see cref="Keys"/>.</summary>
    public static bool TryParse(string text, out HotkeyBinding binding)
    {
        binding = default;
        var parts = (text ?? "").Split('+').Select(p => p.Trim()).ToArray();
        uint modifiers = 0;
        foreach (var part in parts.Take(parts.Length - 1))
        {
            uint flag = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => Native.MOD_CONTROL,
                "alt" => Native.MOD_ALT,
                "shift" => Native.MOD_SHIFT,
                "win" => Native.MOD_WIN,
                _ => 0,
            };
            if (flag == 0 || (modifiers & flag) != 0) return false;
            modifiers |= flag;
        }
        var last = parts[parts.Length - 1];
        if (int.TryParse(last, out _)
            || !Enum.TryParse<Keys>(last, true, out var key) || !Enum.IsDefined(typeof(Keys), key)
            || (key & Keys.Modifiers) != 0 || key is Keys.None or Keys.ControlKey or Keys.ShiftKey or Keys.Menu
                or Keys.LWin or Keys.RWin or Keys.LControlKey or Keys.RControlKey or Keys.LShiftKey or Keys.RShiftKey
                or Keys.LMenu or Keys.RMenu)
            return false;
        binding = new HotkeyBinding(modifiers, key);
        return true;
    }
}
