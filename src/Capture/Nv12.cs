/*
 * Crops and rescales NV12 frames into a tightly packed NV12 buffer and converts NV12 to opaque
 * BGRA on the CPU. Resize runs the luma and the interleaved chroma plane through Plane, which
 * copies rows when sizes match, box-filters by a whole factor and bilinear-fills any remainder,
 * using one caller-held scratch array for both planes. Even snaps crops to the 2×2 chroma grid
 * that Resize's pointer arithmetic relies on.
 */
using System;
using System.Threading.Tasks;
using Reel.Core;

namespace Reel.Capture;

/// <summary>
/// CPU pixel shuffling for NV12 frames. Scaling is row-parallel with tight inner loops the
/// JIT can vectorize.
/// </summary>
public static class Nv12
{
    /// <summary>
    /// Caps each parallel loop at half the logical processors, kept between 1 and 4: 16 processors
    /// give 4, while 2 or 3 give 1.
    /// </summary>
    static readonly ParallelOptions Few = new() { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4) };

    /// <summary>Crop a frame out of NV12 and into NV12 at (dw,dh). Shrinking by 2× or more goes
    /// through a box filter first (anti-aliased — plain point sampling shimmers on text); the rest is bilinear.</summary>
    public static unsafe void Resize(in Nv12Frame f, RectI crop, byte* dst, int dw, int dh, ref byte[] scratch)
    {
        byte* sy = f.Y + (long)crop.Y * f.Pitch + crop.X;
        // Each interleaved U,V pair covers two luma columns in two bytes, so for an even crop.X
        // the chroma byte offset equals crop.X.
        byte* suv = f.UV + (long)(crop.Y / 2) * f.Pitch + crop.X;       // crop is even (Even() ensures it)
        // Chroma follows the dw*dh luma bytes and holds dh/2 rows of dw/2 pairs, so its stride is
        // also dw bytes.
        byte* duv = dst + (long)dw * dh;

        Plane(sy, crop.W, crop.H, f.Pitch, dst, dw, dh, dw, 1, ref scratch);
        Plane(suv, crop.W / 2, crop.H / 2, f.Pitch, duv, dw / 2, dh / 2, dw, 2, ref scratch);
    }

    static unsafe void Plane(byte* src, int sw, int sh, int srcStride, byte* dst, int dw, int dh, int dstStride, int ch, ref byte[] scratch)
    {
        if (sw == dw && sh == dh)
        {
            for (int y = 0; y < sh; y++) Buffer.MemoryCopy(src + (long)y * srcStride, dst + (long)y * dstStride, dw * ch, dw * ch);
            return;
        }

        // Integer box filter when shrinking by a whole factor.
        int ratio = Math.Min(sw / dw, sh / dh);
        // The smaller whole shrink factor decides: 1920x1080 to 800x450 gives 2, and 1920x1080 to
        // 640x360 gives 3, which Box reaches exactly.
        if (ratio >= 2)
        {
            int bw = sw / ratio, bh = sh / ratio;
            if (bw == dw && bh == dh) { Box(src, srcStride, dst, dstStride, dw, dh, ratio, ch); return; }
            // The array is grown only when too small; passing it by ref hands the larger array
            // back, so the chroma call reuses it.
            if (scratch == null || scratch.Length < bw * bh * ch) scratch = new byte[bw * bh * ch];
            fixed (byte* mid = scratch)
            {
                Box(src, srcStride, mid, bw * ch, bw, bh, ratio, ch);
                // For example, 1920x1080 at ratio 2 is boxed to 960x540 in scratch, then bilinear
                // scales that to 800x450.
                Bilinear(mid, bw, bh, bw * ch, dst, dw, dh, dstStride, ch);
            }
            return;
        }

        Bilinear(src, sw, sh, srcStride, dst, dw, dh, dstStride, ch);
    }

    static unsafe void Box(byte* src, int srcStride, byte* dst, int dstStride, int dw, int dh, int k, int ch)
    {
        int area = k * k, half = area / 2;
        Parallel.For(0, dh, Few, y =>
        {
            byte* row = dst + (long)y * dstStride;
            for (int x = 0; x < dw; x++)
                for (int c = 0; c < ch; c++)
                {
                    // Starting at half the area rounds the division to nearest: k=2 with samples
                    // 1,2,2,2 gives (7+2)/4 = 2.
                    int sum = half;
                    for (int dy = 0; dy < k; dy++)
                    {
                        byte* p = src + (long)(y * k + dy) * srcStride + x * k * ch + c;
                        for (int dx = 0; dx < k; dx++, p += ch) sum += *p;
                    }
                    row[x * ch + c] = (byte)(sum / area);
                }
        });
    }

    static unsafe void Bilinear(byte* src, int sw, int sh, int srcStride, byte* dst, int dw, int dh, int dstStride, int ch)
    {
        // 16.16 fixed point, pixel-centre aligned, 8-bit weights.
        long stepX = ((long)sw << 16) / dw, stepY = ((long)sh << 16) / dh;
        Parallel.For(0, dh, Few, dy =>
        {
            // Maps the destination pixel centre to (dy+0.5)*step-0.5 in source rows; only when
            // upscaling can this go negative, so it is clamped at 0.
            long fy = Math.Max(0, dy * stepY + (stepY >> 1) - 32768);
            int y0 = (int)(fy >> 16), y1 = Math.Min(y0 + 1, sh - 1);
            // Only 8 fraction bits are kept, so the four weight products sum to exactly 65536.
            int wy = (int)(fy & 0xFFFF) >> 8;
            byte* r0 = src + (long)y0 * srcStride, r1 = src + (long)y1 * srcStride;
            byte* row = dst + (long)dy * dstStride;

            // For 960→800, stepX is 78643 (1.2 in 16.16); dx=0 gives fx0 = 39321-32768 = 6553, so
            // x0=0 and wx=25.
            long fx0 = (stepX >> 1) - 32768;
            for (int dx = 0; dx < dw; dx++)
            {
                long fx = fx0 < 0 ? 0 : fx0;
                int x0 = (int)(fx >> 16), x1 = x0 + 1 < sw ? x0 + 1 : sw - 1;
                int wx = (int)(fx & 0xFFFF) >> 8;

                int w00 = (256 - wx) * (256 - wy), w01 = wx * (256 - wy);
                int w10 = (256 - wx) * wy, w11 = wx * wy;

                // Adding 32768 before the 16-bit shift rounds the weighted sum to nearest.
                for (int c = 0; c < ch; c++)
                    row[dx * ch + c] = (byte)((r0[x0 * ch + c] * w00 + r0[x1 * ch + c] * w01 + r1[x0 * ch + c] * w10 + r1[x1 * ch + c] * w11 + 32768) >> 16);

                fx0 += stepX;
            }
        });
    }

    /// <summary>NV12 → opaque BGRA.</summary>
    public static unsafe void ToBgra(byte* y, byte* uv, int pitch, int w, int h, byte* dst, int dstStride)
    {
        // BT.709 for HD, BT.601 for SD.
        bool hd = Pixels.UseHdMatrix(w, h);
        // Each coefficient is scaled by 256, which the >>8 below divides back out.
        int kr = hd ? 459 : 409, kgU = hd ? 55 : 100, kgV = hd ? 136 : 208, kb = hd ? 541 : 516;

        for (int row = 0; row < h; row++)
        {
            byte* yr = y + (long)row * pitch;
            byte* uvr = uv + (long)(row / 2) * pitch;
            uint* d = (uint*)(dst + (long)row * dstStride);

            for (int col = 0; col < w; col++)
            {
                int yy = (yr[col] - 16) * 298 + 128;
                // col & ~1 picks the U,V pair shared by a column pair, just as row/2 shares one
                // chroma row between two luma rows.
                int cb = uvr[col & ~1] - 128, cr = uvr[(col & ~1) + 1] - 128;
                int r = (yy + kr * cr) >> 8, g = (yy - kgU * cb - kgV * cr) >> 8, b = (yy + kb * cb) >> 8;
                r = r < 0 ? 0 : r > 255 ? 255 : r;
                g = g < 0 ? 0 : g > 255 ? 255 : g;
                b = b < 0 ? 0 : b > 255 ? 255 : b;
                // Packed as 0xAARRGGBB with alpha 255, which a little-endian machine stores as
                // bytes B, G, R, A.
                d[col] = 0xFF000000u | (uint)(r << 16) | (uint)(g << 8) | (uint)b;
            }
        }
    }

    /// <summary>Snap a crop to even coordinates and non-zero size, staying inside the frame —
    /// NV12 chroma is subsampled 2×2, odd offsets would shift the colour planes.</summary>
    public static RectI Even(RectI crop, int width, int height)
    {
        // Clamping to width-2 leaves room for a 2-pixel crop before rounding down to even: X=5 in
        // a 100-wide frame becomes 4.
        int x = Math.Clamp(crop.X, 0, Math.Max(0, width - 2)) & ~1;
        int y = Math.Clamp(crop.Y, 0, Math.Max(0, height - 2)) & ~1;
        int w = Math.Min(crop.W, width - x) & ~1;
        int h = Math.Min(crop.H, height - y) & ~1;
        // A size that rounds down below 2 is raised to 2, so neither plane gets a zero dimension.
        return new RectI(x, y, Math.Max(2, w), Math.Max(2, h));
    }
}
