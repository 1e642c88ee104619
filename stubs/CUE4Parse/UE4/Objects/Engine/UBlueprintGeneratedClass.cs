// Stand-in for the Unreal asset library's blueprint classes and construction scripts; every member is
// read from the export's properties of the same name (stubs/README.md).
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Objects.Engine;

public class UBlueprintGeneratedClass : UClass
{
    public FPackageIndex? SimpleConstructionScript => GetOrDefault<FPackageIndex>("SimpleConstructionScript");

    public FPackageIndex? InheritableComponentHandler => GetOrDefault<FPackageIndex>("InheritableComponentHandler");
}

public class USimpleConstructionScript : CUE4Parse.UE4.Assets.Exports.UObject
{
    public FPackageIndex[] RootNodes => GetOrDefault<FPackageIndex[]>("RootNodes", []);

    public FPackageIndex? DefaultSceneRootNode => GetOrDefault<FPackageIndex>("DefaultSceneRootNode");
}

public class USCS_Node : CUE4Parse.UE4.Assets.Exports.UObject
{
    public FName InternalVariableName => GetOrDefault<FName>("InternalVariableName");

    public FPackageIndex? ComponentTemplate => GetOrDefault<FPackageIndex>("ComponentTemplate");

    public FPackageIndex[] ChildNodes => GetOrDefault<FPackageIndex[]>("ChildNodes", []);

    public FGuid VariableGuid => GetOrDefault<FGuid>("VariableGuid");
}

public class UInheritableComponentHandler : CUE4Parse.UE4.Assets.Exports.UObject
{
    public FComponentOverrideRecord[] Records =>
        GetOrDefault<FStructFallback[]>("Records", []).Select(r => new FComponentOverrideRecord(r)).ToArray();
}

public class FComponentOverrideRecord(FStructFallback record)
{
    public FComponentKey ComponentKey { get; } = new(record.GetOrDefault<FStructFallback>("ComponentKey", new FStructFallback([])));

    public FPackageIndex? ComponentTemplate { get; } = record.GetOrDefault<FPackageIndex>("ComponentTemplate");
}

public class FComponentKey(FStructFallback key)
{
    public FPackageIndex? OwnerClass { get; } = key.GetOrDefault<FPackageIndex>("OwnerClass");

    public FName SCSVariableName { get; } = key.GetOrDefault<FName>("SCSVariableName");

    public FGuid AssociatedGuid { get; } = key.GetOrDefault<FGuid>("AssociatedGuid");
}
