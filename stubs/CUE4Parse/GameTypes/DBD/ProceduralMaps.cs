// Plain stand-in for the game's procedural map generator (not rebuilt): the layout is read from the tile
// map's own properties (format in stubs/README.md) and the seed picks among each cell's candidate tiles
// with System.Random, so one seed always gives one layout. Spawners name the blueprint they spawn.
using System.Threading;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout.Tiles;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Assets.Exports.Paper2D;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Engine;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.GameTypes.DBD.Assets.Exports.Components
{
    /// <summary>A component that spawns SpawnedActorClass; shown in the editor when bShowVisualization.</summary>
    public class UActorSpawner : USceneComponent
    {
    }
}

namespace CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Blueprints
{
    using CUE4Parse.GameTypes.DBD.Assets.Exports.Components;

    public static class FActorSpawnerVisualization
    {
        /// <summary>The blueprint a spawner spawns: only when it is shown in the editor, unless asked regardless.</summary>
        public static UBlueprintGeneratedClass? GetBlueprint(UObject component, bool evenIfHidden = false) =>
            component is UActorSpawner && (evenIfHidden || component.GetOrDefault<bool>("bShowVisualization"))
                ? component.GetOrDefault<UBlueprintGeneratedClass>("SpawnedActorClass")
                : null;

        /// <summary>Seasonal event content lives under an Events folder.</summary>
        public static bool IsEventAsset(this string? path) =>
            path is not null && path.Contains("/Events/", StringComparison.OrdinalIgnoreCase);
    }

    public static class FProceduralComponentReader
    {
        /// <summary>The component templates of the blueprint's construction script that are T: variable name, template, relative transform.</summary>
        public static IReadOnlyList<(string Name, T Component, FTransform RelativeTransform)> ReadNamedComponents<T>(UBlueprintGeneratedClass blueprint) where T : UObject
        {
            var result = new List<(string, T, FTransform)>();
            var pending = new Queue<FPackageIndex>(blueprint.SimpleConstructionScript?.Load<USimpleConstructionScript>()?.RootNodes ?? []);
            while (pending.TryDequeue(out var ptr))
            {
                if (!ptr.TryLoad<USCS_Node>(out var node)) continue;
                foreach (var child in node.ChildNodes) pending.Enqueue(child);
                if (node.ComponentTemplate?.Load() is T template)
                    result.Add((node.InternalVariableName.Text, template, new FTransform(
                        template.GetOrDefault("RelativeRotation", new FRotator()).Quaternion(),
                        template.GetOrDefault("RelativeLocation", new FVector()), template.GetOrDefault("RelativeScale3D", new FVector(1, 1, 1)))));
            }
            return result;
        }

        /// <summary>The blueprint's PreviewTransforms: component variable name to the pose it is previewed in.</summary>
        public static IReadOnlyDictionary<string, FTransform> ReadPreviewTransforms(UBlueprintGeneratedClass blueprint) =>
            blueprint.GetOrDefault<FStructFallback>("PreviewTransforms")?.Properties
                .ToDictionary(p => p.Name.Text, p => PropertyValues.TryConvert(p.Tag?.GenericValue, typeof(FTransform), out var t) ? (FTransform)t! : FTransform.Identity)
            ?? new Dictionary<string, FTransform>();
    }
}

namespace CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout.Tiles
{
    public record FProceduralTile(UBlueprintGeneratedClass Blueprint);

    public class FProceduralTilePlacement(FProceduralTile tile, int x, int y, float yaw,
        IReadOnlyDictionary<string, UBlueprintGeneratedClass> variations, IReadOnlyDictionary<string, bool> spawnerActivation)
    {
        public FProceduralTile Tile { get; } = tile;
        public int X { get; } = x;
        public int Y { get; } = y;
        public IReadOnlyDictionary<string, UBlueprintGeneratedClass> Variations { get; } = variations;
        public IReadOnlyDictionary<string, bool> SpawnerActivation { get; } = spawnerActivation;

        /// <summary>The cell's centre, the grid centred on the origin, turned by the tile's yaw.</summary>
        public FTransform Transform(float tileSize, int width, int height) => new(new FRotator(0, yaw, 0).Quaternion(),
            new FVector((X - (width - 1) / 2f) * tileSize, (Y - (height - 1) / 2f) * tileSize, 0), new FVector(1, 1, 1));
    }
}

namespace CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout
{
    using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout.Tiles;

    public record FProceduralActorInstance(string Name, UBlueprintGeneratedClass Blueprint, FTransform Transform,
        IReadOnlyDictionary<string, bool>? SpawnerActivation);

    public class FProceduralLevelLayout
    {
        public FProceduralLevelLayout(UPaperTileMap asset, int seed, CancellationToken ct = default)
        {
            TileSize = asset.GetOrDefault("TileSize", 1f);
            Width = asset.GetOrDefault<int>("MapWidth");
            Height = asset.GetOrDefault<int>("MapHeight");
            var random = new Random(seed);
            foreach (var cell in asset.GetOrDefault<FStructFallback[]>("Cells", []))
            {
                ct.ThrowIfCancellationRequested();
                var candidates = cell.GetOrDefault<FStructFallback[]>("Candidates", []);
                if (candidates.Length == 0) continue;
                var pick = candidates[random.Next(candidates.Length)];
                Placements.Add(new FProceduralTilePlacement(new FProceduralTile(pick.GetOrDefault<UBlueprintGeneratedClass>("Tile")!),
                    cell.GetOrDefault<int>("X"), cell.GetOrDefault<int>("Y"), pick.GetOrDefault<float>("Yaw"),
                    Map<UBlueprintGeneratedClass>(pick, "Variations"), Map<bool>(pick, "SpawnerActivation")));
            }
            Quadrants = Instances(asset, "Quadrants");
            BasementActors = Instances(asset, "Basement");
            GameplayActors = Instances(asset, "Gameplay");
            LightingBlueprint = asset.GetOrDefault<UBlueprintGeneratedClass>("Lighting");
            EnvironmentTransform = asset.GetOrDefault("EnvironmentTransform", FTransform.Identity);
        }

        public float TileSize { get; }
        public int Width { get; }
        public int Height { get; }
        public List<FProceduralTilePlacement> Placements { get; } = new();
        public List<FProceduralActorInstance> Quadrants { get; }
        public List<FProceduralActorInstance> BasementActors { get; }
        public List<FProceduralActorInstance> GameplayActors { get; }
        public UBlueprintGeneratedClass? LightingBlueprint { get; }
        public FTransform EnvironmentTransform { get; }

        private static Dictionary<string, T> Map<T>(IPropertyHolder holder, string name) =>
            holder.GetOrDefault<FStructFallback>(name)?.Properties
                .Select(p => (p.Name.Text, ok: PropertyValues.TryConvert(p.Tag?.GenericValue, typeof(T), out var v), v))
                .Where(e => e.ok).ToDictionary(e => e.Text, e => (T)e.v!)
            ?? new Dictionary<string, T>();

        private static List<FProceduralActorInstance> Instances(UPaperTileMap asset, string name) =>
            asset.GetOrDefault<FStructFallback[]>(name, []).Select(i => new FProceduralActorInstance(
                i.GetOrDefault<FName>("Name").Text, i.GetOrDefault<UBlueprintGeneratedClass>("Blueprint")!,
                i.GetOrDefault("Transform", FTransform.Identity), i.TryGetValue<FStructFallback>(out _, "SpawnerActivation") ? Map<bool>(i, "SpawnerActivation") : null)).ToList();
    }
}
