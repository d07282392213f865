using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace PelroTro.Windows.Shell;

/// <summary>Draws the application icon with a coloured status dot in its lower-right corner.</summary>
public static class TrayStatusIconRenderer
{
    public static Icon Create(Icon baseIcon, TrayConnectionState state, int size)
    {
        size = Math.Clamp(size, 16, 256);
        using var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.Clear(Color.Transparent);
            using (var source = new Icon(baseIcon, size, size))
            {
                graphics.DrawIcon(source, new Rectangle(0, 0, size, size));
            }

            var dot = Math.Max(6, size * 7 / 16);
            var bounds = new Rectangle(size - dot - 1, size - dot - 1, dot, dot);
            using var fill = new SolidBrush(StatusColor(state));
            using var outline = new Pen(Color.White, Math.Max(1f, size / 16f));
            graphics.FillEllipse(fill, bounds);
            graphics.DrawEllipse(outline, bounds);
        }

        var handle = bitmap.GetHicon();
        try
        {
            using var temporary = Icon.FromHandle(handle);
            return (Icon)temporary.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    public static Color StatusColor(TrayConnectionState state) => state switch
    {
        TrayConnectionState.Connecting => Color.FromArgb(0xF5, 0x9E, 0x0B),
        TrayConnectionState.Connected => Color.FromArgb(0x22, 0xC5, 0x5E),
        TrayConnectionState.Error => Color.FromArgb(0xEF, 0x44, 0x44),
        _ => Color.FromArgb(0x9B, 0xA7, 0xB3)
    };

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr handle);
}
