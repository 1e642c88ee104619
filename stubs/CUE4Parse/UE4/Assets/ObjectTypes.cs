// Stand-in: the class an export becomes, picked by its type (stubs/README.md).
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Engine;
using CUE4Parse.UE4.Objects.Engine.Curves;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets;

internal static class ObjectTypes
{
    public static UObject Create(string type) => type switch
    {
        "DataTable" => new UDataTable(),
        "CurveLinearColor" => new UCurveLinearColor(),
        "Class" or "BlueprintGeneratedClass" => new UClass(),
        _ => new UObject(),
    };
}
