// Stands in for the Vortice.MediaFoundation package, which no registry here serves: the attribute
// keys, GUIDs and enums Reel names, with the values Windows Media Foundation's headers give them.
namespace Vortice.MediaFoundation;

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid FixedSizeSamples = new("b8ebefaf-b718-4e04-b0a9-116775e3321b");
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly Guid SampleSize = new("dad3ab78-1990-408b-bce2-eba673dacc10");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid AacPayloadType = new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");
    public static readonly Guid AacAudioProfileLevelIndication = new("7632f0e6-9538-4d61-acda-ea29c8c14456");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid Discontinuity = new("9cdf01d9-a0f0-43ba-b077-eaa06cbd728a");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid ReadwriteDisableConverters = new("98d5b065-1374-4847-8d5d-31520fee7156");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    public static readonly Guid EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
}

public static class PresentationDescriptorAttributeKeys
{
    public static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

public static class CaptureDeviceAttributeKeys
{
    public static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    public static readonly Guid SourceTypeVidcap = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    public static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    public static readonly Guid SourceTypeVidcapSymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
}

public static class TranscodeAttributeKeys
{
    public static readonly Guid TranscodeContainertype = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
}

public static class TranscodeContainerTypeGuids
{
    public static readonly Guid Mpeg4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
    public static readonly Guid Fmpeg4 = new("9ba876f1-419f-4b77-a1e0-35959d9d4004");
}

public static class MediaTypeGuids
{
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public enum MFVideoInterlaceMode
{
    Progressive = 2,
}

public enum MFNominalRange
{
    Wide = 2,
}

public enum MFVideoTransferMatrix
{
    BT709 = 1,
    BT601 = 2,
}

/// <summary>
/// Only the error, end-of-stream and current-type-changed flags are named in this stub, while
/// Vortice's enum names the reader's other flags too; any other bit the reader sets still comes
/// through in the value cast from it, just without a name.
/// </summary>
[Flags]
public enum SourceReaderFlag
{
    Error = 0x1,
    Endofstream = 0x2,
    CurrentMediaTypeChanged = 0x20,
}

/// <summary>The source reader's stand-ins for a stream number.</summary>
public enum SourceReaderIndex
{
    MediaSource = -1,
    AnyStream = -2,
    AllStreams = -2,
    FirstAudioStream = -3,
    FirstVideoStream = -4,
}
