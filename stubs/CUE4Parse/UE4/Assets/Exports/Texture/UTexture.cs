// Stand-in for the Unreal asset library's textures: a Texture2D export keeps beside its properties
// "texture": {"SizeX", "SizeY", "PixelFormat", "Mip"}, the first mip's bytes in base64 (stubs/README.md).
using System.Text.Json.Nodes;

namespace CUE4Parse.UE4.Assets.Exports.Texture;

public enum ETexturePlatform
{
    DesktopMobile,
}

public enum EPixelFormat
{
    PF_Unknown,
    PF_B8G8R8A8,
    PF_R8G8B8A8,
    PF_DXT1,
    PF_DXT5,
    PF_BC5,
}

public class UTexture : UObject
{
}

public class UTexture2D : UTexture
{
    public int SizeX { get; private set; }

    public int SizeY { get; private set; }

    public EPixelFormat Format { get; private set; }

    /// <summary>The first mip's pixels as cooked, SizeX × SizeY in Format.</summary>
    public byte[] FirstMipData { get; private set; } = [];

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        if (export["texture"] is not JsonObject texture) return;
        SizeX = (int)texture["SizeX"]!;
        SizeY = (int)texture["SizeY"]!;
        Format = Enum.TryParse<EPixelFormat>((string?)texture["PixelFormat"], out var format) ? format : EPixelFormat.PF_Unknown;
        FirstMipData = Convert.FromBase64String((string?)texture["Mip"] ?? "");
    }
}
