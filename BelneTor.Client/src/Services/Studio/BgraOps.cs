/*
 * Scales, halves, composites, crossfades, slides and clears BGRA8 frames held in byte arrays. Each
 * pixel is read as a little-endian uint (B in bits 0-7, G 8-15, R 16-23, A 24-31), and masks of
 * 0x00FF00FF process two channels per multiply. BilinearPlan precomputes source taps and weights
 * for one crop and output size; Scale consumes it, and Matches lets a caller reuse it while
 * neither changes. Every operation passes a row range, or fixed-size pixel chunks, to ForRows,
 * which runs it on the caller thread or as disjoint bands in parallel, so each body must write
 * only its own rows.
 */
using System;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Bilinear resampling plan: source-pixel indices (already offset by the crop origin) and the
/// 8-bit fraction for each destination column and row
/// </summary>
internal sealed class BilinearPlan
{
    public BilinearPlan(PixelRect source, int dstWidth, int dstHeight)
    {
        Source = source;
        DstWidth = dstWidth;
        DstHeight = dstHeight;
        (X0, X1, Fx) = Axis(source.X, source.Width, dstWidth);
        (Y0, Y1, Fy) = Axis(source.Y, source.Height, dstHeight);
    }

    public PixelRect Source { get; }

    public int DstWidth { get; }

    public int DstHeight { get; }

    public int[] X0 { get; }

    public int[] X1 { get; }

    public int[] Fx { get; }

    public int[] Y0 { get; }

    public int[] Y1 { get; }

    public int[] Fy { get; }

    public bool Matches(PixelRect source, int dstWidth, int dstHeight)
        => source == Source && dstWidth == DstWidth && dstHeight == DstHeight;

    private static (int[] Start, int[] End, int[] Frac) Axis(int start, int srcLen, int dstLen)
    {
        int[] a0 = new int[dstLen];
        int[] a1 = new int[dstLen];
        int[] af = new int[dstLen];
        // Source pixels per destination pixel: above 1 when shrinking, below 1 when enlarging.
        double scale = (double)srcLen / dstLen;
        for (int d = 0; d < dstLen; d++)
        {
            // Maps the destination pixel centre to a source position, clamped so edge pixels stay
            // inside the crop. With srcLen 4 and dstLen 2, d=0 gives 0.5 (lo 0, frac 128) and d=1
            // gives 2.5 (lo 2, frac 128).
            double s = Math.Clamp((d + 0.5) * scale - 0.5, 0, srcLen - 1);
            int lo = (int)s;
            a0[d] = start + lo;
            // On the crop's last pixel both taps are the same pixel, so sampling never reads past
            // the crop.
            a1[d] = start + Math.Min(lo + 1, srcLen - 1);
            // Weight of the second tap out of 256; the first tap gets 256 minus this.
            af[d] = Math.Clamp((int)((s - lo) * 256), 0, 255);
        }
        return (a0, a1, af);
    }
}

/// <summary>
/// Pixel operations over BGRA8 byte buffers viewed as little-endian uint32 words. Work is split
/// into disjoint row bands, so results do not depend on the core count.
/// </summary>
internal static class BgraOps
{
    /// <summary>
    /// Below 98,304 pixels, thread dispatch costs more than it saves.
    /// </summary>
    private const int ParallelThreshold = 96 * 1024;

    private static readonly int BandCount = Math.Clamp(Environment.ProcessorCount, 1, 16);

    /// <summary>
    /// Splits [rowStart,rowEnd) into bands and runs body on each in parallel when there is enough
    /// work to amortise dispatch; small frames run the whole range on the caller thread.
    /// </summary>
    internal static void ForRows(int rowStart, int rowEnd, long pixels, Action<int, int> body)
    {
        int rows = rowEnd - rowStart;
        if (rows <= 0)
        {
            return;
        }
        // Runs serially when the frame is small or there are fewer than two rows per band.
        if (pixels < ParallelThreshold || rows < BandCount * 2)
        {
            body(rowStart, rowEnd);
            return;
        }
        System.Threading.Tasks.Parallel.For(0, BandCount, band =>
        {
            // The long product avoids int overflow on tall ranges, and bands tile the range with
            // no gaps. With 100 rows and 8 bands, band 0 gets rows 0-11 and band 1 gets rows
            // 12-24.
            int from = rowStart + (int)((long)rows * band / BandCount);
            int to = rowStart + (int)((long)rows * (band + 1) / BandCount);
            if (to > from)
            {
                body(from, to);
            }
        });
    }

    /// <summary>
    /// Resamples the source rectangle region into dst with the plan's bilinear filter. Only
    /// pixels inside region are written (the rest keeps its content). forceOpaque sets alpha to 255.
    /// </summary>
    public static unsafe void Scale(byte[] src, int srcStridePx, BilinearPlan plan, PixelRect region,
        byte[] dst, int dstStridePx, int dstOriginX, int dstOriginY, bool forceOpaque)
    {
        // Clipping to the plan's output size keeps every index into X0, Fx, Y0 and Fy in range.
        PixelRect clip = region.Intersect(new PixelRect(0, 0, plan.DstWidth, plan.DstHeight));
        if (clip.IsEmpty)
        {
            return;
        }
        // Alpha is interpolated together with green, and forceOpaque then ORs it up to 255.
        uint alphaMask = forceOpaque ? 0xFF000000u : 0;
        // Local copies of the plan's arrays keep the per-pixel loop from reloading them through
        // the captured plan.
        int[] X0 = plan.X0, X1 = plan.X1, Fx = plan.Fx;
        int[] Y0 = plan.Y0, Y1 = plan.Y1, Fy = plan.Fy;
        int colStart = clip.X, colEnd = clip.X + clip.Width;
        ForRows(clip.Y, clip.Y + clip.Height, (long)clip.Width * clip.Height, (from, to) =>
        {
            fixed (byte* srcPtr = src)
            fixed (byte* dstPtr = dst)
            {
                uint* s = (uint*)srcPtr, d = (uint*)dstPtr;
                for (int row = from; row < to; row++)
                {
                    uint* r0 = s + (long)Y0[row] * srcStridePx;
                    uint* r1 = s + (long)Y1[row] * srcStridePx;
                    uint fyU = (uint)Fy[row];
                    uint fyV = 256 - fyU;
                    // The destination buffer starts at (dstOriginX, dstOriginY) in plan
                    // coordinates, so dr[col] lands at column col − dstOriginX. With an origin of
                    // 100, plan column 100 writes buffer column 0.
                    uint* dr = d + (long)(row - dstOriginY) * dstStridePx - dstOriginX;
                    for (int col = colStart; col < colEnd; col++)
                    {
                        uint fxU = (uint)Fx[col];
                        uint fxV = 256 - fxU;
                        int cx0 = X0[col], cx1 = X1[col];
                        uint p00 = r0[cx0], p10 = r0[cx1], p01 = r1[cx0], p11 = r1[cx1];
                        // Blue and red are blended in one multiply. Each weighted lane sum is at
                        // most 255·256 = 65,280, so it cannot carry into the next lane, and the
                        // shift plus mask drops the fraction bits. These two lines blend the top
                        // row; the next two blend the bottom row.
                        uint ra = ((p00 & 0x00FF00FF) * fxV + (p10 & 0x00FF00FF) * fxU >> 8) & 0x00FF00FF;
                        uint ga = ((p00 >> 8 & 0x00FF00FF) * fxV + (p10 >> 8 & 0x00FF00FF) * fxU >> 8) & 0x00FF00FF;
                        uint rb = ((p01 & 0x00FF00FF) * fxV + (p11 & 0x00FF00FF) * fxU >> 8) & 0x00FF00FF;
                        uint gb = ((p01 >> 8 & 0x00FF00FF) * fxV + (p11 >> 8 & 0x00FF00FF) * fxU >> 8) & 0x00FF00FF;
                        // Vertical pass: blends the top and bottom results with the row weight,
                        // using the same lane trick.
                        uint r = (ra * fyV + rb * fyU >> 8) & 0x00FF00FF;
                        uint g = (ga * fyV + gb * fyU >> 8) & 0x00FF00FF;
                        dr[col] = r | g << 8 | alphaMask;
                    }
                }
            }
        });
    }

    /// <summary>
    /// 2:1 box filter: every dst pixel is the rounded average of the four source pixels it covers.
    /// </summary>
    public static unsafe void Halve(byte[] src, int srcStridePx, PixelRect source, byte[] dst)
    {
        // An odd last column or row is dropped; a width of 5 gives 2 destination columns.
        int dw = source.Width / 2, dh = source.Height / 2;
        if (dw <= 0 || dh <= 0)
        {
            return;
        }
        ForRows(0, dh, (long)dw * dh, (from, to) =>
        {
            fixed (byte* srcPtr = src)
            fixed (byte* dstPtr = dst)
            {
                uint* s = (uint*)srcPtr, d = (uint*)dstPtr;
                for (int row = from; row < to; row++)
                {
                    // Source rows are read at twice the destination row, offset by the rectangle;
                    // the destination is packed with stride dw.
                    uint* r0 = s + (long)(source.Y + row * 2) * srcStridePx + source.X;
                    uint* r1 = r0 + srcStridePx;
                    uint* dr = d + (long)row * dw;
                    for (int col = 0; col < dw; col++)
                    {
                        uint p00 = r0[col * 2], p10 = r0[col * 2 + 1], p01 = r1[col * 2], p11 = r1[col * 2 + 1];
                        // Four 8-bit values sum to at most 1,020, which fits in a 16-bit lane.
                        uint ra = (p00 & 0x00FF00FF) + (p10 & 0x00FF00FF) + (p01 & 0x00FF00FF) + (p11 & 0x00FF00FF);
                        uint ga = (p00 >> 8 & 0x00FF00FF) + (p10 >> 8 & 0x00FF00FF) + (p01 >> 8 & 0x00FF00FF) + (p11 >> 8 & 0x00FF00FF);
                        // Adding 2 per lane rounds to nearest before dividing by 4; for example,
                        // 1+2+2+2 = 7 gives (7+2)>>2 = 2. Alpha is averaged along with green.
                        dr[col] = (ra + 0x20002 >> 2 & 0x00FF00FF) | ((ga + 0x20002 >> 2 & 0x00FF00FF) << 8);
                    }
                }
            }
        });
    }

    /// <summary>Alpha-composites a premultiplied image at (dstX,dstY): canvas = image + canvas·(1−a).</summary>
    public static unsafe void Draw(byte[] canvas, int canvasW, int canvasH, byte[] image, int imageW, int imageH, int dstX, int dstY, double opacity, bool opaque, PixelRect? clip = null)
    {
        PixelRect target = new PixelRect(0, 0, canvasW, canvasH);
        if (clip.HasValue)
        {
            target = target.Intersect(clip.Value);
        }
        // The target is the image's placement intersected with the canvas and the optional clip;
        // srcOffX and srcOffY locate its first pixel inside the image.
        target = new PixelRect(dstX, dstY, imageW, imageH).Intersect(target);
        // Opacities below about 1/256 change nothing visible, so they are skipped.
        if (target.IsEmpty || opacity <= 0.004)
        {
            return;
        }
        // Converts opacity to fixed point out of 256: 1.0 gives 256 and 0.5 gives 128.
        uint op = (uint)Math.Clamp((int)Math.Round(opacity * 256), 0, 256);
        int srcOffX = target.X - dstX, srcOffY = target.Y - dstY;
        // A fully opaque image at full opacity replaces pixels outright, so whole rows are copied
        // and the image's own alpha is ignored.
        if (opaque && op >= 256)
        {
            int rowBytes = target.Width * 4;
            ForRows(0, target.Height, (long)target.Width * target.Height, (from, to) =>
            {
                for (int row = from; row < to; row++)
                {
                    // Byte offsets; image and canvas rows are packed, using their widths as
                    // strides.
                    int si = ((srcOffY + row) * imageW + srcOffX) * 4;
                    int di = ((target.Y + row) * canvasW + target.X) * 4;
                    Buffer.BlockCopy(image, si, canvas, di, rowBytes);
                }
            });
            return;
        }
        ForRows(0, target.Height, (long)target.Width * target.Height, (from, to) =>
        {
            fixed (byte* srcPtr = image)
            fixed (byte* dstPtr = canvas)
            {
                uint* s = (uint*)srcPtr, d = (uint*)dstPtr;
                for (int row = from; row < to; row++)
                {
                    uint* sr = s + (long)(srcOffY + row) * imageW + srcOffX;
                    uint* dr = d + (long)(target.Y + row) * canvasW + target.X;
                    for (int col = 0; col < target.Width; col++)
                    {
                        uint px = sr[col];
                        if (opaque)
                        {
                            px |= 0xFF000000;
                        }
                        // Partial opacity scales all four channels, alpha included, which keeps
                        // the pixel premultiplied. With op 128, alpha 255 becomes 127.
                        if (op < 256)
                        {
                            uint rb = (px & 0x00FF00FF) * op >> 8 & 0x00FF00FF;
                            uint ga = (px >> 8 & 0x00FF00FF) * op >> 8 & 0x00FF00FF;
                            px = rb | ga << 8;
                        }
                        uint a = px >> 24;
                        if (a == 0)
                        {
                            continue;
                        }
                        if (a == 255)
                        {
                            dr[col] = px;
                            continue;
                        }
                        // Adding inv>>7 stretches 0-255 toward 0-256, so multiplying and shifting
                        // by 8 approximates dividing by 255. For example, inv 254 becomes 255.
                        uint inv = 255 - a;
                        inv += inv >> 7;
                        uint db = dr[col];
                        uint rbd = (db & 0x00FF00FF) * inv >> 8 & 0x00FF00FF;
                        uint gad = (db >> 8 & 0x00FF00FF) * inv >> 8 & 0x00FF00FF;
                        // The source is premultiplied, so each channel of the source plus the
                        // faded canvas stays within its byte.
                        dr[col] = px + (rbd | gad << 8);
                    }
                }
            }
        });
    }

    /// <summary>(1−t)·A + t·B per channel, for crossfades.</summary>
    public static unsafe void Lerp(byte[] a, byte[] b, byte[] dst, int pixelCount, double t)
    {
        // Blend weights out of 256: t = 0.25 gives wb 64 and wa 192.
        uint wb = (uint)Math.Clamp((int)Math.Round(t * 256), 0, 256);
        uint wa = 256 - wb;
        const int chunk = 4096;
        // A flat buffer is split into 4096-pixel chunks so ForRows can band it. With 10,000 pixels
        // there are 3 chunks, and the last stops at 9,999 via Math.Min.
        int chunks = (pixelCount + chunk - 1) / chunk;
        ForRows(0, chunks, pixelCount, (from, to) =>
        {
            fixed (byte* pa = a)
            fixed (byte* pb = b)
            fixed (byte* pd = dst)
            {
                uint* sa = (uint*)pa, sb = (uint*)pb, d = (uint*)pd;
                for (int i = from * chunk, e = Math.Min(pixelCount, to * chunk); i < e; i++)
                {
                    uint x = sa[i], y = sb[i];
                    uint rb = ((x & 0x00FF00FF) * wa + (y & 0x00FF00FF) * wb >> 8) & 0x00FF00FF;
                    uint ga = ((x >> 8 & 0x00FF00FF) * wa + (y >> 8 & 0x00FF00FF) * wb >> 8) & 0x00FF00FF;
                    d[i] = rb | ga << 8;
                }
            }
        });
    }

    /// <summary>Slide transition: A slides out left while B enters from the right; offset in pixels.</summary>
    public static void Slide(byte[] a, byte[] b, byte[] dst, int width, int height, int offset)
    {
        // offset 0 shows only A, and offset == width shows only B.
        offset = Math.Clamp(offset, 0, width);
        int keepA = width - offset;
        ForRows(0, height, (long)width * height, (from, to) =>
        {
            for (int row = from; row < to; row++)
            {
                int ro = row * width * 4;
                if (keepA > 0)
                {
                    // With width 10 and offset 3, destination pixels 0-6 take A's pixels 3-9 and
                    // pixels 7-9 take B's pixels 0-2.
                    Buffer.BlockCopy(a, ro + offset * 4, dst, ro, keepA * 4);
                }
                if (offset > 0)
                {
                    Buffer.BlockCopy(b, ro, dst, ro + keepA * 4, offset * 4);
                }
            }
        });
    }

    /// <summary>Fills the canvas with opaque black.</summary>
    public static void Clear(byte[] canvas, int pixelCount)
    {
        // Works in 8192-pixel chunks so ForRows can band the flat buffer; the value 0xFF000000
        // means zero colour with alpha 255.
        ForRows(0, (pixelCount + 8192 - 1) / 8192, pixelCount, (from, to) =>
        {
            int i = from * 8192, end = Math.Min(pixelCount, to * 8192);
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(canvas.AsSpan(i * 4, (end - i) * 4)).Fill(0xFF000000u);
        });
    }
}
