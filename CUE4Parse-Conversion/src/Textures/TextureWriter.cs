using System;
using System.IO;
using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using CUE4Parse.UE4.Assets.Exports.Texture;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace CUE4Parse_Conversion.Textures;

/// <summary>
/// Writes a texture's first mip as PNG; uncompressed 8-bit BGRA and RGBA are read as they are, DXT1
/// (BC1), DXT5 (BC3) and BC5 are decoded first.
/// </summary>
internal static class TextureWriter
{
    public static void WritePng(UTexture texture, string path)
    {
        if (texture is not UTexture2D t)
            throw new NotSupportedException($"{texture.ExportType} is not a 2D texture");
        using Image image = t.Format switch
        {
            EPixelFormat.PF_B8G8R8A8 => Image.LoadPixelData<Bgra32>(t.FirstMipData, t.SizeX, t.SizeY),
            EPixelFormat.PF_R8G8B8A8 => Image.LoadPixelData<Rgba32>(t.FirstMipData, t.SizeX, t.SizeY),
            EPixelFormat.PF_DXT1 => Decode(t, CompressionFormat.Bc1WithAlpha),
            EPixelFormat.PF_DXT5 => Decode(t, CompressionFormat.Bc3),
            EPixelFormat.PF_BC5 => Decode(t, CompressionFormat.Bc5),
            _ => throw new NotSupportedException($"pixel format {t.Format} is not supported"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        image.SaveAsPng(path);
    }

    private static Image<Rgba32> Decode(UTexture2D t, CompressionFormat format)
    {
        var pixels = new BcDecoder().DecodeRaw(t.FirstMipData, t.SizeX, t.SizeY, format);
        // BC5 holds a normal map's X and Y in red and green; blue is rebuilt as the unit normal's Z.
        if (format == CompressionFormat.Bc5)
            for (var i = 0; i < pixels.Length; i++)
            {
                float x = pixels[i].r / 127.5f - 1, y = pixels[i].g / 127.5f - 1;
                pixels[i].b = (byte)MathF.Round((MathF.Sqrt(MathF.Max(0, 1 - x * x - y * y)) + 1) * 127.5f);
            }
        return Image.LoadPixelData<Rgba32>(MemoryMarshal.AsBytes(pixels.AsSpan()), t.SizeX, t.SizeY);
    }
}
