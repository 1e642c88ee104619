using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A mesh's material slot: its name and the material it holds, if any.
/// </summary>
public sealed record MeshMaterialDto(string SlotName, FPackageIndex? Material);
