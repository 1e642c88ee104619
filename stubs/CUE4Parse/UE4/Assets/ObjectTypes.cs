// Stand-in: the class an export becomes, picked by its type (stubs/README.md).
using CUE4Parse.GameTypes.DBD.Assets.Exports.Components;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Animation;
using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Assets.Exports.Engine;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.SkeletalMesh;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse.UE4.Assets.Exports.Paper2D;
using CUE4Parse.UE4.Objects.Engine;
using CUE4Parse.UE4.Objects.Engine.Curves;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets;

internal static class ObjectTypes
{
    /// <summary>
    /// Only these types get their own class, so a StaticMesh export, which CUE4Parse reads as its
    /// own class, stays a plain UObject.
    /// </summary>
    public static UObject Create(string type) => type switch
    {
        "DataTable" => new UDataTable(),
        "CurveLinearColor" => new UCurveLinearColor(),
        "Class" => new UClass(),
        "BlueprintGeneratedClass" => new UBlueprintGeneratedClass(),
        "SimpleConstructionScript" => new USimpleConstructionScript(),
        "SCS_Node" => new USCS_Node(),
        "InheritableComponentHandler" => new UInheritableComponentHandler(),
        "ChildActorComponent" => new UChildActorComponent(),
        "ActorSpawner" => new UActorSpawner(),
        "PaperTileMap" => new UPaperTileMap(),
        "Material" => new UMaterial(),
        "MaterialInstanceConstant" => new UMaterialInstanceConstant(),
        "Texture2D" => new UTexture2D(),
        "SkeletalMesh" => new USkeletalMesh(),
        "AnimSequence" => new UAnimSequence(),
        "Skeleton" => new USkeleton(),
        _ when type.EndsWith("Component") => new USceneComponent(),
        _ => new UObject(),
    };
}
