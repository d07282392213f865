/*
 * Converts between BGRA8 frames and NV12 buffers using integer BT.601 limited-range arithmetic.
 * ToNv12 writes one luma byte per pixel, then one U/V pair per 2×2 block from the block's rounded
 * average colour, or neutral 128 when grayscale is requested. FromNv12 reverses this: each 2×2
 * block shares its chroma pair, and rows are read using the decoder's stride. Both methods require
 * even dimensions of at least 2.
 */
using PelroTro.Transport.Screen;

namespace PelroTro.Windows.Screen;

/// <summary>
/// BGRA8 ↔ NV12 (BT.601, limited range) for the H.264 codec. NV12 is a full-size Y plane followed by
/// an interleaved U/V plane at half resolution; each chroma sample averages a 2×2 block.
/// </summary>
public static class ScreenPixelConverter
{
    public static byte[] ToNv12(ScreenVideoFrame frame, bool grayscale = false)
    {
        int width = frame.Width, height = frame.Height;
        if (width < 2 || height < 2 || width % 2 != 0 || height % 2 != 0 || frame.Bgra.Length < width * height * 4)
        {
            throw new InvalidDataException("Неверный размер кадра экрана.");
        }

        var bgra = frame.Bgra;
        // A Y plane of width×height bytes plus a chroma plane half that size; 4×2 gives 8 + 4 = 12
        // bytes.
        var nv12 = new byte[width * height * 3 / 2];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var p = (y * width + x) * 4;
                nv12[y * width + x] = Luma(bgra[p + 2], bgra[p + 1], bgra[p]);
            }
        }

        var chroma = width * height;
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
            {
                // Chroma row y/2 holds width bytes, with U at the block's even x and V at x+1.
                var target = chroma + y / 2 * width + x;
                if (grayscale)
                {
                    nv12[target] = nv12[target + 1] = 128;
                    continue;
                }

                int top = (y * width + x) * 4, below = top + width * 4;
                var blue = (bgra[top] + bgra[top + 4] + bgra[below] + bgra[below + 4] + 2) / 4;
                var green = (bgra[top + 1] + bgra[top + 5] + bgra[below + 1] + bgra[below + 5] + 2) / 4;
                var red = (bgra[top + 2] + bgra[top + 6] + bgra[below + 2] + bgra[below + 6] + 2) / 4;
                // For neutral grey both weighted sums are zero, so U and V become 128.
                nv12[target] = Clamp(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                nv12[target + 1] = Clamp(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
            }
        }

        return nv12;
    }

    /// <summary>Decoder output: Y rows of <paramref name="stride"/> bytes, then the U/V rows with the same stride.</summary>
    public static ScreenVideoFrame FromNv12(byte[] nv12, int width, int height, int stride)
    {
        if (width < 2 || height < 2 || width % 2 != 0 || height % 2 != 0 || stride < width || nv12.Length < stride * height * 3 / 2)
        {
            throw new InvalidDataException("Неверный размер кадра NV12.");
        }

        var bgra = new byte[width * height * 4];
        // The chroma plane starts after height full stride rows, not after width×height bytes.
        var chroma = stride * height;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // For Y = 235 with neutral chroma, (298×219 + 128) >> 8 gives 255; Y = 16 gives 0.
                var c = 298 * (nv12[y * stride + x] - 16);
                // (x & ~1) picks the block's even column, so pixels 4 and 5 of a row read the same
                // U/V pair.
                var uv = chroma + y / 2 * stride + (x & ~1);
                int d = nv12[uv] - 128, e = nv12[uv + 1] - 128;
                var p = (y * width + x) * 4;
                bgra[p] = Clamp((c + 516 * d + 128) >> 8);
                bgra[p + 1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                bgra[p + 2] = Clamp((c + 409 * e + 128) >> 8);
                bgra[p + 3] = 0xFF;
            }
        }

        return new ScreenVideoFrame(width, height, bgra);
    }

    /// <summary>
    /// White (255, 255, 255) gives (56100 + 128) &gt;&gt; 8 = 219, plus 16 is 235, the top of the
    /// limited range.
    /// </summary>
    private static byte Luma(int red, int green, int blue) => Clamp(((66 * red + 129 * green + 25 * blue + 128) >> 8) + 16);

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
