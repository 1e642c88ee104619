// Stand-in for the Unreal asset library's UClass: its parent class and its class default object, read
// from the export's properties SuperStruct and ClassDefaultObject (stubs/README.md).
namespace CUE4Parse.UE4.Objects.UObject;

public class UClass : Assets.Exports.UObject
{
    public FPackageIndex? SuperStruct => GetOrDefault<FPackageIndex>("SuperStruct");

    public FPackageIndex? ClassDefaultObject => GetOrDefault<FPackageIndex>("ClassDefaultObject");
}
