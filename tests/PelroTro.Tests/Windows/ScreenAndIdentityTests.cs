/*
 * Exercises separate Windows components with plain inputs: NV12 pixel conversion, device identity
 * derivation, RDP credential scope keys and storage, tray connection tracking, and gateway packet
 * destination classification. The Frame helper builds BGRA test images from a per-pixel colour
 * function with full alpha.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Routing;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Screen;
using PelroTro.Windows.Identity;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Screen;
using PelroTro.Windows.Security;
using PelroTro.Windows.Shell;
using Xunit;

namespace PelroTro.Tests.Windows;

public sealed class ScreenAndIdentityTests
{
    [Fact]
    public void Nv12_round_trip_keeps_colours_of_a_small_frame()
    {
        byte[][] colours = [[0, 0, 255], [0, 255, 0], [255, 0, 0], [40, 180, 220]];
        // Fills each 8×8 quadrant with one colour, so every 2×2 chroma block covers a single
        // colour and the round trip only loses rounding.
        var frame = Frame(16, 16, (x, y) => colours[(y / 8) * 2 + x / 8]);

        var nv12 = ScreenPixelConverter.ToNv12(frame);
        var back = ScreenPixelConverter.FromNv12(nv12, 16, 16, 16);

        // NV12 holds a full-resolution luma plane plus interleaved chroma at a quarter of the
        // size: 16×16 gives 256 + 128 = 384 bytes.
        Assert.Equal(16 * 16 * 3 / 2, nv12.Length);
        for (var i = 0; i < frame.Bgra.Length; i++)
        {
            // Each BGRA byte may drift by at most 6 after conversion there and back.
            Assert.InRange(back.Bgra[i] - frame.Bgra[i], -6, 6);
        }
    }

    [Fact]
    public void Nv12_decoder_output_with_a_wider_stride_and_grayscale_has_no_colour()
    {
        var frame = Frame(4, 2, (_, _) => [20, 200, 120]);
        var nv12 = ScreenPixelConverter.ToNv12(frame, grayscale: true);
        // A 4×2 frame has two luma rows and one chroma row of 4 bytes each. They are copied into
        // rows of 8 bytes to imitate a decoder that pads its stride.
        var strided = new byte[8 * 2 * 3 / 2];
        for (var row = 0; row < 3; row++)
        {
            Array.Copy(nv12, row * 4, strided, row * 8, 4);
        }

        var back = ScreenPixelConverter.FromNv12(strided, 4, 2, 8);
        Assert.All(back.Bgra.Chunk(4), pixel => Assert.True(pixel[0] == pixel[1] && pixel[1] == pixel[2] && pixel[3] == 255));
        // The unpadded 12-byte buffer is too short for a stride of 8, so decoding is refused.
        Assert.Throws<InvalidDataException>(() => ScreenPixelConverter.FromNv12(nv12, 4, 2, 8));
    }

    [Fact]
    public void Device_identity_is_stable_and_accepted_by_the_engineer_identity()
    {
        // Both hardware ids differ only in letter case, so the derived identities must be equal,
        // and the display id takes the form of three groups of three digits.
        var first = WindowsDeviceIdentityProvider.Create("6F1C2A53-8D0E-4C51-9B4A-0D2F4B7E9A11", "PC-1");
        var second = WindowsDeviceIdentityProvider.Create("6f1c2a53-8d0e-4c51-9b4a-0d2f4b7e9a11", "PC-1");

        Assert.Equal(first, second);
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", first.DisplayId);
        var engineer = new EngineerDeviceIdentityProvider(new WindowsDeviceIdentityProvider(() => "6F1C2A53-8D0E-4C51-9B4A-0D2F4B7E9A11"));
        // The engineer identity is the device id with "_engineer" appended.
        Assert.Equal(first.DeviceId + "_engineer", engineer.GetIdentity().DeviceId);
    }

    [Fact]
    public void Rdp_scope_key_normalises_origin_and_client_id_and_refuses_credentials_in_the_url()
    {
        // The key uses only the scheme and lower-cased host, dropping the default port and the
        // path. The client id is trimmed and compared without case, but http and https give
        // different keys.
        Assert.Equal(WindowsRdpCredentialStore.ScopeKey("https://Server.Example:443/path", " gw_abc "),
            WindowsRdpCredentialStore.ScopeKey("https://server.example", "GW_ABC"));
        Assert.NotEqual(WindowsRdpCredentialStore.ScopeKey("https://server.example", "gw_abc"),
            WindowsRdpCredentialStore.ScopeKey("http://server.example", "gw_abc"));
        // A URL carrying user info is refused, and so is a scheme other than http or https.
        Assert.Throws<ArgumentException>(() => WindowsRdpCredentialStore.ScopeKey("https://user:pw@server.example", "gw_abc"));
        Assert.Throws<ArgumentException>(() => WindowsRdpCredentialStore.ScopeKey("ftp://server.example", "gw_abc"));
    }

    [Fact]
    public void Rdp_credentials_are_absent_until_saved()
    {
        // A fresh random folder means no stored credentials can exist yet.
        var store = new WindowsRdpCredentialStore(Path.Combine(Path.GetTempPath(), "pelrotro-rdp-" + Guid.NewGuid().ToString("N")));
        Assert.False(store.TryGet("https://server.example", "gw_abc", out RdpCredentials _));
    }

    [Fact]
    public void Tray_tracker_reports_each_change_once_within_the_tooltip_limit()
    {
        var tracker = new TrayConnectionTracker(TrayApplicationRole.Client);
        var changes = 0;
        tracker.Changed += (_, _) => changes++;

        tracker.BeginConnection("Локальный просмотр");
        tracker.BeginConnection("Локальный просмотр");
        tracker.FailConnection(new string('x', 200));

        // The repeated BeginConnection with the same text raises no event, so only the begin and
        // the failure count.
        Assert.Equal(2, changes);
        Assert.Equal(TrayConnectionState.Error, tracker.Snapshot.State);
        // The 200-character error is cut so that the tooltip stays at 63 characters or fewer.
        Assert.True(tracker.Snapshot.ToolTip.Length <= 63);
    }

    [Theory]
    [InlineData("192.168.10.20", true, false, true, false)]
    [InlineData("10.0.0.1", true, true, false, false)]
    [InlineData("192.168.10.255", false, false, false, false)]
    [InlineData("192.168.10.255", true, false, true, true)]
    [InlineData("239.255.255.250", false, true, true, true)]
    [InlineData("239.255.255.250", true, false, false, false)]
    [InlineData("255.255.255.255", false, false, false, false)]
    public void Gateway_forwards_only_published_hosts_and_allowed_discovery(
        string destination, bool broadcast, bool multicast, bool forwarded, bool multipleResponders)
    {
        Assert.True(CidrBlock.TryParse("192.168.10.0/24", out var route));
        // A bare 20-byte IPv4 header with the destination written at offset 16. In the rows,
        // subnet broadcast and multicast go through only when their own option is enabled, and
        // then multiple responders are flagged. Limited broadcast and hosts outside the published
        // route are dropped.
        var packet = new byte[20];
        packet[0] = 0x45;
        System.Net.IPAddress.Parse(destination).GetAddressBytes().CopyTo(packet, 16);
        var options = new GatewayOptions { AllowBroadcastTraffic = broadcast, AllowMulticastTraffic = multicast };

        Assert.Equal(forwarded, RawL3WinDivertAdapter.TryClassifyDestination(packet, [route!], options, out var multiple));
        Assert.Equal(multipleResponders, multiple);
    }

    private static ScreenVideoFrame Frame(int width, int height, Func<int, int, byte[]> bgr)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var colour = bgr(x, y);
            colour.CopyTo(pixels, (y * width + x) * 4);
            // The colour function supplies three bytes written as B, G, R, and alpha is then
            // forced to 255.
            pixels[(y * width + x) * 4 + 3] = 255;
        }

        return new ScreenVideoFrame(width, height, pixels);
    }
}
