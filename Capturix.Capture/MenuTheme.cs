namespace Capturix.Capture;

/// <summary>Colores del menú de la bandeja, claro u oscuro, también en sus submenús.</summary>
internal static class MenuTheme
{
    public static void Apply(ContextMenuStrip menu, bool dark)
    {
        var back = dark ? Color.FromArgb(43, 43, 43) : SystemColors.Menu;
        var fore = dark ? Color.FromArgb(240, 240, 240) : SystemColors.MenuText;
        menu.RenderMode = ToolStripRenderMode.Professional;
        Apply(menu, back, fore);
    }

    /// <summary>
    /// Each drop-down is its own ToolStrip, so submenus are coloured by recursion. Items added
    /// after this call keep their default colours.
    /// </summary>
    private static void Apply(ToolStrip strip, Color back, Color fore)
    {
        strip.BackColor = back;
        strip.ForeColor = fore;
        foreach (ToolStripItem item in strip.Items)
        {
            item.BackColor = back;
            item.ForeColor = fore;
            if (item is ToolStripMenuItem { HasDropDownItems: true } menuItem) Apply(menuItem.DropDown, back, fore);
        }
    }
}
