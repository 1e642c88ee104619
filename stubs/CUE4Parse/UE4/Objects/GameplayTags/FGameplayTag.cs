// Stand-in for the Unreal asset library's gameplay tag: in a package, {"$tag": "A.B.C"} (stubs/README.md).
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Objects.GameplayTags;

public record struct FGameplayTag(FName TagName)
{
    public override string ToString() => TagName.Text;
}
