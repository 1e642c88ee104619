// Stand-in for the Unreal asset library's soft object path: in a package, {"$soft": "/Game/X/Y.Y"}; it
// loads through its package's provider, or, made without a package, through the provider mounted last
// (stubs/README.md).
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Assets;

namespace CUE4Parse.UE4.Objects.UObject;

public class FSoftObjectPath
{
    public FSoftObjectPath(FName assetPathName, string subPathString, IPackage? owner)
    {
        AssetPathName = assetPathName;
        Owner = owner;
    }

    public FName AssetPathName { get; }

    public IPackage? Owner { get; }

    public Assets.Exports.UObject Load() =>
        (Owner?.Provider ?? DefaultFileProvider.LastMounted ?? throw new InvalidOperationException("no provider to load " + AssetPathName))
        .LoadPackageObject(AssetPathName.Text);

    public T? Load<T>() where T : Assets.Exports.UObject => Load() as T;

    public override string ToString() => AssetPathName.Text;
}
