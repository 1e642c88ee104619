using System.Numerics;
using System.Text.Json.Serialization;
using CUE4Parse.UE4.Assets.Exports.Texture;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A material as metallic-roughness PBR: colour and factors, and the base colour, normal and packed
/// textures with the packed texture's channel order.
/// </summary>
public sealed class PbrMaterialDto
{
    [JsonIgnore]
    public Vector4 BaseColor { get; init; } = Vector4.One;

    [JsonPropertyName("BaseColor")]
    public float[] BaseColorValues => [BaseColor.X, BaseColor.Y, BaseColor.Z, BaseColor.W];

    public float Metallic { get; init; }

    public float Roughness { get; init; } = 1f;

    [JsonIgnore]
    public UTexture? BaseColorTexture { get; init; }

    [JsonIgnore]
    public UTexture? NormalTexture { get; init; }

    [JsonIgnore]
    public UTexture? PackedTexture { get; init; }

    public EMaterialTextureLayout PackedLayout { get; init; }
}
