// Stand-in for the Unreal asset library's animation curve name.
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Objects.Engine.Animation;

public record struct FSmartName(FName DisplayName);
