using Reel.Core;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Reel.Capture;

/// <summary>
/// Takes the screen through DXGI Desktop Duplication, one duplication per screen the region
/// touches. It draws no border around what is recorded, and leaves the pointer out (the recorder
/// paints its own).
/// </summary>
public sealed unsafe class ScreenGrabber : IDisposable
{
    public string Method => "DXGI Desktop Duplication";

    private static readonly FeatureLevel[] Levels = [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0, FeatureLevel.Level_9_1];

    private IDXGIFactory1 _factory = null!;
    private readonly List<(ID3D11Device Device, ID3D11DeviceContext Context)> _devices = [];
    private readonly List<Output> _outputs = [];

    /// <param name="graphicsCapture">Windows.Graphics.Capture instead, which nothing asks for, so it is not built.</param>
    public ScreenGrabber(bool graphicsCapture)
    {
        if (graphicsCapture) throw new NotSupportedException("Reel captures the screen through DXGI Desktop Duplication only.");
        Open();
    }

    /// <summary>
    /// Fills dest with the region's BGRA pixels and says whether it did: when a new picture arrived,
    /// or when force asks for the latest one. Otherwise dest is left alone. Parts on no screen are
    /// black.
    /// </summary>
    public bool Grab(RectI region, byte* dest, int stride, bool force)
    {
        // A screen was added, removed or moved, or the graphics driver restarted: start over.
        if (!_factory.IsCurrent || _devices.Any(d => d.Device.DeviceRemovedReason.Failure)) { Close(); Open(); }

        bool fresh = false;
        foreach (var o in _outputs)
            // A forced grab waits a little for a screen's first picture rather than leave it black.
            if (!o.Bounds.Intersect(region).Empty) fresh |= o.Take(force && !o.Has ? 500u : 0u);
        if (!fresh && !force) return false;

        long covered = _outputs.Where(o => o.Has).Sum(o => { var p = o.Bounds.Intersect(region); return (long)p.W * p.H; });
        if (covered < (long)region.W * region.H) Pixels.Fill(dest, stride, region.W, region.H, 0xFF000000);
        foreach (var o in _outputs) o.CopyTo(region, dest, stride);
        return true;
    }

    private void Open()
    {
        _factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; _factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
            {
                (ID3D11Device Device, ID3D11DeviceContext Context)? dev = null;
                for (uint i = 0; adapter.EnumOutputs(i, out var output).Success; i++)
                    using (output)
                    {
                        if (!output.Description.AttachedToDesktop) continue;
                        // A screen is duplicated by a device on the graphics card it is attached to.
                        if (dev is null)
                        {
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, Levels, out var device, out ID3D11DeviceContext context).CheckError();
                            dev = (device, context);
                            _devices.Add(dev.Value);
                        }
                        _outputs.Add(new Output(output.QueryInterface<IDXGIOutput1>(), dev.Value.Device, dev.Value.Context));
                    }
            }
    }

    private void Close()
    {
        foreach (var o in _outputs) o.Dispose();
        foreach (var (device, context) in _devices) { context.Dispose(); device.Dispose(); }
        _outputs.Clear();
        _devices.Clear();
        _factory.Dispose();
    }

    public void Dispose() => Close();

    private sealed class Output(IDXGIOutput1 dxgi, ID3D11Device device, ID3D11DeviceContext context) : IDisposable
    {
        public RectI Bounds = Desktop(dxgi);
        public bool Has;
        private IDXGIOutputDuplication? _dup;
        // The latest picture, so a forced grab can fill from it.
        private ID3D11Texture2D? _staging;
        private int _tw, _th;
        private ModeRotation _rotation;

        private static RectI Desktop(IDXGIOutput1 o)
        {
            var r = o.Description.DesktopCoordinates;
            return new RectI(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>Copies a new picture into the staging texture, if one came within wait ms.</summary>
        public bool Take(uint wait)
        {
            if (_dup is null)
            {
                // Refused while the secure desktop (UAC, the lock screen) shows; tried again next grab.
                try { _dup = dxgi.DuplicateOutput(device); }
                catch (SharpGenException) { return false; }
                _rotation = _dup.Description.Rotation;
                Bounds = Desktop(dxgi);
                // The picture kept so far may be of the old mode, so the screen has none until the
                // new duplication gives one.
                Has = false;
            }
            var result = _dup.AcquireNextFrame(wait, out var info, out var resource);
            if (result == Vortice.DXGI.ResultCode.WaitTimeout) return false;
            if (result.Failure)
            {
                // Access lost: a mode change, the secure desktop or a full-screen program. Made again next grab.
                _dup.Dispose();
                _dup = null;
                return false;
            }
            try
            {
                // Nothing was presented when only the pointer moved.
                if (info.LastPresentTime == 0 && Has) return false;
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                var d = texture.Description;
                if (_staging is null || _tw != d.Width || _th != d.Height)
                {
                    _staging?.Dispose();
                    _staging = device.CreateTexture2D(new Texture2DDescription(d.Format, d.Width, d.Height, 1, 1, BindFlags.None,
                        ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
                    (_tw, _th) = ((int)d.Width, (int)d.Height);
                }
                context.CopyResource(_staging, texture);
                return Has = true;
            }
            finally
            {
                resource.Dispose();
                _dup.ReleaseFrame();
            }
        }

        public void CopyTo(RectI region, byte* dest, int stride)
        {
            var part = Bounds.Intersect(region);
            if (!Has || part.Empty) return;
            var map = context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                byte* src = (byte*)map.DataPointer;
                long pitch = map.RowPitch;
                for (int y = part.Y; y < part.Bottom; y++)
                {
                    byte* line = dest + (long)(y - region.Y) * stride;
                    int dy = y - Bounds.Y;
                    if (_rotation is ModeRotation.Identity or ModeRotation.Unspecified)
                    {
                        Buffer.MemoryCopy(src + dy * pitch + (part.X - Bounds.X) * 4, line + (part.X - region.X) * 4, part.W * 4L, part.W * 4L);
                        continue;
                    }
                    // A turned screen's picture comes the way its panel sees it; turn it back upright.
                    for (int x = part.X; x < part.Right; x++)
                    {
                        int dx = x - Bounds.X;
                        var (tx, ty) = _rotation switch
                        {
                            ModeRotation.Rotate90 => (dy, _th - 1 - dx),
                            ModeRotation.Rotate180 => (_tw - 1 - dx, _th - 1 - dy),
                            _ => (_tw - 1 - dy, dx),
                        };
                        ((uint*)line)[x - region.X] = *(uint*)(src + ty * pitch + tx * 4);
                    }
                }
            }
            finally { context.Unmap(_staging!, 0); }
        }

        public void Dispose()
        {
            _dup?.Dispose();
            _staging?.Dispose();
            dxgi.Dispose();
        }
    }
}
