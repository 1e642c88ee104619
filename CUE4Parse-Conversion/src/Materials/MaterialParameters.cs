using System;
using System.Linq;
using System.Numerics;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse_Conversion.Dto;

namespace CUE4Parse_Conversion.Materials;

/// <summary>
/// A material's parameters by name, its parents' first so that its own values win, and the PBR
/// material they make.
/// </summary>
public sealed class MaterialParameters
{
    private static readonly string[] BaseColorNames = ["BaseColor", "Diffuse", "Albedo"];
    private static readonly string[] NormalNames = ["Normal", "NormalMap"];

    /// <summary>
    /// Each parent is read through <paramref name="resolve"/>, so a parent shared by several
    /// materials is converted once.
    /// </summary>
    public MaterialParameters(UMaterialInterface material, EMaterialDepth depth,
        Func<UMaterialInterface, EMaterialDepth, MaterialParameters> resolve)
    {
        Parameters = new CMaterialParams2();
        if (depth == EMaterialDepth.Full && material is UMaterialInstanceConstant { Parent: { } parent })
        {
            var inherited = resolve(parent, depth).Parameters;
            foreach (var (name, value) in inherited.Scalars) Parameters.Scalars[name] = value;
            foreach (var (name, value) in inherited.Colors) Parameters.Colors[name] = value;
            foreach (var (name, value) in inherited.Textures) Parameters.Textures[name] = value;
        }
        material.GetParams(Parameters);

        // The packed texture is the one named after its channel order (ORM, MRA, ...).
        var packed = Enum.GetValues<EMaterialTextureLayout>().FirstOrDefault(l => Parameters.Textures.ContainsKey(l.ToString()));
        var color = Parameters.Colors.TryGetValue("BaseColor", out var c) ? new Vector4(c.R, c.G, c.B, c.A) : Vector4.One;
        Pbr = new PbrMaterialDto
        {
            BaseColor = color,
            Metallic = Parameters.Scalars.GetValueOrDefault("Metallic", 0f),
            Roughness = Parameters.Scalars.GetValueOrDefault("Roughness", 1f),
            BaseColorTexture = Texture(BaseColorNames),
            NormalTexture = Texture(NormalNames),
            PackedTexture = Parameters.Textures.GetValueOrDefault(packed.ToString()),
            PackedLayout = packed,
        };
    }

    public CMaterialParams2 Parameters { get; }

    public PbrMaterialDto Pbr { get; }

    private UTexture? Texture(string[] names) =>
        names.Select(n => Parameters.Textures.GetValueOrDefault(n)).FirstOrDefault(t => t is not null);
}
