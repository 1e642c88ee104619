// Stand-in for the Unreal asset library's materials: each material's own parameter values are the
// properties ScalarParameterValues, VectorParameterValues and TextureParameterValues, each entry
// {"ParameterName", "ParameterValue"}; an instance names its Parent (stubs/README.md).
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets.Exports.Material;

/// <summary>Material parameters by name.</summary>
public class CMaterialParams2
{
    public Dictionary<string, float> Scalars { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, FLinearColor> Colors { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, UTexture> Textures { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public class UMaterialInterface : UObject
{
    /// <summary>Adds this material's own values (not its parents') to the parameters, replacing same-named ones.</summary>
    public void GetParams(CMaterialParams2 parameters)
    {
        foreach (var (name, value) in Values<float>("ScalarParameterValues")) parameters.Scalars[name] = value;
        foreach (var (name, value) in Values<FLinearColor>("VectorParameterValues")) parameters.Colors[name] = value;
        foreach (var (name, value) in Values<UTexture>("TextureParameterValues")) parameters.Textures[name] = value;
    }

    private IEnumerable<(string, T)> Values<T>(string property)
    {
        foreach (var entry in GetOrDefault<FStructFallback[]>(property, []))
            if (entry.TryGetValue(out T value, "ParameterValue") && value is not null)
                yield return (entry.GetOrDefault<FName>("ParameterName").Text, value);
    }
}

public class UMaterial : UMaterialInterface
{
}

public class UMaterialInstanceConstant : UMaterialInterface
{
    public UMaterialInterface? Parent => GetOrDefault<UMaterialInterface>("Parent");
}
