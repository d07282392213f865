/*
 * Captures one monitor's desktop image as padded 32-bit frames, using DXGI desktop duplication
 * when the output supports it and a GDI screen copy when duplication reports the unsupported code.
 * The constructor picks the output, opens the device and duplication (or the GDI bitmap), and
 * fixes the source size. Capture then checks the desktop and display mode, acquires and copies a
 * frame into a per-format staging texture, and converts it with CopyDesktopPixels into the Surface
 * size. SetResolution and the FP16 white-level logic only change Surface or the converter, and set
 * a flag so the last staging frame can be re-emitted when no new frame arrives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using PelroTro.Transport.Screen;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ScreenWire = PelroTro.Transport.Screen.ScreenWire;

namespace PelroTro.Windows.Screen;

/// <summary>
/// Not thread-safe: Capture, SetResolution and Dispose all read and replace the same fields without
/// locking, so callers must serialize them.
/// </summary>
public sealed class DxgiScreenFrameSource : IScreenResizableFrameSource
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _bgraStaging;
    private ID3D11Texture2D? _fp16Staging;
    /// <summary>
    /// Points at whichever staging texture (BGRA or FP16) received the most recent copy, so a
    /// repeated frame is read from the right one.
    /// </summary>
    private ID3D11Texture2D? _lastStaging;
    private ScreenFp16Converter? _fp16Converter;
    private readonly Action<string, IReadOnlyDictionary<string, object?>?>? _reportCapture;
    private readonly string _monitorName;
    /// <summary>
    /// Display mode seen at construction; once set, each later check must match it exactly or
    /// capture stops with MonitorChange.
    /// </summary>
    private DisplayMode? _monitorMode;
    private long _lastMonitorCheck;
    private bool _disposed;
    /// <summary>
    /// Asks the next Capture to re-read the last staging texture when duplication yields no new
    /// frame, so a size or white-level change shows up without screen activity.
    /// </summary>
    private bool _repeatStagingFrame;
    private bool _gdiReported, _fp16Reported;
    /// <summary>
    /// Non-null only on the GDI path; its presence is what routes Capture to CaptureGdi.
    /// </summary>
    private System.Drawing.Bitmap? _gdiFrame;
    private readonly PelroTro.Diagnostics.Diagnostics.OperationTrace? _trace;

    public ScreenSurface Surface { get; private set; }

    public DxgiScreenFrameSource(PelroTro.Diagnostics.Diagnostics.OperationTrace? trace = null)
        : this(ScreenStreamOptions.ForProfile(ScreenQualityProfile.High, null), trace)
    {
    }

    public DxgiScreenFrameSource(ScreenStreamOptions options, PelroTro.Diagnostics.Diagnostics.OperationTrace? trace = null,
        Action<string, IReadOnlyDictionary<string, object?>?>? reportCapture = null)
    {
        // Options are validated before any native object exists, so a bad option throws without
        // anything to release.
        options.Validate(); _trace = trace; _reportCapture = reportCapture;
        try
        {
            // The physical-pixel scope lasts for the whole try block, so output coordinates and
            // the GDI bitmap size are read in physical pixels.
            using var _ = ScreenDpiContext.UsePhysicalPixels();
            trace?.Stage("dxgi.desktop-guard");
            ScreenDesktopGuard.EnsureNormalDesktop();
            trace?.Stage("dxgi.factory");
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out IDXGIAdapter1? adapter).Success; adapterIndex++)
            {
                using (adapter)
                    for (uint outputIndex = 0; adapter!.EnumOutputs(outputIndex, out IDXGIOutput? baseOutput).Success; outputIndex++)
                    {
                        using (baseOutput)
                        {
                            trace?.Stage("dxgi.output-description");
                            var description = baseOutput!.Description;
                            var coordinates = description.DesktopCoordinates;
                            // Without a MonitorId only the output whose desktop origin is (0,0) is
                            // taken; with one, the device name must match ignoring case. Detached
                            // outputs are always skipped.
                            if (!description.AttachedToDesktop || (options.MonitorId == null
                                ? coordinates.Left != 0 || coordinates.Top != 0
                                : !string.Equals(description.DeviceName, options.MonitorId, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            trace?.Stage("dxgi.create-device");
                            // The device is created on the adapter that owns the chosen output,
                            // which DuplicateOutput needs; CheckError turns a failed result into
                            // an exception handled by the outer catch.
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
                                DeviceCreationFlags.None | DeviceCreationFlags.BgraSupport,
                                [FeatureLevel.Level_11_0], out _device, out _context).CheckError();
                            trace?.Stage("dxgi.output-query");
                            using IDXGIOutput1 output = baseOutput.QueryInterface<IDXGIOutput1>();
                            trace?.Stage("dxgi.duplicate-output");
                            ModeDescription captureMode;
                            ModeRotation rotation;
                            try
                            {
                                // If this throws the fallback code, _duplication stays null and
                                // the rest of the block sets up GDI capture instead.
                                _duplication = output.DuplicateOutput(_device);
                            }
                            catch (Exception exception) when (ShouldUseGdiFallback(exception.HResult))
                            {
                                trace?.Event("dxgi.duplication.unsupported", new { hResult = "0x887A0004" });
                            }
                            catch (Exception exception)
                                when ((ScreenCaptureFailureClassifier.ClassifyDuplicateOutput(exception.HResult)) <= ScreenCaptureFailureKind.ProtectedDesktop)
                            {
                                var kind = ScreenCaptureFailureClassifier.ClassifyDuplicateOutput(exception.HResult);
                                throw new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure,
                                    "Windows временно не предоставляет рабочий стол для захвата. PelroTro ожидает завершения перехода сеанса.",
                                    new PelroTro.Diagnostics.Diagnostics.NativeDiagnosticException("IDXGIOutput1.DuplicateOutput", exception.HResult), kind);
                            }
                            // Default capture size comes from the desktop rectangle, e.g. Left
                            // -1920, Right 0 gives width 1920; duplication overrides it below when
                            // available.
                            captureMode = new ModeDescription
                            {
                                Width = (uint)(coordinates.Right - coordinates.Left), Height = (uint)(coordinates.Bottom - coordinates.Top)
                            };
                            rotation = description.Rotation;
                            if (_duplication != null)
                            {
                                trace?.Succeeded("dxgi.duplicate-output");
                                var duplicationDescription = _duplication.Description;
                                rotation = duplicationDescription.Rotation;
                                // Only unrotated output is accepted, because the copy code reads
                                // texture rows as screen rows.
                                if (rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                                    throw new ScreenDesktopUnavailableException(ScreenDesktopState.UnsupportedConfiguration,
                                        "Поворот выбранного монитора пока не поддерживается.");
                                captureMode = duplicationDescription.ModeDescription;
                            }
                            Surface = CreateSurface(description, captureMode, options);
                            _monitorName = description.DeviceName;
                            // Passing no original means this only checks that the current mode
                            // matches the capture size; a failed read leaves _monitorMode null.
                            _monitorMode = ObserveDisplayMode(ReadDisplayMode(_monitorName), Surface.SourceWidth, Surface.SourceHeight);
                            _lastMonitorCheck = System.Diagnostics.Stopwatch.GetTimestamp();
                            if (trace != null)
                                try
                                {
                                    var adapterDescription = adapter!.Description1;
                                    long driverVersionValue = 0;
                                    var driverVersion = adapter!.CheckInterfaceSupport(typeof(IDXGIDevice), out driverVersionValue);
                                    var driverFile = driverVersion
                                        ? $"{(driverVersionValue >> 48) & 0xFFFF}.{(driverVersionValue >> 32) & 0xFFFF}.{(driverVersionValue >> 16) & 0xFFFF}.{driverVersionValue & 0xFFFF}"
                                        : null;
                                    trace.Event("dxgi.adapter", new
                                    {
                                        adapterIndex,
                                        outputIndex,
                                        rotation = rotation.ToString(), description = adapterDescription.Description,
                                        vendorId = adapterDescription.VendorId, deviceId = adapterDescription.DeviceId,
                                        driverFileVersion = driverFile,
                                        // Vortice reports only success; the native call fails with DXGI_ERROR_UNSUPPORTED.
                                        driverVersionResult = driverVersion ? "0x00000000" : "0x887A0004",
                                        sourceWidth = Surface.SourceWidth, sourceHeight = Surface.SourceHeight,
                                        captureWidth = coordinates.Right - coordinates.Left,
                                        captureHeight = coordinates.Bottom - coordinates.Top
                                    });
                                }
                                catch (Exception exception)
                                {
                                    // Metadata failure is only logged; capture setup still
                                    // completes.
                                    trace.Event("dxgi.metadata-unavailable", PelroTro.Diagnostics.Diagnostics.OperationTrace.ExceptionDetails(exception));
                                }
                            if (_duplication == null)
                            {
                                trace?.Stage("gdi.create-bitmap");
                                // The GDI path never uses the Direct3D device, so it is released
                                // here rather than kept until Dispose.
                                _context?.Dispose(); _context = null;
                                _device?.Dispose(); _device = null;
                                _gdiFrame = new System.Drawing.Bitmap(Surface.SourceWidth, Surface.SourceHeight,
                                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                            }
                            // The first matching output wins; later adapters and outputs are not
                            // examined.
                            return;
                        }
                    }
            }
            // Reached when no attached output passed the selection rule.
            throw new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure, "Нет доступного основного монитора.");
        }
        catch (Exception exception)
        {
            trace?.Fail(exception);
            try
            {
                // Dispose checks each field for null, so it works on a half-built instance; a
                // cleanup error is logged and the original exception is rethrown.
                Dispose();
            }
            catch (Exception cleanupException)
            {
                trace?.Event("dxgi.cleanup-failed", new { cause = trace.FirstFailureEventId, error = PelroTro.Diagnostics.Diagnostics.OperationTrace.ExceptionDetails(cleanupException) });
            }
            throw;
        }
    }

    internal static ScreenSurface CreateSurface(OutputDescription output, ModeDescription capture, ScreenStreamOptions options)
    {
        // Each side must be 64 to 16384 pixels, and the pixel total is capped as well; the ulong
        // product avoids overflow before that comparison.
        if (capture.Width is < 64 or > 16384 || capture.Height is < 64 or > 16384 ||
            (ulong)capture.Width * capture.Height > 33_177_600)
            throw new ScreenDesktopUnavailableException(ScreenDesktopState.UnsupportedConfiguration, "Разрешение монитора пока не поддерживается.");
        var sourceWidth = checked((int)capture.Width);
        var sourceHeight = checked((int)capture.Height);
        // Source and stream sizes start equal; SizeSurface then applies the requested scale and
        // padding.
        return SizeSurface(new ScreenSurface(output.DesktopCoordinates.Left, output.DesktopCoordinates.Top, sourceWidth, sourceHeight, sourceWidth, sourceHeight), options);
    }

    internal static (int Width, int Height) GetStreamSize(int sourceWidth, int sourceHeight, int percent, int? maxHeight = null, bool exactGeometry = false)
    {
        // With a height limit the width cap is that height at 16:9, rounded; e.g. 720 gives (11520
        // + 8) / 9 = 1280. Without one the cap is 1920 wide by 1088 high and the percent applies.
        var cap = maxHeight is { } height ? (height * 16 + 8) / 9 : 1920;
        var scale = Math.Min(maxHeight is null ? percent / 100d : 1,
            Math.Min((double)cap / sourceWidth, (double)(maxHeight ?? 1088) / sourceHeight));
        // The scale never exceeds 1, so the stream is never larger than the source. Example
        // 2560x1440 at 100% with no limit: scale min(1, 0.75, 0.7556) = 0.75, giving 1920x1080
        // exact or 1920x1072 when truncated to multiples of 16.
        return exactGeometry
            ? ((int)Math.Round(sourceWidth * scale), (int)Math.Round(sourceHeight * scale))
            : ((int)(sourceWidth * scale) / 16 * 16, (int)(sourceHeight * scale) / 16 * 16);
    }

    internal static ScreenSurface SizeSurface(ScreenSurface source, ScreenStreamOptions options)
    {
        var (visibleWidth, visibleHeight) = GetStreamSize(source.SourceWidth, source.SourceHeight, options.ResolutionPercent,
            options.MaxResolutionHeight, options.ExactGeometry);
        // Dimensions are rounded up to multiples of 16 and the difference becomes padding; e.g. an
        // exact height of 1080 becomes 1088 with PaddingBottom 8.
        int w = (visibleWidth + 15) & ~15, h = (visibleHeight + 15) & ~15;
        ScreenWire.ValidateDimensions(w, h);
        return source with { Width = w, Height = h, PaddingRight = w - visibleWidth, PaddingBottom = h - visibleHeight };
    }

    public void SetResolution(ScreenStreamOptions options)
    {
        // Only the stream size changes; SourceWidth and SourceHeight, and hence the staging
        // textures, stay as created.
        Surface = SizeSurface(Surface, options);
        // No staging frame exists yet on the first call or on the GDI path, where every Capture
        // copies afresh anyway.
        _repeatStagingFrame = _lastStaging is not null;
    }

    public ScreenVideoFrame? Capture(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        _trace?.Stage("dxgi.capture-desktop-guard");
        // The desktop check runs before every capture, so a locked or secure desktop throws here
        // before any copy.
        ScreenDesktopGuard.EnsureNormalDesktop();
        // Display mode and SDR white level are polled at most once per second to keep the
        // per-frame cost low.
        if (System.Diagnostics.Stopwatch.GetElapsedTime(_lastMonitorCheck) >= TimeSpan.FromSeconds(1))
        {
            _lastMonitorCheck = System.Diagnostics.Stopwatch.GetTimestamp();
            _monitorMode = ObserveDisplayMode(ReadDisplayMode(_monitorName), Surface.SourceWidth, Surface.SourceHeight, _monitorMode);
            // The white level is refreshed only while FP16 frames are in use; a change sets the
            // repeat flag through UpdateFp16WhiteLevel.
            if (_fp16Staging is not null && ReferenceEquals(_lastStaging, _fp16Staging)) UpdateFp16WhiteLevel();
        }
        if (_gdiFrame is not null) return CaptureGdi();
        _trace?.Stage("dxgi.acquire-frame");
        // Waits up to 300 ms for a new desktop frame.
        var acquisition = _duplication!.AcquireNextFrame(300, out OutduplFrameInfo frame, out IDXGIResource? resource);
        // On this one result no frame was acquired, so ReleaseFrame must not be called; this
        // branch returns before the try/finally that releases.
        if (acquisition.Code == unchecked((int)0x887A0027))
        {
            // Null means no new image; the repeat flag is cleared after one reuse so the same
            // frame is re-emitted once.
            if (!_repeatStagingFrame) return null;
            _repeatStagingFrame = false;
            return ReadStagingFrame();
        }
        if (acquisition.Failure)
            throw FrameFailure("AcquireNextFrame", acquisition.Code);
        _trace?.Succeeded("dxgi.acquire-frame");
        Exception? primaryFailure = null;
        try
        {
            _trace?.Stage("dxgi.texture-query");
            using (resource)
            using (ID3D11Texture2D texture = resource!.QueryInterface<ID3D11Texture2D>())
            {
                var description = texture.Description;
                var supportedFormat = description.Format is Format.B8G8R8A8_UNorm or Format.R16G16B16A16_Float;
                // A size change or an unexpected format means the staging textures and Surface no
                // longer fit, so capture is stopped instead of copying mismatched data.
                if (description.Width != Surface.SourceWidth || description.Height != Surface.SourceHeight || !supportedFormat)
                {
                    _trace?.Event("dxgi.frame-layout-changed", new { expectedWidth = Surface.SourceWidth, expectedHeight = Surface.SourceHeight, actualWidth = description.Width, actualHeight = description.Height, actualFormat = description.Format.ToString() });
                    if (!supportedFormat) throw FrameFormatChanged(Surface, description.Width, description.Height, description.Format);
                    throw new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure,
                        "Параметры монитора изменились. Захват экрана прерван.", null, ScreenCaptureFailureKind.MonitorChange);
                }
                // One staging texture per format is created lazily and reused; both have the
                // source size, which the check above guarantees matches the texture.
                var staging = description.Format == Format.B8G8R8A8_UNorm
                    ? (_bgraStaging ??= CreateStaging(description.Format))
                    : (_fp16Staging ??= CreateStaging(description.Format));
                _trace?.Stage("dxgi.copy-resource");
                _context!.CopyResource(staging, texture);
                // A fresh copy supersedes any pending repeat request.
                _lastStaging = staging; _repeatStagingFrame = false;
                return ReadStagingFrame();
            }
        }
        catch (Exception exception)
        {
            primaryFailure = exception;
            _trace?.Fail(exception);
            throw;
        }
        finally
        {
            // Every acquired frame is released, even when copying failed, so the next
            // AcquireNextFrame can succeed.
            try { var release = _duplication!.ReleaseFrame(); if (release.Failure) throw FrameFailure("ReleaseFrame", release.Code); }
            catch (Exception release)
            {
                _trace?.Event("dxgi.cleanup-failed", new { cause = _trace.FirstFailureEventId, error = PelroTro.Diagnostics.Diagnostics.OperationTrace.ExceptionDetails(release) });
                // A release failure is rethrown only when nothing failed earlier, so it never
                // hides the original exception.
                if (primaryFailure == null) throw;
            }
        }
    }

    /// <summary>
    /// Only this single result code switches construction to GDI capture.
    /// </summary>
    internal static bool ShouldUseGdiFallback(int nativeResult) =>
        nativeResult == unchecked((int)0x887A0004);

    private ScreenVideoFrame CaptureGdi()
    {
        _trace?.Stage("gdi.copy-screen");
        using var _ = ScreenDpiContext.UsePhysicalPixels();
        var frame = _gdiFrame!;
        try
        {
            using var graphics = System.Drawing.Graphics.FromImage(frame);
            // Surface.Left and Top are desktop coordinates of the chosen output, so the copy takes
            // exactly that monitor's rectangle.
            graphics.CopyFromScreen(Surface.Left, Surface.Top, 0, 0, frame.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            ReportCapture("gdi.failed", new Dictionary<string, object?> { ["dxgiCode"] = "0x887A0004", ["nativeCode"] = exception.NativeErrorCode });
            throw new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure,
                "Windows не смогла захватить выбранный экран резервным способом.",
                new PelroTro.Diagnostics.Diagnostics.NativeDiagnosticException("BitBlt", exception.NativeErrorCode));
        }
        // Checked again after the copy so an image grabbed while the desktop switched is not
        // returned.
        ScreenDesktopGuard.EnsureNormalDesktop();
        // The bitmap is locked as 32-bit RGB, matching the four bytes per pixel CopyDesktopPixels
        // expects; data.Stride serves as the row pitch.
        var data = frame.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, frame.Size),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            var result = CopyDesktopPixels(data.Scan0, data.Stride, Surface);
            if (!_gdiReported)
            {
                _gdiReported = true;
                ReportCapture("gdi.ready", new Dictionary<string, object?> { ["dxgiCode"] = "0x887A0004", ["width"] = Surface.SourceWidth, ["height"] = Surface.SourceHeight });
            }
            return result;
        }
        finally
        {
            frame.UnlockBits(data);
        }
    }

    private ID3D11Texture2D CreateStaging(Format format)
    {
        _trace?.Stage("dxgi.create-staging-texture");
        // Staging usage with CPU read access is what allows Map after CopyResource; one mip and
        // one sample match the duplicated texture.
        return _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Surface.SourceWidth,
            Height = (uint)Surface.SourceHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
        });
    }
    private void ReportCapture(string name, IReadOnlyDictionary<string, object?>? details)
    {
        // Each report goes both to the trace, with a "capture." prefix, and to the optional
        // callback with the bare name.
        _trace?.Event("capture." + name, details);
        _reportCapture?.Invoke(name, details);
    }

    internal static ScreenDesktopUnavailableException FrameFormatChanged(ScreenSurface surface, uint width, uint height, Format format) =>
        new(ScreenDesktopState.UnsupportedConfiguration, "Формат кадра Windows не поддерживается.",
            null, ScreenCaptureFailureKind.UnsupportedFormat)
        {
            DiagnosticMetadata = new Dictionary<string, object?>
            {
                ["captureApi"] = "DXGI Desktop Duplication",
                ["stage"] = "dxgi.texture-description",
                ["expectedFormat"] = Format.B8G8R8A8_UNorm.ToString(),
                ["supportedFormats"] = "B8G8R8A8_UNorm,R16G16B16A16_Float",
                ["actualFormat"] = format.ToString(),
                ["actualFormatCode"] = (int)format,
                ["expectedWidth"] = surface.SourceWidth, ["expectedHeight"] = surface.SourceHeight,
                ["actualWidth"] = (long)width, ["actualHeight"] = (long)height
            }
        };

    internal static ScreenDesktopUnavailableException FrameFailure(string operation, int code)
    {
        // Two codes are treated as lost access (a recoverable state, hence the gentler message),
        // one as a disconnected session, and any other code as Unknown.
        var kind = code == unchecked((int)0x887A0001) || code == unchecked((int)0x887A0026)
            ? ScreenCaptureFailureKind.AccessLost
            : code == unchecked((int)0x887A0028)
                ? ScreenCaptureFailureKind.SessionDisconnected
                : ScreenCaptureFailureKind.Unknown;
        return new ScreenDesktopUnavailableException(
            ScreenDesktopState.LockedOrSecure,
            kind == ScreenCaptureFailureKind.AccessLost ? "Восстанавливаем изображение…" : "Windows прервала захват экрана.",
            new PelroTro.Diagnostics.Diagnostics.NativeDiagnosticException("IDXGIOutputDuplication." + operation, code), kind);
    }

    internal readonly record struct DisplayMode(int Left, int Top, int Width, int Height, uint Orientation);
    /// <summary>
    /// Cases: both null returns null (mode unknown, checks stay off); a null current with a known
    /// original throws; a size differing from the capture size throws; with an original, any field
    /// difference (position or orientation too) throws; otherwise the current mode is returned.
    /// </summary>
    internal static DisplayMode? ObserveDisplayMode(DisplayMode? current, int captureWidth, int captureHeight,
        DisplayMode? original = null)
    {
        if (current is null && original is null) return null;
        if (current is not { } mode || mode.Width != captureWidth || mode.Height != captureHeight || original is not null && mode != original)
            throw new ScreenDesktopUnavailableException(ScreenDesktopState.LockedOrSecure,
                "Параметры монитора изменились. Восстанавливаем изображение.", null, ScreenCaptureFailureKind.MonitorChange);
        return mode;
    }

    [StructLayout(LayoutKind.Explicit, Size = 220)]
    private struct NativeDisplayMode { [FieldOffset(68)] public ushort Size;[FieldOffset(76)] public int Left;[FieldOffset(80)] public int Top;[FieldOffset(84)] public uint Orientation;[FieldOffset(172)] public int Width;[FieldOffset(176)] public int Height; }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref NativeDisplayMode mode);

    private static DisplayMode? ReadDisplayMode(string name)
    {
        // The native call needs its Size field set to the structure size before the call.
        NativeDisplayMode mode = new() { Size = (ushort)Marshal.SizeOf<NativeDisplayMode>() };
        // Returns null when the call fails, for example when the device name is unknown.
        return EnumDisplaySettings(name, unchecked((int)0xFFFFFFFF), ref mode)
            ? new DisplayMode(mode.Left, mode.Top, mode.Width, mode.Height, mode.Orientation) : null;
    }

    private ScreenVideoFrame ReadStagingFrame()
    {
        var staging = _lastStaging!;
        var fp16 = ReferenceEquals(staging, _fp16Staging);
        // The converter is built lazily on the first FP16 frame so its width and white level are
        // known.
        if (fp16 && _fp16Converter is null) UpdateFp16WhiteLevel();
        _trace?.Stage("dxgi.map");
        _context!.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out MappedSubresource mapped).CheckError();
        try
        {
            _trace?.Stage("dxgi.copy-pixels");
            // RowPitch can be larger than width times four, so rows are addressed by pitch and not
            // packed width.
            var frame = CopyDesktopPixels(mapped.DataPointer, checked((int)mapped.RowPitch), Surface, fp16 ? _fp16Converter : null);
            if (fp16 && !_fp16Reported)
            {
                _fp16Reported = true;
                // Reported once per instance, with the white multiplier in effect for the first
                // FP16 frame.
                ReportCapture("fp16.ready", new Dictionary<string, object?> { ["format"] = Format.R16G16B16A16_Float.ToString(), ["sdrWhiteMultiplier"] = (double)_fp16Converter!.SdrWhiteMultiplier });
            }
            return frame;
        }
        finally
        {
            // Unmap runs even when the copy throws, so the staging texture can be mapped again
            // next time.
            _context.Unmap(staging, 0);
        }
    }

    private void UpdateFp16WhiteLevel()
    {
        // Falls back to the current multiplier, then to 1, when the white level cannot be read.
        var multiplier = ScreenSdrWhiteLevel.Read(_monitorName) ?? _fp16Converter?.SdrWhiteMultiplier ?? 1;
        if (_fp16Converter?.SdrWhiteMultiplier == multiplier) return;
        // Only a change after the first converter requests a repeat; the initial creation does
        // not.
        _repeatStagingFrame |= _fp16Converter is not null;
        // The converter is sized by the source width, since it converts full source rows.
        _fp16Converter = new(Surface.SourceWidth, multiplier);
    }

    internal static ScreenVideoFrame CopyDesktopPixels(nint source, int pitch, ScreenSurface surface, ScreenFp16Converter? fp16 = null)
    {
        // The buffer holds the padded Surface size, four bytes per pixel; checked guards the
        // multiplication from overflow.
        var pixels = new byte[checked(surface.Width * surface.Height * 4)];
        var stride = surface.Width * 4;
        // When no scaling is needed, rows are copied directly (or converted from FP16); otherwise
        // the area scaler resamples into the visible area.
        if (surface.SourceWidth == surface.VisibleWidth && surface.SourceHeight == surface.VisibleHeight)
        {
            if (fp16 is null)
                for (var row = 0; row < surface.VisibleHeight; row++)
                    Marshal.Copy(source + row * pitch, pixels, row * stride, surface.VisibleWidth * 4);
            else
                for (var row = 0; row < surface.VisibleHeight; row++)
                    fp16.CopyRow(source + row * pitch, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(pixels.AsSpan(row * stride, surface.VisibleWidth * 4)));
        }
        else
        {
            ScreenAreaScaler.Copy(source, pitch, surface, pixels, fp16);
        }
        // The fourth byte of every visible pixel is forced to 0xFF, and each padding column
        // repeats the row's last visible pixel.
        for (var row = 0; row < surface.VisibleHeight; row++)
        {
            var rowOffset = row * stride;
            for (var column = 0; column < surface.VisibleWidth; column++) pixels[rowOffset + column * 4 + 3] = 0xFF;
            for (var column = surface.VisibleWidth; column < surface.Width; column++)
                Buffer.BlockCopy(pixels, rowOffset + (surface.VisibleWidth - 1) * 4, pixels, rowOffset + column * 4, 4);
        }
        // Padding rows repeat the last visible row, already extended to full width, so edge pixels
        // fill the bottom-right corner too.
        for (var row = surface.VisibleHeight; row < surface.Height; row++)
            Buffer.BlockCopy(pixels, (surface.VisibleHeight - 1) * stride, pixels, row * stride, stride);
        return new ScreenVideoFrame(surface.Width, surface.Height, pixels);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a second call does nothing; device objects are released after
        // the textures and duplication created from them.
        _disposed = true; _gdiFrame?.Dispose(); _fp16Staging?.Dispose(); _bgraStaging?.Dispose(); _duplication?.Dispose(); _context?.Dispose(); _device?.Dispose();
    }
}
