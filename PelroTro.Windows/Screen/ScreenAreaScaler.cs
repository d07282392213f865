/*
 * Downscales one captured frame into the visible area of a BGRA output buffer by box averaging.
 * Copy computes the column boundaries once. For each output row it sums blue, green and red over
 * every source row and column that row covers, then writes rounded means with opaque alpha. Each
 * source row is read, either raw or through the FP16 converter, into one reused int buffer. Only
 * the visible width and height are written; the rest of each stride-wide row is left as it was.
 */
using System.Runtime.InteropServices;
using PelroTro.Transport.Screen;

namespace PelroTro.Windows.Screen;

/// <summary>
/// Shrinks the captured desktop (SourceWidth × SourceHeight, BGRA8 or FP16 rows) into the visible part of the
/// stream surface by area averaging: each output pixel is the mean of the source pixels it covers.
/// </summary>
internal static class ScreenAreaScaler
{
    internal static void Copy(nint source, int pitch, ScreenSurface surface, byte[] pixels, ScreenFp16Converter? fp16)
    {
        int sourceWidth = surface.SourceWidth, sourceHeight = surface.SourceHeight;
        int width = surface.VisibleWidth, height = surface.VisibleHeight, stride = surface.Width * 4;
        // Because the visible size may not exceed the source size, every output pixel covers at
        // least one source row and one source column, so the divisor below is never zero.
        if (width < 1 || height < 1 || width > sourceWidth || height > sourceHeight || pixels.Length < stride * surface.Height)
        {
            throw new ArgumentException("Размер области захвата не согласован с поверхностью.", nameof(surface));
        }

        var row = new int[sourceWidth];
        // Byte view over the same buffer. Each int holds one pixel, read as blue, green, red and
        // alpha bytes.
        var rowBytes = MemoryMarshal.AsBytes(row.AsSpan());
        var columnStart = new int[width + 1];
        for (var x = 0; x <= width; x++)
        {
            // Integer source column boundaries. With 1920 source columns and 1280 output columns,
            // x = 1 and 2 give 1 and 3, so output columns alternately cover one and two source
            // columns.
            columnStart[x] = (int)((long)x * sourceWidth / width);
        }

        var sums = new long[width * 3];
        for (var y = 0; y < height; y++)
        {
            int top = (int)((long)y * sourceHeight / height), bottom = (int)((long)(y + 1) * sourceHeight / height);
            Array.Clear(sums);
            for (var sourceRow = top; sourceRow < bottom; sourceRow++)
            {
                var rowAddress = source + (nint)sourceRow * pitch;
                if (fp16 is null)
                {
                    Marshal.Copy(rowAddress, row, 0, sourceWidth);
                }
                else
                {
                    fp16.CopyRow(rowAddress, row);
                }

                for (var x = 0; x < width; x++)
                {
                    long blue = 0, green = 0, red = 0;
                    for (var column = columnStart[x]; column < columnStart[x + 1]; column++)
                    {
                        blue += rowBytes[column * 4];
                        green += rowBytes[column * 4 + 1];
                        red += rowBytes[column * 4 + 2];
                    }

                    sums[x * 3] += blue;
                    sums[x * 3 + 1] += green;
                    sums[x * 3 + 2] += red;
                }
            }

            var offset = y * stride;
            for (var x = 0; x < width; x++)
            {
                // Adding half the count before dividing rounds to nearest. For example, a sum of 3
                // over 2 pixels gives (3 + 1) / 2 = 2.
                long count = (long)(bottom - top) * (columnStart[x + 1] - columnStart[x]);
                pixels[offset + x * 4] = (byte)((sums[x * 3] + count / 2) / count);
                pixels[offset + x * 4 + 1] = (byte)((sums[x * 3 + 1] + count / 2) / count);
                pixels[offset + x * 4 + 2] = (byte)((sums[x * 3 + 2] + count / 2) / count);
                pixels[offset + x * 4 + 3] = 0xFF;
            }
        }
    }
}
