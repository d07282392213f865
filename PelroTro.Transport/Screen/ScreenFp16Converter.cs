using System.Runtime.InteropServices;

namespace PelroTro.Transport.Screen;

/// <summary>
/// Converts rows of an HDR desktop (R16G16B16A16 float, linear scRGB) to BGRA8 sRGB. The SDR white
/// multiplier maps the desktop's SDR reference white to full white; a table indexed by the half-float
/// bits keeps each row conversion free of floating-point work.
/// </summary>
public sealed class ScreenFp16Converter
{
    private readonly short[] _row;
    private readonly byte[] _table = new byte[65536];

    public ScreenFp16Converter(int width, double sdrWhiteMultiplier)
    {
        if (width is < 1 or > 16384) throw new ArgumentOutOfRangeException(nameof(width));
        if (!double.IsFinite(sdrWhiteMultiplier) || sdrWhiteMultiplier <= 0)
            throw new ArgumentOutOfRangeException(nameof(sdrWhiteMultiplier));
        Width = width;
        SdrWhiteMultiplier = sdrWhiteMultiplier;
        _row = new short[checked(width * 4)];
        for (var bits = 0; bits < _table.Length; bits++)
        {
            // There is one entry for each of the 65536 half-float bit patterns. With multiplier
            // 2.5, a half value of 2.5 maps to linear 1.0 and encodes to 255.
            var linear = (float)((double)BitConverter.UInt16BitsToHalf((ushort)bits) / sdrWhiteMultiplier);
            _table[bits] = Encode(linear);
        }
    }

    public int Width { get; }
    public double SdrWhiteMultiplier { get; }

    /// <summary>Converts destination.Length pixels starting at <paramref name="source"/> into packed BGRA values.</summary>
    public void CopyRow(nint source, Span<int> destination)
    {
        // A shorter destination converts a partial row. A longer one would overrun _row, which
        // holds exactly Width pixels.
        if (destination.Length > Width) throw new ArgumentOutOfRangeException(nameof(destination));
        var count = destination.Length * 4;
        Marshal.Copy(source, _row, 0, count);
        for (int pixel = 0, channel = 0; pixel < destination.Length; pixel++, channel += 4)
        {
            // The fourth half (alpha) is read but ignored; output alpha is always 0xFF.
            int red = _table[(ushort)_row[channel]];
            int green = _table[(ushort)_row[channel + 1]];
            int blue = _table[(ushort)_row[channel + 2]];
            destination[pixel] = blue | green << 8 | red << 16 | unchecked((int)0xFF000000);
        }
    }

    internal static byte Encode(float linear)
    {
        // Written as !(linear > 0) so that NaN also encodes to 0, together with zero and
        // negatives.
        if (!(linear > 0)) return 0;
        if (linear >= 1) return 255;
        var encoded = linear <= 0.0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1 / 2.4f) - 0.055f;
        // Example: linear 0.5 gives about 0.7354 after the sRGB curve, which rounds to 188.
        return (byte)Math.Clamp((int)MathF.Round(encoded * 255), 0, 255);
    }
}
