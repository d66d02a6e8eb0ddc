using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capturix.Core.Interop;

namespace Capturix.Core.Capture;

/// <summary>
/// Captura con desplazamiento: gira la rueda sobre la ventana de la región, captura tras cada paso,
/// busca cuánto se movió el contenido comparando filas con la captura anterior y añade solo las
/// filas nuevas.
/// </summary>
public sealed class ScrollingCapture
{
    /// <summary>Alto máximo de la imagen cosida.</summary>
    public const int MaxHeight = 20_000;
    private const int NotchesPerStep = 1;
    private const int SettleMs = 200;

    public async Task<Bitmap> RunAsync(Rectangle region, IProgress<string> progress)
    {
        var rows = new List<int[]>();
        // Lo que tapaba la región (el selector) tiene que repintarse antes de la primera captura.
        var previous = await CaptureSettledAsync(region);
        rows.AddRange(previous);
        progress.Report($"Capturando… {rows.Count} px");
        while (rows.Count < MaxHeight)
        {
            Cursor.Position = new Point(region.X + region.Width / 2, region.Y + region.Height / 2);
            Native.MouseWheel(-NotchesPerStep);
            var next = await CaptureSettledAsync(region);
            var moved = FindShift(previous, next);
            // Un paso que no trae nada nuevo es el final del contenido.
            if (moved == 0) break;
            rows.AddRange(next.Skip(next.Count - moved).Take(MaxHeight - rows.Count));
            previous = next;
            progress.Report($"Capturando… {rows.Count} px");
        }
        progress.Report($"Terminado: {region.Width} × {rows.Count} px");
        return ToBitmap(rows, region.Width);
    }

    /// <summary>Captura la región cuando deja de cambiar (desplazamiento suave, repintado lento).</summary>
    private static async Task<List<int[]>> CaptureSettledAsync(Rectangle region)
    {
        await Task.Delay(SettleMs);
        var rows = CaptureRows(region);
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(SettleMs / 2);
            var again = CaptureRows(region);
            if (FindShift(rows, again) == 0) break;
            rows = again;
        }
        return rows;
    }

    /// <summary>
    /// Cuántas filas subió el contenido: el menor desplazamiento con el que las filas de
    /// <paramref name="next"/> coinciden con las de <paramref name="previous"/> desde ese punto;
    /// 0 si no cambió nada y el alto entero si no hay coincidencia.
    /// </summary>
    public static int FindShift(IReadOnlyList<int[]> previous, IReadOnlyList<int[]> next)
    {
        var a = previous.Select(RowKey).ToArray();
        var b = next.Select(RowKey).ToArray();
        for (int shift = 0; shift < a.Length; shift++)
        {
            int i = 0;
            while (shift + i < a.Length && a[shift + i] == b[i] && previous[shift + i].SequenceEqual(next[i])) i++;
            if (shift + i == a.Length) return shift;
        }
        return b.Length;
    }

    private static long RowKey(int[] row)
    {
        long hash = 17;
        foreach (var px in row) hash = hash * 31 + px;
        return hash;
    }

    private static List<int[]> CaptureRows(Rectangle region)
    {
        using var bitmap = ScreenCapture.Capture(region);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var rows = new List<int[]>(bitmap.Height);
        for (int y = 0; y < bitmap.Height; y++)
        {
            var row = new int[bitmap.Width];
            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            rows.Add(row);
        }
        bitmap.UnlockBits(data);
        return rows;
    }

    private static Bitmap ToBitmap(List<int[]> rows, int width)
    {
        var bitmap = new Bitmap(width, rows.Count, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, rows.Count), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < rows.Count; y++)
            Marshal.Copy(rows[y], 0, data.Scan0 + y * data.Stride, width);
        bitmap.UnlockBits(data);
        return bitmap;
    }
}
