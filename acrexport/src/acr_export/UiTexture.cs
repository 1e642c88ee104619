using System.Buffers.Binary;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace acr_export;

public static class UiTexture {
    static int I32(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));

    // cooked texture: i32 SizeX, i32 SizeY, u32 packed, then the pixel format as a string (i32 length
    // with the terminating zero, "PF_..."); further on the first mip's bulk data inline: u32 flags,
    // i32 element count, i32 size on disk, i64 offset, then the pixels
    public static bool ToPng(byte[] asset, string pngPath, int maxSide) {
        // The format is named twice: as an FName in the name table (no length before it, no
        // terminating zero) and as the platform data's string. A hit that fails a check is skipped.
        // The string's length sits just before it and counts the terminating zero, so "PF_B8G8R8A8"
        // is 12; the two sizes sit 16 and 12 bytes before the string.
        for (int f = 16; f < asset.Length; f++) {
            if (!asset.AsSpan(f).StartsWith("PF_"u8)) continue;
            int len = I32(asset, f - 4);
            if (len < 4 || f + len > asset.Length || asset[f + len - 1] != 0) continue;
            if (Encoding.ASCII.GetString(asset, f, len - 1) != "PF_B8G8R8A8") continue;
            int w = I32(asset, f - 16), h = I32(asset, f - 12);
            if (w <= 0 || h <= 0 || (long)w * h * 4 > asset.Length) continue;
            int size = w * h * 4;
            // The mip's element count and its size on disk are both the byte size of the pixels; the
            // pixels start after the 8-byte offset that follows them.
            for (int o = f + len; o + 16 + size <= asset.Length; o++) {
                if (I32(asset, o) != size || I32(asset, o + 4) != size) continue;
                using var img = Image.LoadPixelData<Bgra32>(asset.AsSpan(o + 16, size), w, h);
                if (w > maxSide || h > maxSide) {
                    // The larger side becomes maxSide; the other keeps the aspect, at least 1 pixel.
                    double scale = Math.Min((double)maxSide / w, (double)maxSide / h);
                    img.Mutate(x => x.Resize(Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale))));
                }
                img.SaveAsPng(pngPath);
                return true;
            }
        }
        return false;
    }
}
