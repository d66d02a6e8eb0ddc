/*
 * Writes an animated GIF as frames arrive. The constructor emits the header, a fixed palette and
 * the loop extension. WriteFrame maps each frame to palette indices and holds it as pending. A
 * pending frame is written only when a different frame arrives or Complete runs, since its delay
 * is the distance to the next frame's slot. Dispose only closes the stream, so without Complete
 * the last frame and the trailer are missing.
 */
namespace Capturix.Core.Recording;

/// <summary>
/// GIF animado propio: GIF89a que se repite sin fin, fotogramas completos tomados a los fps del
/// destino, un fotograma igual al anterior se funde con él (suma su duración), paleta fija de
/// 6×7×6 colores y compresión LZW.
/// </summary>
public sealed class GifSink : IFrameSink
{
    /// <summary>
    /// 6×7×6 = 252 colours, indices 0 to 251. Table entries 252 to 255 are filler that Quantize
    /// never produces.
    /// </summary>
    private const int RedLevels = 6, GreenLevels = 7, BlueLevels = 6;
    private readonly Stream _out;
    private readonly int _width, _height, _fps;
    private byte[]? _pending;
    private long _pendingSlot, _nextSlot;
    private bool _completed;

    public GifSink(string path, int width, int height, int fps)
    {
        (_width, _height, _fps) = (width, height, fps);
        _out = new BufferedStream(File.Create(path));
        Write("GIF89a");
        WriteShort(width); WriteShort(height);
        _out.WriteByte(0xF7); // tabla global de 256 colores
        _out.WriteByte(0); _out.WriteByte(0);
        for (int i = 0; i < 256; i++)
        {
            // Index i splits as red·42 + green·6 + blue. For example, 100 = 2·42 + 2·6 + 4 gives
            // red 102, green 85, blue 204.
            _out.WriteByte(Level(i / (GreenLevels * BlueLevels) % RedLevels, RedLevels));
            _out.WriteByte(Level(i / BlueLevels % GreenLevels, GreenLevels));
            _out.WriteByte(Level(i % BlueLevels, BlueLevels));
        }
        _out.Write([0x21, 0xFF, 0x0B], 0, 3);
        Write("NETSCAPE2.0");
        _out.Write([0x03, 0x01, 0x00, 0x00, 0x00], 0, 5); // repetir siempre
    }

    private static byte Level(int index, int levels) => (byte)(index * 255 / (levels - 1));

    public void WriteFrame(byte[] bgra, int stride, long timestamp100ns)
    {
        // The slot is the frame index at the target rate: at 10 fps, 12,500,000 (1.25 s) gives
        // slot 12.
        long slot = timestamp100ns * _fps / 10_000_000;
        if (_pending is not null && slot < _nextSlot) return; // ya hay fotograma en esa posición
        var indexed = Quantize(bgra, stride);
        // This is set before the duplicate check, so a repeated image still pushes the end of the
        // pending frame forward.
        _nextSlot = slot + 1;
        if (_pending is not null)
        {
            if (indexed.AsSpan().SequenceEqual(_pending)) return;
            // The delay in slots runs from the pending frame's start to this frame. Pending at
            // slot 3 and this frame at slot 7 gives 4 slots.
            WriteImage(_pending, slot - _pendingSlot);
        }
        (_pending, _pendingSlot) = (indexed, slot);
    }

    private byte[] Quantize(byte[] bgra, int stride)
    {
        var indexed = new byte[_width * _height];
        // Each channel is rounded to its nearest level with (v·(levels−1)+127)/255, e.g. red 200
        // becomes level 4 of 0..5. Alpha is ignored and stride padding is skipped.
        for (int y = 0, i = 0; y < _height; y++)
            for (int x = 0, p = y * stride; x < _width; x++, p += 4, i++)
                indexed[i] = (byte)((bgra[p + 2] * (RedLevels - 1) + 127) / 255 * GreenLevels * BlueLevels
                                    + (bgra[p + 1] * (GreenLevels - 1) + 127) / 255 * BlueLevels
                                    + (bgra[p] * (BlueLevels - 1) + 127) / 255);
        return indexed;
    }

    private void WriteImage(byte[] indexed, long slots)
    {
        // GIF delays are in hundredths of a second. One slot at 30 fps is 3.33, written as 3, and
        // the delay is never below 2.
        int delay = (int)Math.Max(2, Math.Round(slots * 100.0 / _fps));
        // Graphic control extension whose flags byte 0x04 sets disposal to leave the frame in
        // place, with no transparency.
        _out.Write([0x21, 0xF9, 0x04, 0x04], 0, 4);
        WriteShort(delay);
        _out.Write([0x00, 0x00, 0x2C, 0, 0, 0, 0], 0, 7);
        WriteShort(_width); WriteShort(_height);
        _out.WriteByte(0);
        // A minimum code size of 8 makes 256 the clear code and 257 the end code, with the first
        // codes 9 bits wide.
        _out.WriteByte(8);
        Lzw(indexed);
    }

    /// <summary>LZW de GIF: códigos de 9 a 12 bits, en subbloques de hasta 255 bytes.</summary>
    private void Lzw(byte[] data)
    {
        const int clear = 256, end = 257;
        var block = new byte[256];
        int blockLength = 0, bitBuffer = 0, bits = 0, codeSize = 9, nextCode = end + 1;
        var table = new Dictionary<int, int>();
        void Emit(int code)
        {
            bitBuffer |= code << bits;
            for (bits += codeSize; bits >= 8; bits -= 8, bitBuffer >>= 8)
            {
                block[++blockLength] = (byte)bitBuffer;
                if (blockLength == 255) Flush();
            }
        }
        void Flush()
        {
            block[0] = (byte)blockLength;
            _out.Write(block, 0, blockLength + 1);
            blockLength = 0;
        }

        Emit(clear);
        int prefix = data[0];
        for (int i = 1; i < data.Length; i++)
        {
            int key = prefix << 8 | data[i];
            if (table.TryGetValue(key, out var code)) { prefix = code; continue; }
            Emit(prefix);
            // Once all 4,096 codes are used, a clear code resets the table and the code width
            // instead of adding an entry.
            if (nextCode == 4096)
            {
                Emit(clear);
                table.Clear();
                (nextCode, codeSize) = (end + 1, 9);
            }
            else
            {
                if (nextCode == 1 << codeSize) codeSize++;
                table[key] = nextCode++;
            }
            prefix = data[i];
        }
        Emit(prefix);
        if (nextCode == 1 << codeSize && codeSize < 12) codeSize++;
        Emit(end);
        // Leftover bits below a whole byte go out zero-padded, and the 0 after the last sub-block
        // ends the image data.
        if (bits > 0) block[++blockLength] = (byte)bitBuffer;
        if (blockLength > 0) Flush();
        _out.WriteByte(0);
    }

    private void Write(string ascii) { foreach (var c in ascii) _out.WriteByte((byte)c); }

    private void WriteShort(int value) { _out.WriteByte((byte)value); _out.WriteByte((byte)(value >> 8)); }

    public void Complete()
    {
        if (_completed) return;
        _completed = true;
        if (_pending is not null) WriteImage(_pending, _nextSlot - _pendingSlot);
        _out.WriteByte(0x3B);
        _out.Flush();
    }

    public void Dispose() => _out.Dispose();
}
