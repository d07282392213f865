using System.Buffers.Binary;
using System.IO.Compression;

namespace PelroTro.Transport.Screen;

static partial class ScreenRegions
{
    /// <summary>
    /// Собирает команду областей: базовая последовательность, длина несжатых данных и brotli-блок
    /// (число плиток, затем для каждой плитки ее номер и строки BGRA). Возвращает null, когда
    /// команда не укладывается в бюджет отправки.
    /// </summary>
    private static byte[]? EncodeTiles(ScreenVideoFrame frame, long baseSequence, bool grayscale, int maxPayloadBytes, List<int> indexes, int changedPixels)
    {
        int columns = (frame.Width + Tile - 1) / Tile;
        int totalTiles = columns * ((frame.Height + Tile - 1) / Tile);
        // Returns null when nothing changed, when every tile changed (a full frame is sent
        // instead), when there are more indexes than a UInt16 count holds, or when the budget
        // cannot hold the header.
        if (indexes.Count == 0 || indexes.Count >= totalTiles || indexes.Count > ushort.MaxValue || maxPayloadBytes <= HeaderSize)
            return null;
        // Layout: a 2-byte count, 2 bytes per index, and 4 per changed pixel. changedPixels must
        // equal the pixel total of the listed tiles, which is checked after the loop.
        var raw = new byte[checked(2 + indexes.Count * 2 + changedPixels * 4)];
        BinaryPrimitives.WriteUInt16LittleEndian(raw, (ushort)indexes.Count);
        int position = 2;
        foreach (int index in indexes)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(position), (ushort)index);
            position += 2;
            var (left, top, tileWidth, tileHeight) = Bounds(index, columns, frame.Width, frame.Height);
            for (int y = top; y < top + tileHeight; y++)
            {
                var row = raw.AsSpan(position, tileWidth * 4);
                frame.Bgra.AsSpan((y * frame.Width + left) * 4, tileWidth * 4).CopyTo(row);
                if (grayscale)
                    for (int pixel = 0; pixel < row.Length; pixel += 4)
                    {
                        // In B, G, R order the weights 29 + 150 + 77 sum to 256, so >> 8
                        // normalizes. White stays 255 (255 * 256 >> 8).
                        byte luma = (byte)((row[pixel] * 29 + row[pixel + 1] * 150 + row[pixel + 2] * 77) >> 8);
                        row[pixel] = row[pixel + 1] = row[pixel + 2] = luma;
                    }
                position += row.Length;
            }
        }
        if (position != raw.Length)
            throw new InvalidOperationException("Размер областей экрана не совпал с числом измененных пикселей.");

        // The buffer is capped at the budget, so TryCompress fails, and null is returned, when the
        // compressed block does not fit. Quality 1 with window 22.
        var payload = new byte[Math.Min(maxPayloadBytes, HeaderSize + BrotliEncoder.GetMaxCompressedLength(raw.Length))];
        if (!BrotliEncoder.TryCompress(raw, payload.AsSpan(HeaderSize), out int written, 1, 22))
            return null;
        // The first 12 bytes of the header hold the base sequence (8) and the uncompressed length
        // (4), both little-endian.
        BinaryPrimitives.WriteInt64LittleEndian(payload, baseSequence);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8), raw.Length);
        return payload[..(HeaderSize + written)];
    }
}
