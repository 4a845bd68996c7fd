/*
 * Turns page bitmaps into adjusted bitmaps and encoded bytes with SkiaSharp, working directly on
 * packed 4-byte B, G, R, A pixel spans. ProcessForExport is the export path: it decodes the bytes,
 * converts them to Bgra8888, then runs auto-levels, resize, brightness/contrast and sharpen in
 * that order, and finally encodes PNG or WebP. Each step that makes a new bitmap swaps it in and
 * disposes the one it replaces. Auto-crop, cover JPEG and thumbnail are separate entry points that
 * work on a caller's bitmap. The class keeps no state beyond one constant, so its calls need no
 * set order.
 */
using System;
using System.Collections.Generic;
using SolnoLix.Models;
using SkiaSharp;

namespace SolnoLix.Services;

/// <summary>
/// Preview processing, cover/thumbnail, and final export rendering via SkiaSharp
/// (filters + resize + quality).
/// </summary>
public sealed class ImageProcessingService
{
    /// <summary>
    /// Largest per-channel difference (0–255) from the corner-average colour that still counts as
    /// background; alpha is not compared.
    /// </summary>
    private const int AutoCropBgThreshold = 15;

    /// <summary>Histogram-based auto-levels (1%/1% clipping per channel).</summary>
    public SKBitmap ApplyAutoLevels(SKBitmap source)
    {
        var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // The pixel loops read bytes as unpremultiplied B, G, R, A, so any other colour type, or
        // premultiplied alpha, is converted first. The result is always a new Bgra8888 Unpremul
        // bitmap that the caller owns.
        using var bgra = source.ColorType == SKColorType.Bgra8888 && source.AlphaType != SKAlphaType.Premul ? null : new SKBitmap(result.Info);
        if (bgra != null) source.PeekPixels()?.ReadPixels(bgra.PeekPixels());
        var work = bgra ?? source;

        // The loops walk the span four bytes at a time, taking byte 0 as blue, 1 as green, 2 as
        // red and 3 as alpha.
        var data = work.GetPixelSpan();
        int total = work.Width * work.Height;
        // An empty bitmap has nothing to count, so it is copied straight into the result.
        if (total == 0)
        {
            work.CopyTo(result);
            return result;
        }

        var histR = new int[256];
        var histG = new int[256];
        var histB = new int[256];
        // Every pixel is counted, including fully transparent ones; alpha gets no histogram and is
        // passed through unchanged below.
        for (int i = 0; i < data.Length; i += 4)
        {
            histB[data[i]]++;
            histG[data[i + 1]]++;
            histR[data[i + 2]]++;
        }

        // Example: a 1000x1000 page gives total 1,000,000 and clip 5,000, so roughly the 5,000
        // darkest and 5,000 brightest samples of each channel end up at 0 or 255.
        int clip = (int)(total * 0.005); // 0.5% per tail (1% total)
        // Each channel gets its own stretch, so colour balance can shift as well as contrast.
        var lutR = BuildLut(histR, clip);
        var lutG = BuildLut(histG, clip);
        var lutB = BuildLut(histB, clip);

        var outData = result.GetPixelSpan();
        for (int i = 0; i < data.Length; i += 4)
        {
            outData[i]     = lutB[data[i]];
            outData[i + 1] = lutG[data[i + 1]];
            outData[i + 2] = lutR[data[i + 2]];
            outData[i + 3] = data[i + 3];
        }
        return result;
    }

    /// <summary>
    /// The lowest value whose cumulative count from below exceeds clip becomes 0, and the highest
    /// such value counted from above becomes 255, with a linear scale between and clamping outside.
    /// Example: minInput 20 and maxInput 230 give scale 210, and input 125 maps to 0.5*255 = 127.5,
    /// which Math.Round takes to 128.
    /// </summary>
    private static byte[] BuildLut(int[] hist, int clip)
    {
        int minInput = 0, maxInput = 255;
        int cumulative = 0;
        for (int i = 0; i < 256; i++) { cumulative += hist[i]; if (cumulative > clip) { minInput = i; break; } }
        cumulative = 0;
        for (int i = 255; i >= 0; i--) { cumulative += hist[i]; if (cumulative > clip) { maxInput = i; break; } }

        // Avoids division by 0 if the channel is constant.
        maxInput = Math.Max(maxInput, minInput + 1);
        // Example: a channel that is 100 everywhere ends with minInput 100 and maxInput 101, so
        // inputs up to 100 map to 0 and the rest map to 255.
        float scale = maxInput - minInput;

        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            float v = Math.Clamp((i - minInput) / scale, 0f, 1f);
            lut[i] = (byte)Math.Round(v * 255f);
        }
        return lut;
    }

    /// <summary>Auto crop: trims uniform borders.</summary>
    public SKBitmap ApplyAutoCrop(SKBitmap source)
    {
        // Only the colour type is converted; the trim reads the B, G and R bytes and ignores
        // alpha, so the alpha type does not matter here.
        using var bgra = source.ColorType == SKColorType.Bgra8888 ? null : source.Copy(SKColorType.Bgra8888);
        var work = bgra ?? source;

        int sw = work.Width;
        int sh = work.Height;
        // Images under 10 pixels on either side come back as a copy, so the caller gets its own
        // bitmap rather than source.
        if (sw < 10 || sh < 10)
        {
            return source.Copy();
        }

        var pixels = work.GetPixelSpan();
        int stride = sw * 4;

        // Reference background: the average of the top-left, top-right and bottom-left corners.
        int last = (sw - 1) * 4;
        int lastRow = (sh - 1) * stride;
        // Only three corners are averaged and bottom-right is not sampled; the offsets are in
        // bytes, so +1 and +2 pick green and red.
        int bgB = (int)Math.Round((pixels[0] + pixels[last] + pixels[lastRow]) / 3.0);
        int bgG = (int)Math.Round((pixels[1] + pixels[last + 1] + pixels[lastRow + 1]) / 3.0);
        int bgR = (int)Math.Round((pixels[2] + pixels[last + 2] + pixels[lastRow + 2]) / 3.0);

        int top = 0, bottom = sh - 1, left = 0, right = sw - 1;
        // Edges are trimmed in turn: top rows downward, bottom rows upward, then whole columns
        // from each side. The column tests span every row, not only the rows kept by the row trim.
        // If every row is background, top reaches sh and h ends at 0.
        while (top < sh && IsBackgroundRow(pixels, top, sw, stride, bgB, bgG, bgR)) { top++; }
        while (bottom > top && IsBackgroundRow(pixels, bottom, sw, stride, bgB, bgG, bgR)) { bottom--; }
        while (left < sw && IsBackgroundColumn(pixels, left, sh, stride, bgB, bgG, bgR)) { left++; }
        while (right > left && IsBackgroundColumn(pixels, right, sh, stride, bgB, bgG, bgR)) { right--; }

        int w = right - left + 1;
        int h = bottom - top + 1;
        // Crops under 10 pixels, including an all-background image, and images with nothing to
        // trim fall back to a copy. Example: a 100x80 page with a 5-pixel uniform border yields
        // left 5, right 94, w 90 and h 70.
        if (w < 10 || h < 10 || (w == sw && h == sh))
        {
            return source.Copy();
        }

        // The crop keeps the Bgra8888 working format, not the source colour type; right and bottom
        // are inclusive, hence the +1 in the source rectangle.
        var cropped = new SKBitmap(w, h, work.ColorType, work.AlphaType);
        using var canvas = new SKCanvas(cropped);
        canvas.DrawBitmap(work, new SKRect(left, top, right + 1, bottom + 1), new SKRect(0, 0, w, h));
        return cropped;
    }

    /// <summary>
    /// Returns false at the first pixel whose blue, green or red differs from the background by
    /// more than the threshold. Expects stride to be the packed row length sw*4, as ApplyAutoCrop
    /// computes it.
    /// </summary>
    internal static bool IsBackgroundRow(ReadOnlySpan<byte> px, int y, int sw, int stride, int bgB, int bgG, int bgR)
    {
        int row = y * stride;
        for (int x = 0; x < sw; x++)
        {
            int i = row + x * 4;
            if (Math.Abs(px[i] - bgB) > AutoCropBgThreshold ||
                Math.Abs(px[i + 1] - bgG) > AutoCropBgThreshold ||
                Math.Abs(px[i + 2] - bgR) > AutoCropBgThreshold)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The same test down one column: x*4 is the byte offset within a row, and y*stride steps from
    /// row to row.
    /// </summary>
    internal static bool IsBackgroundColumn(ReadOnlySpan<byte> px, int x, int sh, int stride, int bgB, int bgG, int bgR)
    {
        int col = x * 4;
        for (int y = 0; y < sh; y++)
        {
            int i = y * stride + col;
            if (Math.Abs(px[i] - bgB) > AutoCropBgThreshold ||
                Math.Abs(px[i + 1] - bgG) > AutoCropBgThreshold ||
                Math.Abs(px[i + 2] - bgR) > AutoCropBgThreshold)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Cover: resize so the image fits maxW x maxH + JPEG quality 85.</summary>
    public byte[] CreateCoverJpeg(SKBitmap source, int maxW = 540, int maxH = 720, int quality = 85)
    {
        // ratio is capped at 1, so covers are shrunk but never enlarged. Example: 1080x1440 gives
        // min(0.5, 0.5) = 0.5 and a 540x720 cover.
        float ratio = Math.Min(1f, Math.Min(maxW / (float)source.Width, maxH / (float)source.Height));
        int w = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int h = Math.Max(1, (int)Math.Round(source.Height * ratio));

        using var scaled = source.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        // If Resize returns null, the unscaled source is encoded instead; scaled is disposed, and
        // source is left to the caller.
        var result = scaled ?? source;

        // Landscape sources are centred on a black maxW x maxH canvas.
        if (source.Width > source.Height)
        {
            using var canvasBmp = new SKBitmap(maxW, maxH, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using var canvas = new SKCanvas(canvasBmp);
            canvas.Clear(SKColors.Black);
            float xx = (maxW - result.Width) / 2f;
            float yy = (maxH - result.Height) / 2f;
            canvas.DrawBitmap(result, xx, yy);

            using var encImg = SKImage.FromBitmap(canvasBmp);
            using var jpeg = encImg.Encode(SKEncodedImageFormat.Jpeg, quality);
            return jpeg.ToArray();
        }

        using var img = SKImage.FromBitmap(result);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>Thumbnail that scales down only (used for the grid/carousel).</summary>
    public SKBitmap CreateThumbnail(SKBitmap source, int maxW, int maxH)
    {
        // Uses the same shrink-only fit as the cover but skips padding and encoding; a null Resize
        // result falls back to a copy of source.
        float ratio = Math.Min(1f, Math.Min(maxW / (float)source.Width, maxH / (float)source.Height));
        int w = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int h = Math.Max(1, (int)Math.Round(source.Height * ratio));
        return source.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear)) ?? source.Copy();
    }

    // ------------------------------------------------------------------
    // Output settings -> baked-in export.
    // Filters + resize + resample + quality are applied to every output page.
    // ------------------------------------------------------------------

    /// <summary>
    /// Renders final bytes for export: auto-levels → resize → brightness/contrast → sharpen.
    /// Returns raw encoded image bytes (png or webp per options.Format).
    /// </summary>
    public byte[] ProcessForExport(byte[] rawBytes, ExportOptions options)
    {
        // Bytes that cannot be decoded throw instead of producing empty output.
        using var decoded = SKBitmap.Decode(rawBytes) ?? throw new InvalidOperationException("No se pudo decodificar la imagen.");
        // src is a separate bitmap owned by this method, so the in-place brightness step and the
        // disposals below never touch decoded.
        var src = decoded.ColorType == SKColorType.Bgra8888 && decoded.AlphaType == SKAlphaType.Unpremul
            ? decoded.Copy()
            : decoded.Copy(SKColorType.Bgra8888); // keep it Bgra8888 by default

        try
        {
            var f = options.Filters;
            // 100 is neutral for brightness and contrast, and sharpen level 0 means off.
            int brightness = Math.Clamp(f.Brightness, 0, 200);
            int contrast = Math.Clamp(f.Contrast, 0, 200);
            int sharp = Math.Clamp(f.Sharp, 0, 10);

            // Each step that creates a bitmap disposes the old src before reassigning it, so the
            // finally block releases whichever bitmap is current.
            if (f.AutoLevels)
            {
                var leveled = ApplyAutoLevels(src);
                src.Dispose();
                src = leveled;
            }

            // Resize + resample (CatmullRom).
            var size = ComputeExportSize(src.Width, src.Height, options.ScaleMode, options.ScaleValue);
            // A null Resize result leaves src at its current size rather than failing the export.
            if (size.width != src.Width || size.height != src.Height)
            {
                var info = new SKImageInfo(size.width, size.height, SKColorType.Bgra8888, src.AlphaType);
                var resized = src.Resize(info, new SKSamplingOptions(SKCubicResampler.CatmullRom));
                if (resized is not null)
                {
                    src.Dispose();
                    src = resized;
                }
            }

            // Brightness/contrast and the sharpen convolution run on the resized version.
            if (brightness != 100 || contrast != 100)
            {
                ApplyBrightnessContrastInPlace(src, brightness, contrast);
            }

            if (sharp > 0)
            {
                var sharpened = ApplyConvolveSharp(src, sharp);
                src.Dispose();
                src = sharpened;
            }

            // Any Format other than "png" (case-insensitive), including null, encodes WebP.
            int quality = Math.Clamp(options.Quality, 1, 100);
            var fmt = string.Equals(options.Format, "png", StringComparison.OrdinalIgnoreCase)
                ? SKEncodedImageFormat.Png
                : SKEncodedImageFormat.Webp;

            using var img = SKImage.FromBitmap(src);
            using var data = img.Encode(fmt, quality);
            return data.ToArray();
        }
        finally
        {
            src.Dispose();
        }
    }

    // Percent uses Math.Round (banker's rounding).
    private static (int width, int height) ComputeExportSize(int origW, int origH, string scaleMode, int scaleValue)
    {
        // A non-positive scaleValue, an unknown scaleMode or a limit the image already fits keeps
        // the original size, and percent at 100 or above does too, so exports never upscale.
        // Example: 2000x1500 at maxWidth 800 gives 800x600, and 25 percent of width 1002 gives
        // 250.5, which rounds to 250.
        if (scaleValue <= 0) return (origW, origH);

        if (string.Equals(scaleMode, "percent", StringComparison.OrdinalIgnoreCase))
        {
            if (scaleValue >= 100) return (origW, origH);
            return (Math.Max(1, (int)Math.Round(origW * (scaleValue / 100.0))), Math.Max(1, (int)Math.Round(origH * (scaleValue / 100.0))));
        }
        if (string.Equals(scaleMode, "maxWidth", StringComparison.OrdinalIgnoreCase) && origW > scaleValue)
        {
            return (scaleValue, Math.Max(1, (int)Math.Round(origH * (scaleValue / (double)origW))));
        }
        if (string.Equals(scaleMode, "maxHeight", StringComparison.OrdinalIgnoreCase) && origH > scaleValue)
        {
            return (Math.Max(1, (int)Math.Round(origW * (scaleValue / (double)origH))), scaleValue);
        }
        return (origW, origH);
    }

    /// <summary>
    /// Builds one LUT v*(b*k) + 127.5*(1-k), so contrast pivots around mid-grey and brightness
    /// scales the result. Example: brightness 100 with contrast 150 gives gain 1.5 and bias -63.75,
    /// mapping 200 to 236 and 50 to 11; brightness 120 alone maps 230 to 276, clamped to 255.
    /// </summary>
    private static void ApplyBrightnessContrastInPlace(SKBitmap bmp, int brightness, int contrast)
    {
        float b = brightness / 100f;
        float k = contrast / 100f;
        float gain = b * k;
        float bias = 127.5f * (1f - k);

        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            lut[i] = (byte)Math.Clamp((int)Math.Round(i * gain + bias), 0, 255);
        }

        var data = bmp.GetPixelSpan();
        // The same table serves blue, green and red, so byte order does not matter; the bitmap is
        // edited in place.
        for (int i = 0; i < data.Length; i += 4)
        {
            data[i] = lut[data[i]];
            data[i + 1] = lut[data[i + 1]];
            data[i + 2] = lut[data[i + 2]];
            // alpha untouched
        }
    }

    // 3x3 sharpen kernel "0,-z,0,-z,1+4z,-z,0,-z,0"; edge pixels are clamped to the border.
    internal static SKBitmap ApplyConvolveSharp(SKBitmap src, int sharpLevel)
    {
        int w = src.Width;
        int h = src.Height;
        // A bitmap under 2 pixels wide or high is returned as a copy.
        if (w < 2 || h < 2)
        {
            return src.Copy();
        }

        // The kernel weights sum to 1, so flat regions stay the same and only edges gain contrast.
        // Example: level 2 gives z 0.3 and center 2.2, and a pixel of 100 with four neighbours of
        // 80 becomes 220 - 96 = 124.
        float z = sharpLevel * 0.15f;
        float center = 1f + 4f * z;

        // Results go into a new bitmap, so every neighbour read comes from the unmodified source.
        var dest = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, src.AlphaType));
        var srcData = src.GetPixelSpan();
        var dstData = dest.GetPixelSpan();

        int stride = w * 4;
        for (int y = 0; y < h; y++)
        {
            // Clamping the neighbour rows and columns repeats the edge pixel at the borders, so
            // the first row uses itself as its upper neighbour.
            int yUp = Math.Max(0, y - 1) * stride;
            int yMid = y * stride;
            int yDn = Math.Min(h - 1, y + 1) * stride;

            for (int x = 0; x < w; x++)
            {
                int xL = Math.Max(0, x - 1) * 4;
                int xM = x * 4;
                int xR = Math.Min(w - 1, x + 1) * 4;

                int c = yMid + xM;
                int up = yUp + xM;
                int dn = yDn + xM;
                int le = yMid + xL;
                int ri = yMid + xR;

                for (int k = 0; k < 3; k++)
                {
                    float score = srcData[c + k] * center - z * (srcData[up + k] + srcData[dn + k] + srcData[le + k] + srcData[ri + k]);
                    // At level 10, z is 1.5 and center is 7, so strong edges quickly reach the 0
                    // or 255 clamp.
                    dstData[c + k] = (byte)Math.Clamp((int)Math.Round(score), 0, 255);
                }
                dstData[c + 3] = srcData[c + 3]; // alpha untouched
            }
        }
        return dest;
    }
}
