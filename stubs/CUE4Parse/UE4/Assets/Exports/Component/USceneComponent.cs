// Stand-in for the Unreal asset library's components: every export type ending in "Component" is a
// USceneComponent (stubs/README.md).
namespace CUE4Parse.UE4.Assets.Exports.Component;

public class USceneComponent : UObject
{
    /// <summary>What a construction-script node's template adds to its variable's name.</summary>
    public const string GeneratedVariableSuffix = "_GEN_VARIABLE";
}

public class UChildActorComponent : USceneComponent
{
}
