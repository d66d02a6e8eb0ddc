namespace Capturix.Capture;

/// <summary>Ventanita siempre encima, junto a la región, con el progreso de la captura con desplazamiento.</summary>
internal sealed class ScrollStatusForm : Form
{
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.White, Padding = new Padding(8), Text = "Preparando…" };

    public ScrollStatusForm(Rectangle region)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(32, 32, 32);
        Size = new Size(220, 36);
        Controls.Add(_status);
        // A la derecha de la región si cabe; si no, a su izquierda. Nunca encima de lo que se captura.
        var screen = Screen.FromRectangle(region).WorkingArea;
        Location = region.Right + 10 + Width <= screen.Right
            ? new Point(region.Right + 10, region.Top)
            : new Point(Math.Max(screen.Left, region.Left - 10 - Width), region.Top);
    }

    /// <summary>Sin activarse: el foco y la rueda siguen en la ventana que se desplaza.</summary>
    protected override bool ShowWithoutActivation => true;

    public void SetStatus(string text) => _status.Text = text;
}
