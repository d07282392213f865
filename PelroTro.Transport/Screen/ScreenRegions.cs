using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

namespace PelroTro.Transport.Screen;

/// <summary>
/// Обновления по измененным областям вместо полного кадра. Новый BGRA-кадр сравнивается с предыдущим
/// плитками 64x64 построчно на уровне памяти (SequenceEqual); измененные плитки передаются одной командой,
/// данные которой сжаты brotli.
/// </summary>
static partial class ScreenRegions
{
    private const int Tile = 64;
    private const int HeaderSize = 12;

    /// <summary>
    /// Готовит обновление по областям в бюджет отправки. Возвращает null, когда изменения или сам бюджет
    /// велики, и тогда идет полный кадр: так полноэкранное движение не тратит вычисления зря.
    /// </summary>
    public static byte[]? Encode(ScreenVideoFrame previous, long baseSequence, ScreenVideoFrame current, bool grayscale = false, int maxPayloadBytes = 4 * 1024 * 1024)
    {
        var (width, height, bgra) = current;
        int columns = (width + Tile - 1) / Tile;
        int totalTiles = columns * ((height + Tile - 1) / Tile);
        var changed = new List<int>();
        int changedPixels = 0;
        for (int index = 0; index < totalTiles; index++)
        {
            var (left, top, tileWidth, tileHeight) = Bounds(index, columns, width, height);
            for (int y = top; y < top + tileHeight; y++)
            {
                // previous.Bgra is read at current's offsets, so both frames must share width and
                // height.
                int offset = (y * width + left) * 4;
                // Сравнение строки плитки целиком ищет первое отличие в памяти, не по одному пикселю.
                if (!bgra.AsSpan(offset, tileWidth * 4).SequenceEqual(previous.Bgra.AsSpan(offset, tileWidth * 4)))
                {
                    changed.Add(index);
                    changedPixels += tileWidth * tileHeight;
                    if (IsLargeUpdate(changedPixels, width, height))
                        return null;
                    break;
                }
            }
        }

        // Нечего менять: пустая команда.
        return changed.Count == 0 ? Array.Empty<byte>() : EncodeTiles(current, baseSequence, grayscale, maxPayloadBytes, changed, changedPixels);
    }

    // Передает неизменный кадр по частям: очередные плитки начиная с nextTile, число которых делится
    // пополам, пока команда не уложится в бюджет.
    internal static byte[]? Refine(ScreenVideoFrame frame, long baseSequence, bool grayscale, int budget, ref int nextTile)
    {
        int columns = (frame.Width + Tile - 1) / Tile;
        int totalTiles = columns * ((frame.Height + Tile - 1) / Tile);
        if (budget <= HeaderSize || nextTile >= totalTiles)
            return null;
        var indexes = new List<int>(Tile);
        int pixels = 0;
        // Tile doubles as a cap of 64 tiles per command. The loop stops before the batch would
        // count as a large update.
        for (int index = nextTile; index < totalTiles && indexes.Count < Tile; index++)
        {
            var (_, _, tileWidth, tileHeight) = Bounds(index, columns, frame.Width, frame.Height);
            if (IsLargeUpdate(pixels + tileWidth * tileHeight, frame.Width, frame.Height))
                break;
            pixels += tileWidth * tileHeight;
            indexes.Add(index);
        }
        while (indexes.Count > 0)
        {
            var payload = EncodeTiles(frame, baseSequence, grayscale, budget, indexes, pixels);
            if (payload != null)
            {
                // The cursor moves only after a command is built, so a null result leaves nextTile
                // where it was.
                nextTile += indexes.Count;
                return payload;
            }
            // Halving goes 64, 32, 16 and so on down to 1. Pixels must stay in step with the
            // trimmed list because EncodeTiles receives both. An empty list ends in null.
            int half = indexes.Count / 2;
            for (int i = half; i < indexes.Count; i++)
            {
                var (_, _, width, height) = Bounds(indexes[i], columns, frame.Width, frame.Height);
                pixels -= width * height;
            }
            indexes.RemoveRange(half, indexes.Count - half);
        }

        return null;
    }

    /// <summary>
    /// Применяет обновление к предыдущему BGRA-кадру принимающего. База обязана совпасть с последовательностью
    /// его опорного кадра, иначе обновление отклоняется.
    /// </summary>
    public static ScreenVideoFrame Decode(ScreenVideoFrame previous, long baseSequence, byte[] payload)
    {
        var (width, height, referenceBgra) = previous;
        int columns = (width + Tile - 1) / Tile;
        int totalTiles = columns * ((height + Tile - 1) / Tile);

        // Header is an 8-byte little-endian base sequence, then a 4-byte raw length, then the
        // brotli data.
        if (payload.Length <= HeaderSize || BinaryPrimitives.ReadInt64LittleEndian(payload) != baseSequence)
            throw new InvalidDataException("Обновление относится к другому кадру экрана.");
        int rawLength = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        // Граница: счетчик и номера плиток по 2 байта плюс не больше трех четвертей кадра.
        if (rawLength > 2 * (1 + totalTiles) + referenceBgra.Length * 3 / 4 || rawLength <= 2)
            throw new InvalidDataException("Недопустимый размер областей экрана.");
        byte[] raw = new byte[rawLength];
        using (var decoder = new BrotliDecoder())
        {
            var compressed = payload.AsSpan(HeaderSize);
            var status = decoder.Decompress(compressed, raw, out int consumed, out int produced);
            // Every compressed byte must be consumed and exactly rawLength bytes produced, so
            // trailing or short data is rejected.
            if (status != OperationStatus.Done || consumed != compressed.Length || produced != raw.Length)
                throw new InvalidDataException("Повреждены данные областей экрана.");
        }

        using var body = new MemoryStream(raw, false);
        using var reader = new BinaryReader(body);
        ushort count = reader.ReadUInt16();
        if (count == 0 || count >= totalTiles)
            throw new InvalidDataException("Недопустимое число областей экрана.");
        // Обновление меняет копию опорного кадра.
        byte[] result = (byte[])referenceBgra.Clone();
        int previousTile = -1;
        int changedPixels = 0;
        for (int tile = 0; tile < count; tile++)
        {
            int index = reader.ReadUInt16();
            // Номера плиток строго возрастают и не выходят за кадр.
            if (index <= previousTile || index >= totalTiles)
                throw new InvalidDataException("Недопустимые координаты области экрана.");
            previousTile = index;
            var (left, top, tileWidth, tileHeight) = Bounds(index, columns, width, height);
            changedPixels += tileWidth * tileHeight;
            if (IsLargeUpdate(changedPixels, width, height))
                throw new InvalidDataException("Области выходят за допустимую долю экрана.");
            for (int y = top; y < top + tileHeight; y++)
                body.ReadExactly(result.AsSpan((y * width + left) * 4, tileWidth * 4));
        }

        // Leftover pixel bytes mean the count and the data disagree.
        if (body.Position != body.Length)
            throw new InvalidDataException("Лишние данные в обновлении экрана.");
        return new ScreenVideoFrame(width, height, result);
    }

    private static (int left, int top, int width, int height) Bounds(int index, int columns, int width, int height)
    {
        // Edge tiles are trimmed. At height 1080 the last row starts at 1024 and is 56 pixels
        // tall.
        int left = index % columns * Tile;
        int top = index / columns * Tile;
        return (left, top, Math.Min(Tile, width - left), Math.Min(Tile, height - top));
    }

    /// <summary>
    /// An update counts as large at three quarters of the frame. For 1920x1080 that is 1555200
    /// changed pixels or more.
    /// </summary>
    private static bool IsLargeUpdate(int changed, int width, int height) => changed * 4 >= width * height * 3;
}
