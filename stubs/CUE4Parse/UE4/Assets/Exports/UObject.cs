// Stand-in for the Unreal asset library's UObject: one export of a package, with its type, name and
// properties (stubs/README.md).
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets.Objects;

namespace CUE4Parse.UE4.Assets.Exports;

public class UObject : IPropertyHolder
{
    public string Name { get; internal set; } = "";

    public string ExportType { get; internal set; } = "";

    public IPackage? Owner { get; internal set; }

    internal int ExportIndex { get; set; }

    public List<FPropertyTag> Properties { get; } = new();

    public bool TryGetValue<T>(out T obj, params string[] names) => PropertyValues.TryGet(Properties, out obj, names);

    public T GetOrDefault<T>(string name, T defaultValue = default!) => TryGetValue<T>(out var v, name) ? v : defaultValue;

    public string GetPathName() => Owner?.ObjectPathOf(ExportIndex + 1) ?? Name;

    /// <summary>Reads what the export's type keeps beside its properties.</summary>
    protected internal virtual void Deserialize(JsonObject export, Package package)
    {
    }
}
