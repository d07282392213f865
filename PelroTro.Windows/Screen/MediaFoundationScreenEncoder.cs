/*
 * Adapts the shared Media Foundation codec to the screen stream's encoder and decoder interfaces.
 * Frames are converted to NV12 before encoding, and decoding validates the H.264 payload first,
 * then turns NV12 output back into a frame sized to the surface.
 */
using System.Buffers.Binary; using System.Runtime.InteropServices; using System.Text; using PelroTro.Diagnostics.Diagnostics; using PelroTro.Transport.Screen; using Vortice.MediaFoundation;
namespace PelroTro.Windows.Screen;
public sealed class MediaFoundationScreenEncoder : IScreenVideoEncoder
{
    readonly ScreenSurface _surface; readonly ScreenStreamOptions _options;
    readonly MediaFoundationScreenCodec _codec;
    /// <summary>
    /// Defaults to the Balanced quality profile.
    /// </summary>
    public MediaFoundationScreenEncoder(ScreenSurface surface, OperationTrace? trace = null) : this(surface, ScreenStreamOptions.ForProfile(ScreenQualityProfile.Balanced, null), trace) { }
    public MediaFoundationScreenEncoder(ScreenSurface surface, ScreenStreamOptions options, OperationTrace? trace = null)
    { _surface = surface; _options = options.Validate(); _codec = new(surface.Width, surface.Height, true, trace, _options); }
    /// <summary>
    /// Frames are encoded only at the size given at construction, and any size change throws. A
    /// grayscale option is applied during the NV12 conversion.
    /// </summary>
    public byte[] Encode(ScreenVideoFrame frame, long sequence)
    { if (frame.Width != _surface.Width || frame.Height != _surface.Height) throw new InvalidDataException("Размер экрана изменился. Переподключитесь."); return _codec.Process(ScreenPixelConverter.ToNv12(frame, _options.Grayscale), sequence); }
    public void Dispose() => _codec.Dispose();
}
public sealed class MediaFoundationScreenDecoder : IScreenVideoDecoder
{
    ScreenSurface _surface; readonly ScreenH264Validator _validator; readonly MediaFoundationScreenCodec _codec;
    public MediaFoundationScreenDecoder(ScreenSurface surface, PelroTro.Diagnostics.Diagnostics.OperationTrace? trace = null, ScreenStreamOptions? options = null) { _surface = surface; _validator = new(_surface.Width, _surface.Height); _codec = new(_surface.Width, _surface.Height, false, trace, options); }
    /// <summary>
    /// Returns null while the codec has produced no picture for the payload. The NV12 output is
    /// unpacked with the codec's own row stride.
    /// </summary>
    public ScreenVideoFrame? Decode(byte[] payload, long sequence)
    { _validator.Validate(payload); byte[]? nv12 = _codec.Process(payload, sequence); return nv12 is null ? null : ScreenPixelConverter.FromNv12(nv12, _surface.Width, _surface.Height, _codec.Stride); }
    public void Dispose() => _codec.Dispose();
}
