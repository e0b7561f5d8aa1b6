// Stands in for the Vortice.MediaFoundation package, which no registry here serves: Media Foundation's
// functions, handed on to NAudio's interop, with imports of our own only for the ones NAudio lacks.
using System.Collections;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using MF = NAudio.MediaFoundation;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup()
    {
        try
        {
            MF.MediaFoundationInterop.MFStartup(MF.MediaFoundationInterop.MF_VERSION, 0);
            return Result.Ok;
        }
        catch (COMException e) { return new Result(e.HResult); }
    }

    public static IMFMediaType MFCreateMediaType() => new(MF.MediaFoundationApi.CreateMediaType());
    public static IMFAttributes MFCreateAttributes(int initialSize) => new(MF.MediaFoundationApi.CreateAttributes(initialSize));
    public static IMFSample MFCreateSample() => new(MF.MediaFoundationApi.CreateSample());
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(MF.MediaFoundationApi.CreateMemoryBuffer(maxLength));

    /// <summary>
    /// A failing HRESULT in these calls comes out of NAudio's interop as a COMException, not as the
    /// SharpGenException that Vortice's generated methods throw.
    /// </summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, MF.IMFByteStream? byteStream, IMFAttributes? attributes)
    {
        MF.MediaFoundationInterop.MFCreateSinkWriterFromURL(url, byteStream, (MF.IMFAttributes?)attributes?.Native, out var writer);
        return new IMFSinkWriter(writer);
    }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
    {
        MF.MediaFoundationInterop.MFCreateSourceReaderFromURL(url, (MF.IMFAttributes?)attributes?.Native, out var reader);
        return new IMFSourceReader(reader);
    }

    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes? attributes)
    {
        Native.MFCreateSourceReaderFromMediaSource((Native.IMediaSource)source.Native, (MF.IMFAttributes?)attributes?.Native, out var reader);
        return new IMFSourceReader(reader);
    }

    public static ActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType)
    {
        MF.MediaFoundationInterop.MFTEnumEx(category, (MF._MFT_ENUM_FLAG)flags, Info(inputType), Info(outputType), out var array, out var count);
        return new ActivateCollection(array, count);
    }

    public static ActivateCollection MFEnumDeviceSources(IMFAttributes attributes)
    {
        Native.MFEnumDeviceSources((MF.IMFAttributes)attributes.Native, out var array, out var count);
        return new ActivateCollection(array, count);
    }

    private static MF.MFT_REGISTER_TYPE_INFO? Info(RegisterTypeInfo? type) =>
        type is { } t ? new MF.MFT_REGISTER_TYPE_INFO { guidMajorType = t.GuidMajorType, guidSubtype = t.GuidSubtype } : null;

    private static class Native
    {
        // Only ever passed on, never called, so none of its methods are declared: the marshaller
        // just asks the object for this interface.
        [ComImport, Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMediaSource { }

        [DllImport("mfreadwrite.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateSourceReaderFromMediaSource(IMediaSource source, MF.IMFAttributes? attributes,
            out MF.IMFSourceReader reader);

        [DllImport("mf.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFEnumDeviceSources(MF.IMFAttributes attributes, out nint activates, out int count);
    }
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>The activation objects an enumeration returns; disposing it releases every one.</summary>
public sealed class ActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items;

    // Media Foundation hands back a CoTaskMem array of referenced pointers: each is taken over, then
    // the array itself is freed.
    internal ActivateCollection(nint array, int count)
    {
        _items = new IMFActivate[count];
        for (var i = 0; i < count; i++)
            _items[i] = new IMFActivate(Marshal.ReadIntPtr(array, i * nint.Size));
        Marshal.FreeCoTaskMem(array);
    }

    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var a in _items)
            a.Dispose();
    }
}
