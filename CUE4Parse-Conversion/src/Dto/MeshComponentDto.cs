using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A scene component that draws a mesh.
/// </summary>
public class MeshComponentDto : SceneComponentDto
{
    public MeshComponentDto(FTransform transform, string name, ActorDto owner, FPackageIndex meshPtr) : base(transform, name, owner)
    {
        MeshPtr = meshPtr;
    }

    public FPackageIndex MeshPtr { get; }
}
