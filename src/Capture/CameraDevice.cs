using NAudio.CoreAudioApi;
using NAudio.Wave;
using Reel.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Reel.Capture;

public sealed record CameraDevice(string Id, string Name);
