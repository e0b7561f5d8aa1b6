// Stands in for the Vortice.MediaFoundation package, which no registry here serves: the COM objects
// Reel uses, each a thin wrapper handing every call on to NAudio's Media Foundation interop.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using MF = NAudio.MediaFoundation;

namespace Vortice.MediaFoundation;

/// <summary>Holds one runtime-callable wrapper and releases it on Dispose.</summary>
public abstract class ComWrapper : IDisposable
{
    private object? _native;

    private protected ComWrapper(object native) => _native = native;

    // A raw pointer comes with a reference of its own: the wrapper takes the object and drops that
    // reference, so the runtime wrapper holds the only one.
    private protected ComWrapper(nint pointer)
    {
        _native = Marshal.GetObjectForIUnknown(pointer);
        Marshal.Release(pointer);
    }

    internal object Native => _native!;

    // Releasing once only: a list disposes items its caller may already have disposed.
    public void Dispose()
    {
        if (_native is { } native)
        {
            _native = null;
            Marshal.ReleaseComObject(native);
        }
    }
}

public class IMFAttributes : ComWrapper
{
    internal IMFAttributes(object native) : base(native) { }
    private protected IMFAttributes(nint pointer) : base(pointer) { }

    // Samples, media types and activations are attribute stores too, so the cast is a QueryInterface.
    private MF.IMFAttributes A => (MF.IMFAttributes)Native;

    public void Set(Guid key, Guid value) => A.SetGUID(key, value);
    public void Set(Guid key, uint value) => A.SetUINT32(key, unchecked((int)value));
    public void Set(Guid key, ulong value) => A.SetUINT64(key, unchecked((long)value));

    public ulong GetUInt64(Guid key)
    {
        A.GetUINT64(key, out var value);
        return unchecked((ulong)value);
    }

    /// <summary>The HRESULT comes back rather than an exception, as a missing key is an everyday answer.</summary>
    public Result GetUInt32(Guid key, out uint value)
    {
        try
        {
            A.GetUINT32(key, out var v);
            value = unchecked((uint)v);
            return Result.Ok;
        }
        catch (COMException e)
        {
            value = 0;
            return new Result(e.HResult);
        }
    }

    public string GetString(Guid key)
    {
        A.GetAllocatedString(key, out var value, out _);
        return value;
    }

    public void CopyAllItems(IMFAttributes destination) => A.CopyAllItems((MF.IMFAttributes)destination.Native);
}

public sealed class IMFMediaType : IMFAttributes
{
    internal IMFMediaType(object native) : base(native) { }

    public Guid MajorType
    {
        get
        {
            ((MF.IMFMediaType)Native).GetMajorType(out var value);
            return value;
        }
    }
}

public sealed class IMFSample : IMFAttributes
{
    internal IMFSample(object native) : base(native) { }

    private MF.IMFSample S => (MF.IMFSample)Native;

    public long SampleTime
    {
        get { S.GetSampleTime(out var value); return value; }
        set => S.SetSampleTime(value);
    }

    public long SampleDuration
    {
        get { S.GetSampleDuration(out var value); return value; }
        set => S.SetSampleDuration(value);
    }

    public void AddBuffer(IMFMediaBuffer buffer) => S.AddBuffer((MF.IMFMediaBuffer)buffer.Native);

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        S.ConvertToContiguousBuffer(out var buffer);
        return new IMFMediaBuffer(buffer);
    }
}

public sealed class IMFActivate : IMFAttributes
{
    internal IMFActivate(nint pointer) : base(pointer) { }

    public IMFMediaSource ActivateMediaSource()
    {
        ((MF.IMFActivate)Native).ActivateObject(typeof(IMFMediaSource).GUID, out var source);
        return new IMFMediaSource(source);
    }
}

public sealed class IMFMediaBuffer : ComWrapper
{
    internal IMFMediaBuffer(object native) : base(native) { }

    private MF.IMFMediaBuffer B => (MF.IMFMediaBuffer)Native;

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => B.Lock(out buffer, out maxLength, out currentLength);
    public void Unlock() => B.Unlock();

    public int CurrentLength
    {
        get { B.GetCurrentLength(out var value); return value; }
        set => B.SetCurrentLength(value);
    }
}

public sealed class IMFSinkWriter : ComWrapper
{
    internal IMFSinkWriter(object native) : base(native) { }

    private MF.IMFSinkWriter W => (MF.IMFSinkWriter)Native;

    public int AddStream(IMFMediaType targetMediaType)
    {
        W.AddStream((MF.IMFMediaType)targetMediaType.Native, out var index);
        return index;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) =>
        W.SetInputMediaType(streamIndex, (MF.IMFMediaType)inputMediaType.Native,
            encodingParameters is null ? null : (MF.IMFAttributes)encodingParameters.Native);

    public void BeginWriting() => W.BeginWriting();
    public void WriteSample(int streamIndex, IMFSample sample) => W.WriteSample(streamIndex, (MF.IMFSample)sample.Native);

#pragma warning disable CS0465 // The sink writer's own name for it; no destructor is involved.
    public void Finalize() => W.DoFinalize();
#pragma warning restore CS0465

    public nint GetServiceForStream(int streamIndex, Guid guidService, Guid riid)
    {
        W.GetServiceForStream(streamIndex, ref guidService, ref riid, out var service);
        return service;
    }
}

public sealed unsafe class IMFSourceReader : ComWrapper
{
    internal IMFSourceReader(object native) : base(native) { }

    private MF.IMFSourceReader R => (MF.IMFSourceReader)Native;

    private const ushort VtI8 = 20, VtUI8 = 21;

    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex)
    {
        R.GetNativeMediaType(streamIndex, mediaTypeIndex, out var type);
        return new IMFMediaType(type);
    }

    public IMFMediaType GetCurrentMediaType(int streamIndex)
    {
        R.GetCurrentMediaType(streamIndex, out var type);
        return new IMFMediaType(type);
    }

    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType) =>
        R.SetCurrentMediaType(streamIndex, 0, (MF.IMFMediaType)mediaType.Native);

    public void SetStreamSelection(int streamIndex, bool selected) => R.SetStreamSelection(streamIndex, selected);

    /// <summary>Seeks to a time in 100 ns units, given as the VT_I8 PROPVARIANT the reader takes.</summary>
    public void SetCurrentPosition(long time)
    {
        var variant = stackalloc long[3];
        variant[0] = VtI8;
        variant[1] = time;
        variant[2] = 0;
        R.SetCurrentPosition(Guid.Empty, (nint)variant);
    }

    /// <summary>A presentation attribute held as a VT_UI8, such as the duration.</summary>
    public ulong GetPresentationAttribute(SourceReaderIndex streamIndex, Guid key)
    {
        var variant = stackalloc long[3];
        variant[0] = variant[1] = variant[2] = 0;
        try
        {
            Marshal.ThrowExceptionForHR(R.GetPresentationAttribute((int)streamIndex, key, (nint)variant));
            if (*(ushort*)variant != VtUI8) throw new InvalidCastException("The attribute is not a 64-bit number.");
            return (ulong)variant[1];
        }
        finally { PropVariantClear((nint)variant); }
    }

    /// <summary>A read that fails comes back as SourceReaderFlag.Error with no sample, which is how the callers learn of it.</summary>
    public IMFSample? ReadSample(SourceReaderIndex streamIndex, int controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp)
    {
        // Vortice's own ReadSample throws a SharpGenException when the call fails; this stub
        // catches the COMException instead and reports the failure through the flags, so code that
        // waits for an exception never sees one here.
        try
        {
            R.ReadSample((int)streamIndex, controlFlags, out actualStreamIndex, out var flags, out var time, out var sample);
            streamFlags = (SourceReaderFlag)flags;
            timestamp = unchecked((long)time);
            return sample is null ? null : new IMFSample(sample);
        }
        catch (COMException)
        {
            (actualStreamIndex, streamFlags, timestamp) = ((int)streamIndex, SourceReaderFlag.Error, 0);
            return null;
        }
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int PropVariantClear(nint variant);
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public sealed class IMFTransform : ComWrapper
{
    public IMFTransform(nint pointer) : base(pointer) { }

    public IMFAttributes Attributes
    {
        get
        {
            ((MF.IMFTransform)Native).GetAttributes(out var attributes);
            return new IMFAttributes(attributes);
        }
    }
}

[Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66")]
public sealed class IMFMediaSource : ComWrapper
{
    internal IMFMediaSource(object native) : base(native) { }
}
