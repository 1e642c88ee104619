// Stand-in for the Unreal asset library's UDataTable: its rows are the export's "rows" object, row name
// to struct (stubs/README.md).
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets.Exports.Engine;

public class UDataTable : UObject
{
    public Dictionary<FName, FStructFallback> RowMap { get; } = new();

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        foreach (var (name, row) in export["rows"]?.AsObject() ?? new JsonObject())
            RowMap[new FName(name)] = new FStructFallback(package.ReadProperties(row!.AsObject()));
    }
}
