// Stand-in for UAssetAPI's UAsset: reads and writes an asset kept as JSON text, its name map and each
// export's properties (format in stubs/README.md). Like the real serializer, Write refuses an FName
// whose text is not in the name map.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI;

public class UAsset
{
    private readonly List<string> _names;

    /// <summary>
    /// Parses the path as JSON text and ignores engineVersion in this stub, unlike UAssetAPI, whose
    /// UAsset reads the binary package and uses that version to interpret it.
    /// </summary>
    public UAsset(string path, EngineVersion engineVersion)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        _names = root["names"]!.AsArray().Select(n => (string)n!).ToList();
        // In this stub every export becomes a NormalExport holding only its property list, whereas
        // UAssetAPI reads other export kinds, such as class or raw exports, into their own types.
        Exports = root["exports"]!.AsArray()
            .Select(e => (Export)new NormalExport { Data = e!["properties"]!.AsArray().Select(p => ReadProperty(p!.AsObject())).ToList() })
            .ToList();
    }

    public List<Export> Exports { get; }

    /// <summary>Adds the text to the name map unless it is there; its index in the map.</summary>
    public int AddNameReference(FString name)
    {
        var index = _names.IndexOf(name.Value);
        if (index >= 0) return index;
        _names.Add(name.Value);
        return _names.Count - 1;
    }

    public void Write(string path)
    {
        var exports = new JsonArray();
        foreach (var export in Exports.Cast<NormalExport>())
            exports.Add(new JsonObject { ["properties"] = new JsonArray(export.Data.Select(WriteProperty).ToArray()) });
        var root = new JsonObject { ["names"] = new JsonArray(_names.Select(n => (JsonNode)n).ToArray()), ["exports"] = exports };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private PropertyData ReadProperty(JsonObject o)
    {
        var name = new FName(this, (string)o["name"]);
        return (string)o["type"] switch
        {
            "IntProperty" => new IntPropertyData(name) { Value = (int)o["value"] },
            "BoolProperty" => new BoolPropertyData(name) { Value = (bool)o["value"] },
            "EnumProperty" => new EnumPropertyData(name) { Value = new FName(this, (string)o["value"]) },
            "TextProperty" => new TextPropertyData(name)
            {
                HistoryType = Enum.Parse<TextHistoryType>((string)o["history"]),
                Namespace = ReadString(o["namespace"]),
                Value = ReadString(o["key"]),
                CultureInvariantString = ReadString(o["text"]),
            },
            _ => new PropertyData(name) { Raw = (JsonObject)o.DeepClone() },
        };
    }

    private JsonObject WriteProperty(PropertyData p)
    {
        var o = (JsonObject)p.Raw?.DeepClone() ?? new JsonObject();
        o["name"] = Checked(p.Name.Value);
        o["type"] = Checked(p.Type);
        switch (p)
        {
            case IntPropertyData i: o["value"] = i.Value; break;
            case BoolPropertyData b: o["value"] = b.Value; break;
            case EnumPropertyData e: o["value"] = Checked(e.Value.Value); break;
            case TextPropertyData t:
                o["history"] = t.HistoryType.ToString();
                o["namespace"] = WriteString(t.Namespace);
                o["key"] = WriteString(t.Value);
                o["text"] = WriteString(t.CultureInvariantString);
                break;
        }
        return o;
    }

    private string Checked(string name) =>
        _names.Contains(name) ? name : throw new FormatException($"FName {name} is not in the name map");

    // An FString is a JSON string, or {"utf16": text} when it is written in UTF-16.
    private static FString ReadString(JsonNode n) => n switch
    {
        null => null,
        JsonObject o => new FString((string)o["utf16"], Encoding.Unicode),
        _ => new FString((string)n),
    };

    private static JsonNode WriteString(FString s) =>
        s is null ? null : s.Encoding == Encoding.Unicode ? new JsonObject { ["utf16"] = s.Value } : s.Value;
}
