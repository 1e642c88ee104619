// Stand-in for the Unreal asset library's FPackageIndex: a reference from a package to one of its own
// exports (index > 0) or to an object of another package (index < 0), loaded when asked (stubs/README.md).
using CUE4Parse.UE4.Assets;

namespace CUE4Parse.UE4.Objects.UObject;

public class FPackageIndex : IEquatable<FPackageIndex>
{
    public FPackageIndex(IPackage? owner, int index)
    {
        Owner = owner;
        Index = index;
    }

    public int Index { get; }

    public IPackage? Owner { get; }

    public bool IsNull => Index == 0;

    public ResolvedObject? ResolvedObject => IsNull ? null : Owner?.ResolvePackageIndex(this);

    /// <summary>The referenced object's name, known even when its package can't be loaded.</summary>
    public string Name => IsNull ? "None" : Owner?.ObjectNameOf(Index) ?? "None";

    public Assets.Exports.UObject? Load() => ResolvedObject?.Load();

    public T? Load<T>() where T : Assets.Exports.UObject => Load() as T;

    public bool TryLoad<T>(out T obj) where T : Assets.Exports.UObject
    {
        obj = Load<T>()!;
        return obj is not null;
    }

    public bool Equals(FPackageIndex? other) => other is not null && ReferenceEquals(Owner, other.Owner) && Index == other.Index;

    public override bool Equals(object? obj) => Equals(obj as FPackageIndex);

    public override int GetHashCode() => HashCode.Combine(Owner, Index);

    public override string ToString() => IsNull ? "None" : Owner?.ObjectPathOf(Index) ?? Index.ToString();
}
