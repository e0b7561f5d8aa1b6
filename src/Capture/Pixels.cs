/*
 * Converts, resizes, copies and draws on raw 32-bit BGRA frames through pointers, and turns them
 * into NV12 for the encoder. Scale picks between a plain row copy, an integer box average and
 * bilinear resampling, and it can chain the box and bilinear steps through a scratch array that
 * the caller keeps between calls. Box and Bilinear split rows across a few worker threads. The
 * rest runs on the calling thread. Every routine trusts the caller's strides and sizes and does no
 * bounds checks beyond the clipping in Copy and Ring.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace Reel.Capture;

/// <summary>
/// Holds raw pointers only and owns no memory, so the planes it points to must outlive every copy
/// of it.
/// </summary>
public readonly unsafe struct Nv12Frame
{
    public readonly byte* Y;
    public readonly byte* UV;
    public readonly int Pitch;
    public readonly int Width, Height;

    public Nv12Frame(byte* y, byte* uv, int pitch, int width, int height)
    {
        Y = y;
        UV = uv;
        Pitch = pitch;
        Width = width;
        Height = height;
    }
}

/// <summary>Everything that handles frame bytes, in SIMD. None of it thinks in pixels or in DIPs: a
/// caller that wants either of those has already multiplied.</summary>
public static class Pixels
{
    /// <summary>
    /// Uses half the processors, kept between 1 and 4 threads, so 12 cores give 4 and 2 cores give
    /// 1.
    /// </summary>
    private static readonly ParallelOptions Few = new() { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4) };

    /// <summary>BGRA to limited-range NV12.</summary>
    public static unsafe void BgraToNv12(byte* src, int srcStride, int w, int h, byte* dst, int dstStride)
    {
        // BT.709 for HD sizes, BT.601 below; both with studio levels.
        var hd = UseHdMatrix(w, h);
        // Each coefficient set sums to 110, and 110/128 squeezes 0–255 into the 219 steps of
        // studio range. White becomes (255 × 110 + 64) >> 7 = 219, plus 16, giving 235, and black
        // becomes 16.
        int kb = hd ? 8 : 13, kg = hd ? 79 : 64, kr = hd ? 23 : 33;

        // Y for every pixel.
        {
            // MultiplyAddAdjacent multiplies the unsigned pixel bytes by these signed weights and
            // adds pairs, giving B·kb+G·kg and R·kr+A·0 for each pixel. HorizontalAdd then joins
            // each pair into one sum per pixel. The largest sum, 28,050 + 64, stays below the
            // 16-bit signed limit, so nothing saturates.
            var c = Vector128.Create((sbyte)kb, (sbyte)kg, (sbyte)kr, 0, (sbyte)kb, (sbyte)kg, (sbyte)kr, 0,
                (sbyte)kb, (sbyte)kg, (sbyte)kr, 0, (sbyte)kb, (sbyte)kg, (sbyte)kr, 0);
            var round = Vector128.Create((short)(1 << 6));
            var add = Vector128.Create((short)16);
            for (var y = 0; y < h; y++)
            {
                var s = src + (long)y * srcStride;
                var d = dst + (long)y * dstStride;
                var x = 0;
                if (Ssse3.IsSupported)
                    for (; x <= w - 16; x += 16)
                    {
                        // Each 16-byte load holds four pixels, so the four loads cover 16 pixels.
                        // The loop stops while 16 remain, and the scalar loop finishes the rest of
                        // the row with the same arithmetic.
                        var p0 = Ssse3.MultiplyAddAdjacent(Sse2.LoadVector128(s + x * 4), c);
                        var p1 = Ssse3.MultiplyAddAdjacent(Sse2.LoadVector128(s + x * 4 + 16), c);
                        var p2 = Ssse3.MultiplyAddAdjacent(Sse2.LoadVector128(s + x * 4 + 32), c);
                        var p3 = Ssse3.MultiplyAddAdjacent(Sse2.LoadVector128(s + x * 4 + 48), c);
                        var lo = Sse2.Add(Sse2.ShiftRightLogical(Sse2.Add(Ssse3.HorizontalAdd(p0, p1), round), 7), add);
                        var hi = Sse2.Add(Sse2.ShiftRightLogical(Sse2.Add(Ssse3.HorizontalAdd(p2, p3), round), 7), add);
                        Sse2.Store(d + x, Sse2.PackUnsignedSaturate(lo, hi));
                    }
                for (; x < w; x++)
                {
                    var p = s + x * 4;
                    d[x] = (byte)(((p[0] * kb + p[1] * kg + p[2] * kr + 64) >> 7) + 16);
                }
            }
        }

        // U/V for every 2x2.
        int ub = 112, ug = hd ? -87 : -74, ur = hd ? -26 : -38;
        int vb = hd ? -10 : -18, vg = hd ? -102 : -94, vr = 112;
        // The chroma plane starts right after h luma rows and uses the same stride. Each of its
        // rows serves two source rows, and U and V sit side by side at bytes x and x+1.
        var plane = dst + (long)h * dstStride;
        for (var y = 0; y < h; y += 2)
        {
            var r0 = src + (long)y * srcStride;
            var r1 = r0 + srcStride;
            var o = plane + (long)(y >> 1) * dstStride;
            for (var x = 0; x < w; x += 2)
            {
                var p0 = r0 + x * 4;
                var p1 = r1 + x * 4;
                // Each channel is averaged over the 2x2 block with rounding, then weighted by
                // coefficients scaled by 256. For example, pure blue under either set gives U =
                // (112 × 255 + 128) >> 8 = 112, which plus 128 is 240, the top of the studio
                // chroma range.
                int b = p0[0] + p0[4] + p1[0] + p1[4] + 2 >> 2;
                int g = p0[1] + p0[5] + p1[1] + p1[5] + 2 >> 2;
                int r = p0[2] + p0[6] + p1[2] + p1[6] + 2 >> 2;
                o[x] = (byte)(((ub * b + ug * g + ur * r + 128) >> 8) + 128);
                o[x + 1] = (byte)(((vb * b + vg * g + vr * r + 128) >> 8) + 128);
            }
        }
    }

    /// <summary>
    /// 1280 wide or more, or taller than 576, counts as HD. So 1024x768 is HD because of its
    /// height, while 720x576 is not.
    /// </summary>
    public static bool UseHdMatrix(int w, int h) => w >= 1280 || h > 576;

    /// <summary>Resizes any ratio. Whole shrinks of two or more are box-averaged first; whatever remains
    /// is resampled bilinearly.</summary>
    public static unsafe void Scale(byte* src, int sw, int sh, int srcStride, byte* dst, int dw, int dh, int dstStride,
        ref byte[] scratch)
    {
        if (sw == dw && sh == dh)
        {
            for (var y = 0; y < sh; y++)
                Buffer.MemoryCopy(src + (long)y * srcStride, dst + (long)y * dstStride, (long)dw * 4, (long)dw * 4);
            return;
        }
        // k is the largest whole shrink both axes allow. For 3840x2160 to 1920x1080, k = 2 and the
        // box result is already the target. For 3840x2160 to 1600x900, k = 2 gives 1920x1080 in
        // scratch, which is then resampled bilinearly. An upscale gives k = 0 and goes straight to
        // bilinear.
        int k = Math.Min(sw / dw, sh / dh);
        if (k >= 2)
        {
            int iw = sw / k, ih = sh / k;
            if (iw == dw && ih == dh)
            {
                Box(src, srcStride, dst, dstStride, dw, dh, k);
                return;
            }
            // The scratch array is grown only when too small and is handed back through ref, so
            // repeated calls at the same size allocate once.
            if (scratch is null || scratch.Length < iw * ih * 4)
                scratch = new byte[iw * ih * 4];
            fixed (byte* tmp = scratch)
            {
                Box(src, srcStride, tmp, iw * 4, iw, ih, k);
                Bilinear(tmp, iw, ih, iw * 4, dst, dw, dh, dstStride);
            }
            return;
        }
        Bilinear(src, sw, sh, srcStride, dst, dw, dh, dstStride);
    }

    private static unsafe void Box(byte* src, int srcStride, byte* dst, int dstStride, int dw, int dh, int k)
    {
        if (k == 2)
        {
            // Per channel (a + b + c + d + 2) / 4 inside one 32-bit word: the top six bits of each byte
            // are quartered apart, and the low two bits are summed together with the rounding.
            Parallel.For(0, dh, Few, y =>
            {
                var top = (uint*)(src + (long)y * 2 * srcStride);
                var bottom = (uint*)((byte*)top + srcStride);
                var row = (uint*)(dst + (long)y * dstStride);
                for (var x = 0; x < dw; x++)
                {
                    var a = top[x * 2]; var b = top[x * 2 + 1];
                    var c = bottom[x * 2]; var d = bottom[x * 2 + 1];
                    // Each byte's low two bits are at most 3, so four of them plus 2 is at most 14
                    // and cannot carry into the next byte. The mask after the shift drops bits
                    // moved in from the neighbouring byte. The quartered high parts sum to at most
                    // 252, plus at most 3, so the total fits too. For bytes 1, 2, 3 and 4 this
                    // gives 1 + (8 >> 2) = 3, the same as (1+2+3+4+2)/4. Alpha is averaged the
                    // same way.
                    var low = ((a & 0x03030303u) + (b & 0x03030303u) + (c & 0x03030303u) + (d & 0x03030303u) + 0x02020202u) >> 2 & 0x03030303u;
                    row[x] = ((a >> 2) & 0x3F3F3F3Fu) + ((b >> 2) & 0x3F3F3F3Fu) + ((c >> 2) & 0x3F3F3F3Fu) +
                        ((d >> 2) & 0x3F3F3F3Fu) + low;
                }
            });
            return;
        }
        // half rounds the division to nearest. With k = 3, nine samples are summed, 4 is added and
        // the total is divided by 9. Alpha is not averaged; it is written as opaque.
        var n = k * k;
        var half = n / 2;
        Parallel.For(0, dh, Few, y =>
        {
            var row = dst + (long)y * dstStride;
            for (var x = 0; x < dw; x++)
            {
                int b = 0, g = 0, r = 0;
                for (var j = 0; j < k; j++)
                {
                    var p = src + ((long)(y * k + j) * srcStride) + x * k * 4;
                    for (var i = 0; i < k; i++)
                    {
                        b += p[0]; g += p[1]; r += p[2];
                        p += 4;
                    }
                }
                row[x * 4] = (byte)((b + half) / n);
                row[x * 4 + 1] = (byte)((g + half) / n);
                row[x * 4 + 2] = (byte)((r + half) / n);
                row[x * 4 + 3] = 255;
            }
        });
    }

    private static unsafe void Bilinear(byte* src, int sw, int sh, int srcStride, byte* dst, int dw, int dh,
        int dstStride)
    {
        // 16.16 positions, the centre of the first destination pixel over the centre of its source.
        long stepX = ((long)sw << 16) / dw, stepY = ((long)sh << 16) / dh;
        Parallel.For(0, dh, Few, y =>
        {
            // A destination centre maps to (y + 0.5) × step − 0.5 in source pixels, clamped at
            // zero. For 1920 to 1280, the step is 98,304 (1.5), so the first column lands at
            // 16,384: sx = 0 with fraction 64/256, giving weights of 192 and 64.
            var fy = Math.Max(0L, y * stepY + stepY / 2 - 32768);
            int sy = (int)(fy >> 16), sy2 = Math.Min(sy + 1, sh - 1);
            int j = (int)(fy & 0xFFFF) >> 8;
            var r0 = src + (long)sy * srcStride;
            var r1 = src + (long)sy2 * srcStride;
            var row = dst + (long)y * dstStride;
            long fx = stepX / 2 - 32768;
            for (var x = 0; x < dw; x++, fx += stepX)
            {
                var fx0 = fx < 0 ? 0 : fx;
                // The second tap is clamped to the last column, and sy2 to the last row, so edge
                // pixels repeat instead of reading past the image.
                int sx = (int)(fx0 >> 16), sx2 = sx + 1 < sw ? sx + 1 : sw - 1;
                int i = (int)(fx0 & 0xFFFF) >> 8;
                var p00 = r0 + sx * 4; var p01 = r0 + sx2 * 4; var p10 = r1 + sx * 4; var p11 = r1 + sx2 * 4;
                // The four weights use 8-bit fractions and always add up to 65,536. Adding 32,768
                // before the shift rounds the weighted sum to the nearest byte.
                int w00 = (256 - i) * (256 - j), w01 = i * (256 - j), w10 = (256 - i) * j, w11 = i * j;
                var o = row + x * 4;
                o[0] = (byte)((p00[0] * w00 + p01[0] * w01 + p10[0] * w10 + p11[0] * w11 + 32768) >> 16);
                o[1] = (byte)((p00[1] * w00 + p01[1] * w01 + p10[1] * w10 + p11[1] * w11 + 32768) >> 16);
                o[2] = (byte)((p00[2] * w00 + p01[2] * w01 + p10[2] * w10 + p11[2] * w11 + 32768) >> 16);
                o[3] = 255;
            }
        });
    }

    /// <summary>Copies with clipping, around a smaller destination.</summary>
    public static unsafe void Copy(byte* src, int srcStride, int sw, int sh, int sx, int sy,
        byte* dst, int dstStride, int dw, int dh, int dx, int dy, int w, int h)
    {
        // A negative source or destination offset moves the other side's start by the same amount
        // and shortens the span. For example, sx = −10 with w = 100 becomes sx = 0, dx += 10, w =
        // 90. The size is then trimmed to what both rectangles hold, and nothing is copied if it
        // ends up empty.
        if (sx < 0) { dx -= sx; w += sx; sx = 0; }
        if (sy < 0) { dy -= sy; h += sy; sy = 0; }
        if (dx < 0) { sx -= dx; w += dx; dx = 0; }
        if (dy < 0) { sy -= dy; h += dy; dy = 0; }
        w = Math.Min(w, Math.Min(sw - sx, dw - dx));
        h = Math.Min(h, Math.Min(sh - sy, dh - dy));
        if (w <= 0 || h <= 0)
            return;
        for (var y = 0; y < h; y++)
            Buffer.MemoryCopy(src + (sy + y) * (long)srcStride + sx * 4, dst + (dy + y) * (long)dstStride + dx * 4,
                w * 4L, w * 4L);
    }

    public static unsafe void Fill(byte* dst, int stride, int w, int h, uint bgra)
    {
        // stride is in bytes and w in pixels, and each pixel is set to the 32-bit value, so Bgra's
        // packing gives B, G, R, A byte order in memory.
        for (var y = 0; y < h; y++)
            new Span<uint>(dst + (long)y * stride, w).Fill(bgra);
    }

    /// <summary>A ring with an antialiased edge, for the click indicator.</summary>
    public static unsafe void Ring(byte* buf, int stride, int w, int h, double cx, double cy, double radius,
        double thickness, int rgb, double opacity)
    {
        if (opacity <= 0 || radius <= 0)
            return;
        // The box is padded by 2 pixels beyond the radius to cover the antialiased fringe, and it
        // is clamped to the image.
        var x0 = Math.Max(0, (int)(cx - radius - 2));
        var x1 = Math.Min(w - 1, (int)(cx + radius + 2));
        var y0 = Math.Max(0, (int)(cy - radius - 2));
        var y1 = Math.Min(h - 1, (int)(cy + radius + 2));
        var r = rgb >> 16 & 0xFF;
        var g = rgb >> 8 & 0xFF;
        var b = rgb & 0xFF;
        var inner = Math.Max(0, radius - thickness);
        for (var y = y0; y <= y1; y++)
        {
            var row = buf + (long)y * stride;
            var dy = y + 0.5 - cy;
            for (var x = x0; x <= x1; x++)
            {
                var dx = x + 0.5 - cx;
                var d = Math.Sqrt(dx * dx + dy * dy);
                // Coverage is the product of a one-pixel ramp at the outer edge and one at the
                // inner edge. If thickness reaches the radius, the ring becomes a filled disc.
                // With radius 10 and thickness 2, a distance of 9 is fully covered, and distances
                // of 10 and 8 are half covered.
                var cover = Math.Clamp(radius - d + 0.5, 0, 1) * (inner <= 0 ? 1 : Math.Clamp(d - inner + 0.5, 0, 1));
                if (cover <= 0)
                    continue;
                // a is in 1/256 steps, so full cover at opacity 1 gives 256, and p + (colour − p)
                // × 256 >> 8 gives exactly the colour. The alpha byte is left as it was.
                var a = (int)(cover * opacity * 256);
                var p = row + x * 4;
                p[0] = (byte)(p[0] + ((b - p[0]) * a >> 8));
                p[1] = (byte)(p[1] + ((g - p[1]) * a >> 8));
                p[2] = (byte)(p[2] + ((r - p[2]) * a >> 8));
            }
        }
    }

    /// <summary>
    /// Red goes to bits 16–23 and alpha is always opaque, so Bgra(255, 0, 0) is 0xFFFF0000.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Bgra(byte r, byte g, byte b) => 0xFF000000u | (uint)r << 16 | (uint)g << 8 | b;
}
