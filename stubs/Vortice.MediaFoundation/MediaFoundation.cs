// Stand-in for the Vortice.MediaFoundation package, which is not served here: only the members MediaFoundationScreenCodec calls; MFStartup reports failure (E_NOTIMPL), so the codec's own error path runs.
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private static readonly Result NotAvailable = new(unchecked((int)0x80004001));

    /// <summary>Media Foundation is not present in this stand-in: start-up fails.</summary>
    public static Result MFStartup(bool useLightVersion = false) => NotAvailable;

    /// <summary>
    /// MFShutdown does nothing and reports success in this stub, whereas Media Foundation's
    /// MFShutdown shuts the platform down.
    /// </summary>
    public static Result MFShutdown() => Result.Ok;

    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) => throw Unavailable();
    public static IMFMediaType MFCreateMediaType() => throw Unavailable();
    public static IMFSample MFCreateSample() => throw Unavailable();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();
    public static IMFMediaBuffer MFCreateAlignedMemoryBuffer(int maxLength, int alignment) => throw Unavailable();
    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue) => throw Unavailable();

    public static ulong PackSize(uint width, uint height) => ((ulong)width << 32) | height;
    public static ulong PackRatio(int numerator, uint denominator) => ((ulong)(uint)numerator << 32) | denominator;
    public static void UnpackSize(ulong packed, out uint width, out uint height) => (width, height) = ((uint)(packed >> 32), (uint)packed);

    /// <summary>
    /// Every member that would reach into Media Foundation throws the exception built here,
    /// carrying the same failing result as MFStartup, where the library would create, query or run
    /// a native object.
    /// </summary>
    internal static SharpGenException Unavailable() => new(NotAvailable);
}

public abstract class MediaFoundationObject : IDisposable
{
    public IntPtr NativePointer { get; protected set; }
    /// <summary>
    /// Dispose here only clears the pointer and releases nothing, unlike the SharpGen COM wrappers,
    /// whose Dispose releases the native reference.
    /// </summary>
    public void Dispose() => NativePointer = IntPtr.Zero;
}

public class IMFAttributes : MediaFoundationObject
{
    public void Set(Guid key, uint value) => throw MediaFactory.Unavailable();
    public void Set(Guid key, ulong value) => throw MediaFactory.Unavailable();
    public void Set(Guid key, Guid value) => throw MediaFactory.Unavailable();
    public Guid GetGUID(Guid key) => throw MediaFactory.Unavailable();
    public ulong GetUInt64(Guid key) => throw MediaFactory.Unavailable();
}

public sealed class IMFMediaType : IMFAttributes;

public sealed class IMFCollection : MediaFoundationObject;

public sealed class IMFMediaBuffer : MediaFoundationObject
{
    public int CurrentLength { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unavailable();
    public void Unlock() => throw MediaFactory.Unavailable();
}

public sealed class IMFSample : MediaFoundationObject
{
    public long SampleTime { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }
    public long SampleDuration { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unavailable();
}

public sealed class IMFActivate : MediaFoundationObject
{
    public T ActivateObject<T>() where T : MediaFoundationObject => throw MediaFactory.Unavailable();
}

public sealed class IMFActivateCollection : MediaFoundationObject, IEnumerable<IMFActivate>
{
    public IEnumerator<IMFActivate> GetEnumerator() => throw MediaFactory.Unavailable();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class IMFTransform : MediaFoundationObject
{
    public IMFAttributes Attributes => throw MediaFactory.Unavailable();
    public void SetInputType(int streamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();
    public void SetOutputType(int streamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();
    public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw MediaFactory.Unavailable();
    public void ProcessMessage(TMessageType message, nuint parameter) => throw MediaFactory.Unavailable();
    public void ProcessInput(int streamId, IMFSample sample, int flags) => throw MediaFactory.Unavailable();
    public OutputStreamInfo GetOutputStreamInfo(int streamId) => throw MediaFactory.Unavailable();
    public Result ProcessOutput(int flags, int count, ref OutputDataBuffer output, out int status) => throw MediaFactory.Unavailable();
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

[Flags]
public enum MFTEnumFlags
{
    Synchronous = 0x1,
    AsyncMft = 0x2,
    Hardware = 0x4,
    FieldOfUse = 0x8,
    LocalMft = 0x10,
    TranscodeOnly = 0x20,
    SortAndFilter = 0x40
}

public enum TMessageType
{
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}
