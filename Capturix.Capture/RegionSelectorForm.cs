using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Capturix.Core.Capture;

namespace Capturix.Capture;

/// <summary>
/// Selector interactivo de región: una instantánea de todas las pantallas atenuada a pantalla completa,
/// detección de la ventana bajo el cursor y zoom estilo lupa con el código de color.
/// </summary>
internal sealed class RegionSelectorForm : Form
{
    private const int DragThreshold = 4;
    private const int MagnifierSource = 15;
    private const int MagnifierZoom = 8;       // 15 x 8 = 120 px
    private const int MagnifierSize = MagnifierSource * MagnifierZoom;
    private const int InfoHeight = 40;

    private static readonly Color Accent = Color.FromArgb(0xFF, 0x00, 0x99, 0xFF);

    private readonly Bitmap _screenshot;
    private readonly Bitmap _dimmed;
    private readonly Rectangle _virtualBounds;
    private readonly IReadOnlyList<WindowInfo> _windows;
    private readonly Font _infoFont = new("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
    private readonly Pen _accentPen = new(Accent, 2);

    private Point _cursor;
    private Point _dragStart;
    private bool _mouseDown;
    private bool _dragging;
    private Rectangle _hoverWindow;   // coordenadas de cliente; vacío si ninguna ventana
    private Rectangle _lastDirty;     // zona a repintar además de la actual

    /// <summary>
    /// Rectángulo seleccionado en coordenadas de PANTALLA REAL. Si el formulario se cierra con
    /// <see cref="DialogResult.OK"/> contiene la selección, siempre de tamaño válido.
    /// </summary>
    public Rectangle SelectedScreenRect { get; private set; }

    /// <summary>
    /// The screenshot is indexed in client coordinates, so its origin must match the top-left of
    /// virtualBounds pixel for pixel. This form never disposes it.
    /// </summary>
    public RegionSelectorForm(Bitmap screenshot, Rectangle virtualBounds,
        IReadOnlyList<WindowInfo> windows)
    {
        _screenshot = screenshot;
        _virtualBounds = virtualBounds;
        _windows = windows;
        _dimmed = CreateDimmed(screenshot);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;       // mapeo píxel a píxel estricto
        Bounds = virtualBounds;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint, true);
    }

    private static Bitmap CreateDimmed(Bitmap source)
    {
        // Dims a copy so _screenshot stays undimmed for the selection interior and the magnifier.
        // An alpha of 110 darkens by about 43%.
        var dimmed = new Bitmap(source);
        using var g = Graphics.FromImage(dimmed);
        using var veil = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
        g.FillRectangle(veil, 0, 0, dimmed.Width, dimmed.Height);
        return dimmed;
    }

    /// <inheritdoc />
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Bounds = _virtualBounds;   // se vuelve a fijar por si el sistema ajustó el tamaño al mostrar
        Activate();
        _cursor = PointToClient(Cursor.Position);
        UpdateHover();
        Invalidate();
    }

    /// <summary>Rectangulo actual a mostrar: el arrastrado o, si no se ha arrastrado, el de la ventana bajo el cursor.</summary>
    private Rectangle CurrentSelection => _dragging ? NormalizedRect(_dragStart, _cursor) : _hoverWindow;

    /// <summary>
    /// Right and bottom are exclusive, so +1 includes both corner pixels. A press and release at
    /// one point gives 1×1.
    /// </summary>
    private static Rectangle NormalizedRect(Point a, Point b) => Rectangle.FromLTRB(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
        Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);

    /// <summary>Recalcula la ventana destacada a partir de la posición actual del cursor.</summary>
    private void UpdateHover()
    {
        // Window bounds are in screen coordinates, which can be negative left of or above the
        // primary screen. The cursor is shifted by the virtual origin before hit testing, and the
        // result is shifted back.
        var hit = WindowEnumerator.HitTest(_windows,
            new Point(_cursor.X + _virtualBounds.X, _cursor.Y + _virtualBounds.Y));
        var rect = hit?.Bounds ?? Rectangle.Empty;
        rect.Offset(-_virtualBounds.X, -_virtualBounds.Y);
        rect.Intersect(ClientRectangle);
        _hoverWindow = rect;
    }

    /// <inheritdoc />
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            Cancel();
        }
        else if (e.Button == MouseButtons.Left)
        {
            _mouseDown = true;
            _dragStart = e.Location;
        }
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
        _cursor = e.Location;
        // A drag starts only once the pointer moves more than 4 px on either axis from the press.
        // Small jitter during a click therefore still selects the hovered window.
        if (_mouseDown && !_dragging
            && (Math.Abs(e.X - _dragStart.X) > DragThreshold || Math.Abs(e.Y - _dragStart.Y) > DragThreshold))
        {
            _dragging = true;
        }
        if (!_dragging)
            UpdateHover();
        InvalidateChanged();
    }

    /// <inheritdoc />
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !_mouseDown)
            return;
        _mouseDown = false;
        var selection = CurrentSelection;
        // With no window under the cursor, a plain click gives an empty selection, so nothing is
        // accepted and the form stays open.
        if (selection.Width >= 2 && selection.Height >= 2)
            Accept(selection);      // un clic sin arrastrar acaba seleccionando la ventana bajo el cursor
        else
            _dragging = false;      // selección degenerada: vuelve a estado de hover
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape:
                Cancel();
                break;
            case Keys.Enter:
            case Keys.Space:
                // With no window under the cursor, the whole virtual screen is taken.
                Accept(_hoverWindow.IsEmpty ? ClientRectangle : _hoverWindow);
                break;
            case Keys.Left:
            case Keys.Right:
            case Keys.Up:
            case Keys.Down:
                NudgeCursor(e.KeyCode, e.Shift ? 10 : 1);
                break;
        }
    }

    private void NudgeCursor(Keys key, int step)
    {
        var p = Cursor.Position;          // mover el cursor real regenera también el zoom y el color
        p.X += key switch { Keys.Right => step, Keys.Left => -step, _ => 0 };
        p.Y += key switch { Keys.Down => step, Keys.Up => -step, _ => 0 };
        Cursor.Position = p;
    }

    /// <summary>
    /// Recorta el rectángulo de cliente indicado al formulario, lo pasa a coordenadas de
    /// pantalla real, lo guarda como selección y cierra con <see cref="DialogResult.OK"/>.
    /// </summary>
    private void Accept(Rectangle clientRect)
    {
        // Clamped to the form first, then moved from client to screen coordinates by the virtual
        // origin.
        clientRect.Intersect(ClientRectangle);
        clientRect.Offset(_virtualBounds.X, _virtualBounds.Y);
        SelectedScreenRect = clientRect;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Cancel()
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>Repinta solo la zona afectada por el último cambio (lo que se ensucia, no la pantalla).</summary>
    private void InvalidateChanged()
    {
        // Invalidates the union of this state and the previous one, so the old outline, label and
        // magnifier get repainted from the dimmed image.
        var current = Rectangle.Union(Inflate(CurrentSelection, 44), MagnifierBounds());
        current = Rectangle.Union(current, SizeLabelBounds(CurrentSelection));
        Invalidate(Rectangle.Union(current, _lastDirty));
        _lastDirty = current;
    }

    private static Rectangle Inflate(Rectangle r, int by)
    {
        // An empty rectangle stays empty. Inflating it would give an 88×88 box at the origin,
        // which Union would then add to the dirty area.
        if (r.IsEmpty)
            return r;
        r.Inflate(by, by);
        return r;
    }

    // OnPaint cubre por completo la zona recortada; no se borra el fondo para evitar parpadeos.
    /// <inheritdoc />
    protected override void OnPaintBackground(PaintEventArgs e) { }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var clip = e.ClipRectangle;
        // Only the clip is redrawn from the dimmed copy. The selection interior is then
        // overwritten with the undimmed screenshot.
        g.DrawImage(_dimmed, clip, clip, GraphicsUnit.Pixel);

        var selection = CurrentSelection;
        if (!selection.IsEmpty)
        {
            var visible = Rectangle.Intersect(selection, clip);
            if (!visible.IsEmpty)
                g.DrawImage(_screenshot, visible, visible, GraphicsUnit.Pixel);
            // Uses one less than width and height, because DrawRectangle covers one pixel more
            // than the size given.
            g.DrawRectangle(_accentPen, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
            DrawSizeLabel(g, selection);
        }

        if (_dragging || selection.IsEmpty)
            DrawCrosshair(g);
        DrawMagnifier(g);
    }

    private void DrawCrosshair(Graphics g)
    {
        using var pen = new Pen(Color.FromArgb(160, Accent), 1) { DashStyle = DashStyle.Dash };
        g.DrawLine(pen, _cursor.X, 0, _cursor.X, ClientSize.Height);
        g.DrawLine(pen, 0, _cursor.Y, ClientSize.Width, _cursor.Y);
    }

    /// <summary>Etiqueta de tamaño encima de la selección (o debajo si no cabe).</summary>
    private Rectangle SizeLabelBounds(Rectangle selection)
    {
        if (selection.IsEmpty)
            return Rectangle.Empty;
        // Places the label 26 px above the selection if that stays on screen, else 4 px inside its
        // top edge.
        int top = selection.Y - 26 >= 0 ? selection.Y - 26 : selection.Y + 4;
        return new Rectangle(selection.X, top, 140, 24);
    }

    private void DrawSizeLabel(Graphics g, Rectangle selection)
    {
        var bounds = SizeLabelBounds(selection);
        var text = $"{selection.Width} × {selection.Height}";
        using var backing = new SolidBrush(Color.FromArgb(200, 20, 20, 20));
        var measured = g.MeasureString(text, _infoFont);
        g.FillRectangle(backing, bounds.X, bounds.Y, measured.Width + 12, bounds.Height);
        g.DrawString(text, _infoFont, Brushes.White, bounds.X + 6, bounds.Y + 4);
    }

    /// <summary>
    /// Zona que ocuparía la lupa: a 24px por debajo y a la derecha del cursor; se pliega hacia
    /// arriba o a la izquierda (por separado) si se sale de la pantalla.
    /// </summary>
    private Rectangle MagnifierBounds()
    {
        // The extra InfoHeight holds the info strip, and the 2 px added to the result covers the
        // outline pen. x and y fold independently, so near the bottom-right corner the magnifier
        // sits above and to the left.
        int w = MagnifierSize, h = MagnifierSize + InfoHeight;
        int x = _cursor.X + 24;
        int y = _cursor.Y + 24;
        if (x + w > ClientSize.Width)
            x = _cursor.X - 24 - w;
        if (y + h > ClientSize.Height)
            y = _cursor.Y - 24 - h;
        return new Rectangle(x, y, w + 2, h + 2);
    }

    private void DrawMagnifier(Graphics g)
    {
        var bounds = MagnifierBounds();
        var source = new Rectangle(bounds.X, bounds.Y, MagnifierSize, MagnifierSize);
        int half = MagnifierSource / 2;
        // Samples 15×15 source pixels centred on the cursor. With half = 7 the cursor pixel is the
        // eighth, drawn at offset 7×8 = 56 in the 120 px view.
        var sample = new Rectangle(_cursor.X - half, _cursor.Y - half, MagnifierSource, MagnifierSource);

        var state = g.Save();
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // NearestNeighbor with a Half offset maps each source pixel to a sharp 8×8 block without a
        // half-pixel shift. Save/Restore keeps these modes from affecting the text drawn later.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.FillRectangle(Brushes.Black, source);                // píxeles fuera de la captura
        g.DrawImage(_screenshot, source, sample, GraphicsUnit.Pixel);
        g.Restore(state);

        using (var cross = new Pen(Color.White, 1))
            g.DrawRectangle(cross, source.X + half * MagnifierZoom, source.Y + half * MagnifierZoom,
                MagnifierZoom, MagnifierZoom);
        g.DrawRectangle(_accentPen, source);

        var color = SamplePixel(_cursor);
        // Coordinates are shown in screen space, while the colour is sampled in client space.
        int screenX = _cursor.X + _virtualBounds.X, screenY = _cursor.Y + _virtualBounds.Y;
        var info = new Rectangle(bounds.X, source.Bottom, MagnifierSize, InfoHeight);
        using (var backing = new SolidBrush(Color.FromArgb(220, 20, 20, 20)))
        {
            g.FillRectangle(backing, info);
            using (var swatch = new SolidBrush(color))
                g.FillRectangle(swatch, info.X + 6, info.Y + 8, 14, 14);
            g.DrawString($"({screenX}, {screenY})\n#{color.R:X2}{color.G:X2}{color.B:X2}",
                _infoFont, Brushes.White, info.X + 26, info.Y + 2);
        }
    }

    /// <summary>
    /// Píxel de la captura bajo un punto de cliente. Fuera de los límites devuelve negro y no
    /// lanza excepción.
    /// </summary>
    private Color SamplePixel(Point p)
    {
        if (p.X < 0 || p.Y < 0 || p.X >= _screenshot.Width || p.Y >= _screenshot.Height)
            return Color.Black;
        return _screenshot.GetPixel(p.X, p.Y);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // _screenshot is left to the caller that passed it in.
            _dimmed.Dispose();
            _infoFont.Dispose();
            _accentPen.Dispose();
        }
        base.Dispose(disposing);
    }
}
