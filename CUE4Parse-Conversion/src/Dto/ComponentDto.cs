using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A component of an actor, built from its template.
/// </summary>
public abstract class ComponentDto
{
    protected ComponentDto(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// The DTO of a component template: a mesh component when the template names a mesh, else a scene
    /// component; null when the template does not load as a component.
    /// </summary>
    public static ComponentDto? Create(FPackageIndex templatePtr, ActorDto owner)
    {
        if (!templatePtr.TryLoad<USceneComponent>(out var template))
        {
            return null;
        }

        var transform = new FTransform(
            template.GetOrDefault("RelativeRotation", new FRotator()).Quaternion(),
            template.GetOrDefault("RelativeLocation", new FVector()),
            template.GetOrDefault("RelativeScale3D", new FVector(1, 1, 1)));
        SceneComponentDto component = template.TryGetValue(out FPackageIndex mesh, "StaticMesh", "SkeletalMesh")
            ? new MeshComponentDto(transform, template.Name, owner, mesh)
            : new SceneComponentDto(transform, template.Name, owner);
        component._attachParent = template.GetOrDefault<FPackageIndex>("AttachParent");
        return component;
    }
}
