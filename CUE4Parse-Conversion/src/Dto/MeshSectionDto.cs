namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A mesh section: its material slot, its first index and triangle count, and whether the mesh
/// disables it.
/// </summary>
public sealed record MeshSectionDto(int MaterialIndex, int FirstIndex, int NumTriangles, bool bDisabled);
