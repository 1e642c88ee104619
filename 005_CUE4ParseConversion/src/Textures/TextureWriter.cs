using System;
using System.IO;
using CUE4Parse.UE4.Assets.Exports.Texture;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace CUE4Parse_Conversion.Textures;

/// <summary>
/// Writes a texture's first mip as PNG; only uncompressed 8-bit BGRA and RGBA are read.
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
            _ => throw new NotSupportedException($"pixel format {t.Format} is not supported"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        image.SaveAsPng(path);
    }
}
