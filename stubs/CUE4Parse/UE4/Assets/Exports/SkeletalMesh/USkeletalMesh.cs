// Stand-in for the Unreal asset library's skeletal mesh: material slots from the property
// SkeletalMaterials ({"MaterialSlotName", "Material"}), and LOD 0 beside the properties as "lod0":
// {"Positions", "Normals", "UVs", "Indices" (flat number arrays), "Sections": [{"MaterialIndex",
// "FirstIndex", "NumTriangles", "bDisabled"}]} (stubs/README.md).
using System.Numerics;
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets.Exports.SkeletalMesh;

public record FSkeletalMaterial(FName MaterialSlotName, FPackageIndex? Material);

public record FSkelMeshSection(int MaterialIndex, int BaseIndex, int NumTriangles, bool bDisabled);

/// <summary>
/// Positions, normals and UVs are plain vector arrays here and only LOD 0 is filled, where
/// CUE4Parse keeps vertices in skinned vertex buffers and reads every cooked LOD.
/// </summary>
public class FStaticLODModel
{
    public Vector3[] Positions { get; init; } = [];

    public Vector3[] Normals { get; init; } = [];

    public Vector2[] UVs { get; init; } = [];

    public uint[] Indices { get; init; } = [];

    public FSkelMeshSection[] Sections { get; init; } = [];
}

public class USkeletalMesh : UObject
{
    public FSkeletalMaterial[] SkeletalMaterials => GetOrDefault<FStructFallback[]>("SkeletalMaterials", [])
        .Select(m => new FSkeletalMaterial(m.GetOrDefault<FName>("MaterialSlotName"), m.GetOrDefault<FPackageIndex>("Material"))).ToArray();

    public FStaticLODModel[] LODModels { get; private set; } = [];

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        if (export["lod0"] is not JsonObject lod) return;
        float[] Floats(string key) => lod[key]?.AsArray().Select(n => (float)n!).ToArray() ?? [];
        var p = Floats("Positions");
        var n = Floats("Normals");
        var uv = Floats("UVs");
        LODModels =
        [
            new FStaticLODModel
            {
                Positions = Enumerable.Range(0, p.Length / 3).Select(i => new Vector3(p[3 * i], p[3 * i + 1], p[3 * i + 2])).ToArray(),
                Normals = Enumerable.Range(0, n.Length / 3).Select(i => new Vector3(n[3 * i], n[3 * i + 1], n[3 * i + 2])).ToArray(),
                UVs = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray(),
                Indices = lod["Indices"]?.AsArray().Select(i => (uint)i!).ToArray() ?? [],
                Sections = lod["Sections"]?.AsArray().Select(s => new FSkelMeshSection((int)s!["MaterialIndex"]!, (int)s["FirstIndex"]!,
                    (int)s["NumTriangles"]!, (bool?)s["bDisabled"] ?? false)).ToArray() ?? [],
            },
        ];
    }
}
