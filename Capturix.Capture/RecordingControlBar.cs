/*
 * Shows a floating, borderless, always-on-top bar with the state of a recording, and turns its
 * Pause and Stop buttons into PauseClicked and StopClicked events for the owner. The owner drives
 * the status label through ShowCountdown, ShowRecording and ShowSaving, and the bar itself keeps
 * no recording state. On Load it places itself next to the recorded region. Once its window handle
 * exists, it asks Windows to leave it out of screen capture.
 */
using System.Drawing;
using System.Windows.Forms;
using Capturix.Core.Interop;

namespace Capturix.Capture;

/// <summary>
/// Pequeña barra flotante de control de una grabación en curso (estado, pausa y parada).
/// Es "DRM content": nunca entra en el vídeo grabado.
/// </summary>
internal sealed class RecordingControlBar : Form
{
    private readonly Label _status;
    private readonly Button _pause;
    private readonly Button _stop;

    /// <summary>Se pulsó Detener.</summary>
    public event EventHandler? StopClicked;
    /// <summary>Se pulsó Pausar/Reanudar.</summary>
    public event EventHandler? PauseClicked;

    /// <param name="region">Región de pantalla que se graba; la barra se coloca bajo ella.</param>
    public RecordingControlBar(Rectangle region, string formatName)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(32, 32, 32);
        ForeColor = Color.White;
        Padding = new Padding(10, 6, 6, 6);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = BackColor,
            Margin = Padding.Empty,
        };

        _status = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = Color.White,
            Margin = new Padding(0, 6, 12, 0),
            Text = formatName + " · preparando…",
        };
        _pause = MakeButton("Pausa");
        _stop = MakeButton("■ Detener");

        // Clicks are forwarded with the bar as sender; if nothing is subscribed, nothing happens.
        _pause.Click += (_, _) => PauseClicked?.Invoke(this, EventArgs.Empty);
        _stop.Click += (_, _) => StopClicked?.Invoke(this, EventArgs.Empty);

        layout.Controls.AddRange(new Control[] { _status, _pause, _stop });
        Controls.Add(layout);

        // Placement waits for Load, so PlaceNear uses the Size the auto-sized layout has given the
        // bar by then.
        Load += (_, _) => Location = PlaceNear(region, Size);
    }

    private static Button MakeButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(60, 60, 60),
            Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(4, 2, 4, 2),
            Padding = new Padding(6, 2, 6, 2),
        };
    }

    private static Point PlaceNear(Rectangle region, Size size)
    {
        var screen = Screen.FromRectangle(region).WorkingArea;
        // The bar is centred on the region and clamped horizontally to the working area. For
        // example, a 640-wide region at x = 100 with a 300-wide bar gives x = 100 + 170 = 270.
        int x = Math.Clamp(region.Left + (region.Width - size.Width) / 2, screen.Left, screen.Right - size.Width);
        // A spot below the region with a 10 px gap is tried first, then one above; if neither
        // fits, the bar overlaps the inside of the region, 16 px up from its bottom edge.
        if (region.Bottom + 10 + size.Height <= screen.Bottom)
            return new Point(x, region.Bottom + 10);
        if (region.Top - 10 - size.Height >= screen.Top)
            return new Point(x, region.Top - 10 - size.Height);
        return new Point(x, region.Bottom - size.Height - 16);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This is set in OnHandleCreated so the capture exclusion applies to whatever handle the
        // form gets, including a recreated one.
        Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);
    }

    /// <summary>Muestra la cuenta atrás de inicio.</summary>
    public void ShowCountdown(int seconds) => _status.Text = $"Empieza en {seconds}…";

    /// <summary>Refleja el tiempo y el estado de pausa de la grabación.</summary>
    public void ShowRecording(TimeSpan elapsed, bool paused, string formatName)
    {
        _status.Text = paused
            ? $"⏸ {formatName} {elapsed:mm\\:ss} (en pausa)"
            : $"● {formatName} {elapsed:mm\\:ss}";
        _status.ForeColor = paused ? Color.Gold : Color.FromArgb(255, 90, 90);
        // The button caption names the action it would take next.
        _pause.Text = paused ? "Reanudar" : "Pausa";
    }

    /// <summary>Muestra la fase de cierre del archivo.</summary>
    public void ShowSaving()
    {
        _status.Text = "Guardando…";
        // Both buttons are disabled so no further Pause or Stop events fire while the file is
        // being finalised.
        _pause.Enabled = false;
        _stop.Enabled = false;
    }
}
