// Stand-in for UAssetAPI's export types: an export and its property list (stubs/README.md).
using UAssetAPI.PropertyTypes.Objects;

namespace UAssetAPI.ExportTypes;

public class Export
{
}

public class NormalExport : Export
{
    public List<PropertyData> Data { get; set; } = new();
}
