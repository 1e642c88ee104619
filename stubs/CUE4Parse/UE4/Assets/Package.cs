// Stand-in for the Unreal asset library's packages: a package is JSON text listing its exports, each
// with its type, name, outer and properties; values and references as stubs/README.md describes.
using System.Text.Json.Nodes;
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.i18N;
using CUE4Parse.UE4.Objects.GameplayTags;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets;

public interface IPackage
{
    string Name { get; }

    DefaultFileProvider Provider { get; }

    int ExportMapLength { get; }

    IEnumerable<Lazy<UObject>> ExportsLazy { get; }

    IEnumerable<UObject> GetExports();

    ResolvedObject? ResolvePackageIndex(FPackageIndex? index);

    string? ObjectNameOf(int index);

    string? ObjectPathOf(int index);
}

public sealed class Package : IPackage
{
    private readonly JsonObject[] _exports;
    private readonly Lazy<UObject>[] _objects;
    private readonly List<string> _imports = new();

    public Package(string name, JsonObject json, DefaultFileProvider provider)
    {
        Name = name;
        Provider = provider;
        _exports = json["exports"]!.AsArray().Select(e => e!.AsObject()).ToArray();
        _objects = _exports.Select((e, i) => new Lazy<UObject>(() => Create(i))).ToArray();
    }

    public string Name { get; }

    public DefaultFileProvider Provider { get; }

    public int ExportMapLength => _exports.Length;

    public IEnumerable<Lazy<UObject>> ExportsLazy => _objects;

    public IEnumerable<UObject> GetExports() => _objects.Select(o => o.Value);

    public ResolvedObject? ResolvePackageIndex(FPackageIndex? index)
    {
        if (index is null || index.IsNull) return null;
        if (index.Index > 0) return index.Index <= _exports.Length ? new ResolvedObject(this, index.Index - 1) : null;
        return -index.Index <= _imports.Count ? Provider.ResolveObjectPath(_imports[-index.Index - 1]) : null;
    }

    public string? ObjectNameOf(int index) => index > 0
        ? (string?)_exports.ElementAtOrDefault(index - 1)?["name"]
        : ObjectPathOf(index)?.Split('.', ':').Last();

    public string? ObjectPathOf(int index)
    {
        if (index < 0) return -index <= _imports.Count ? _imports[-index - 1] : null;
        if (index == 0 || index > _exports.Length) return null;
        var export = _exports[index - 1];
        var outer = IndexOf((string?)export["outer"]);
        // The first subobject level is joined with ':', deeper ones with '.', as the engine writes paths.
        if (outer < 0) return $"{Name}.{export["name"]}";
        return ObjectPathOf(outer + 1) + (_exports[outer]["outer"] is null ? ":" : ".") + export["name"];
    }

    /// <summary>
    /// Outers and local references are matched by export name, so when two exports share a name the
    /// first one wins, where CUE4Parse gives each export's outer by index.
    /// </summary>
    internal int IndexOf(string? name) => name is null ? -1 : Array.FindIndex(_exports, e => (string?)e["name"] == name);

    internal int OuterOf(int exportIndex) => IndexOf((string?)_exports[exportIndex]["outer"]);

    private UObject Create(int i)
    {
        var export = _exports[i];
        var type = (string)export["type"]!;
        var obj = ObjectTypes.Create(type);
        obj.Name = (string)export["name"]!;
        obj.ExportType = type;
        obj.Owner = this;
        obj.ExportIndex = i;
        if (export["properties"] is JsonObject properties) obj.Properties.AddRange(ReadProperties(properties));
        obj.Deserialize(export, this);
        return obj;
    }

    public List<FPropertyTag> ReadProperties(JsonObject properties) =>
        properties.Select(p => new FPropertyTag(new FName(p.Key), ReadValue(p.Value))).ToList();

    /// <summary>A property value: number, bool, name, struct, array, or a tagged object ("$ref", ...).</summary>
    public object? ReadValue(JsonNode? node)
    {
        switch (node)
        {
            case null:
                return new FPackageIndex(this, 0);
            case JsonArray array:
                return new UScriptArray(array.Select(n => new FPropertyTagType(ReadValue(n))).ToList());
            case JsonObject o when o.ContainsKey("$ref"):
                return Reference((string?)o["$ref"]);
            case JsonObject o when o["$soft"] is { } soft:
                return new FSoftObjectPath(new FName((string)soft!), "", this);
            case JsonObject o when o["$text"] is { } text:
                return new FText((string)text!);
            case JsonObject o when o["$tag"] is { } tag:
                return new UScriptStruct(new FGameplayTag(new FName((string)tag!)));
            case JsonObject o when o["$map"] is JsonArray map:
                return new UScriptMap(map.ToDictionary(e => new FPropertyTagType(ReadValue(e![0])), e => (FPropertyTagType?)new FPropertyTagType(ReadValue(e![1]))));
            case JsonObject o:
                return new UScriptStruct(new FStructFallback(ReadProperties(o)));
        }
        var value = node.AsValue();
        if (value.TryGetValue<bool>(out var b)) return b;
        if (value.TryGetValue<string>(out var s)) return new FName(s);
        return value.TryGetValue<int>(out var n) ? n : value.GetValue<float>();
    }

    /// <summary>"Name" is an export of this package, "/Game/Path/Package.Object" an object of another.</summary>
    private FPackageIndex Reference(string? path)
    {
        if (path is null) return new FPackageIndex(this, 0);
        if (!path.Contains('/')) return new FPackageIndex(this, IndexOf(path) + 1);
        // Imports are gathered while values are read, so an import index exists only after the
        // export holding it has loaded, where CUE4Parse reads the whole import map with the
        // package header.
        if (!_imports.Contains(path)) _imports.Add(path);
        return new FPackageIndex(this, -(_imports.IndexOf(path) + 1));
    }
}

/// <summary>An export found through a reference: its package, index, name and outer.</summary>
public class ResolvedObject
{
    public ResolvedObject(Package package, int exportIndex)
    {
        Package = package;
        ExportIndex = exportIndex;
    }

    public IPackage Package { get; }

    public int ExportIndex { get; }

    public FName Name => new(Package.ObjectNameOf(ExportIndex + 1)!);

    public ResolvedObject? Outer => ((Package)Package).OuterOf(ExportIndex) is var o and >= 0 ? new ResolvedObject((Package)Package, o) : null;

    public UObject Load() => Package.ExportsLazy.ElementAt(ExportIndex).Value;

    public string GetPathName(bool includeClassPackage = false) => Package.ObjectPathOf(ExportIndex + 1)!;
}
