/*
 * Builds component trees from the "map" sample: BlueprintActorDto from a blueprint's generated
 * class, and DeadByDaylightMapDto from a paper tile map plus a seed that picks the layout.
 * Packages in this sample are JSON, so Edited copies the sample, passes one package's exports to
 * the test to rewrite and saves the package, which leaves the shared sample untouched. Node and
 * Export build and find export objects in that JSON. Assertions walk the resulting
 * SceneComponentDto tree by component name and follow AttachedActors into child actors.
 */
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets.Exports.Paper2D;
using CUE4Parse.UE4.Objects.Engine;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Dto.Custom.DBD;
using Xunit;

public class ConversionDtoTests
{
    const string Cabin = "dbd/DeadByDaylight/Content/Blueprints/BP_Cabin.uasset";

    static string Paks => Path.Combine(Support.Sample("map"), "paks");

    /// <summary>
    /// The cast throws InvalidCastException when the path loads anything other than a
    /// UBlueprintGeneratedClass.
    /// </summary>
    static BlueprintActorDto Actor(string paks, string path) => new((UBlueprintGeneratedClass)Support.Mount(paks).LoadPackageObject(path));

    /// <summary>
    /// Searches depth first, a parent before its children, so the first match in tree order wins;
    /// gives null when no component has the name.
    /// </summary>
    static SceneComponentDto Find(SceneComponentDto root, string name) =>
        root.Name == name ? root : root.Children.Select(c => Find(c, name)).FirstOrDefault(c => c != null)!;

    static string[] Names(IEnumerable<SceneComponentDto> components) => components.Select(c => c.Name).ToArray();

    /// <summary>A copy of the sample with one package's exports edited.</summary>
    static string Edited(string key, Action<JsonArray> edit)
    {
        var paks = Support.CopyOf(Paks);
        // key is a path relative to the copied pak folder, and the whole package is parsed and
        // rewritten.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(paks, key)))!;
        edit(json["exports"]!.AsArray());
        File.WriteAllText(Path.Combine(paks, key), json.ToJsonString());
        return paks;
    }

    /// <summary>
    /// Throws when no export has the given name.
    /// </summary>
    static JsonObject Export(JsonArray exports, string name) => exports.Select(e => e!.AsObject()).First(e => (string)e["name"]! == name);

    /// <summary>
    /// Writes into the caller's properties object; the template reference is the variable plus
    /// "_T", so each node needs an export of that name, and its outer is the export named SCS.
    /// </summary>
    static JsonObject Node(string variable, JsonObject properties)
    {
        properties["InternalVariableName"] = variable;
        properties["ComponentTemplate"] = new JsonObject { ["$ref"] = variable + "_T" };
        return new() { ["type"] = "SCS_Node", ["name"] = "Node_" + variable, ["outer"] = "SCS", ["properties"] = properties };
    }

    [Fact]
    public void BlueprintActorBuildsNativeRootOverridesChildActorsAndNamedParents()
    {
        using var actor = Actor(Paks, "/Game/Blueprints/BP_Cabin.BP_Cabin_C");

        // the parent class brings the native root; its construction script runs before the subclass's
        var root = actor.RootComponent!;
        Assert.Equal("Root", root.Name);
        // Children keep construction order: Arrow, then Mesh in the _Override form its override
        // record supplies, then Lamp.
        Assert.Equal(["Arrow", "Mesh_GEN_VARIABLE_Override", "Lamp_GEN_VARIABLE"], Names(root.Children));
        // The override is a mesh component, so the cast holds, and it still carries the SM_Cabin
        // mesh.
        var mesh = (MeshComponentDto)root.Children[1];
        Assert.Equal("/Game/Meshes/SM_Cabin.SM_Cabin", mesh.MeshPtr.ToString());
        var door = Assert.Single(mesh.Children);
        Assert.Equal("Door_GEN_VARIABLE", door.Name);
        // Door_GEN_VARIABLE hosts exactly one child actor, built from BP_Door with its own
        // component tree.
        var child = Assert.Single(door.AttachedActors);
        Assert.Equal("/Game/Blueprints/BP_Door.BP_Door_C", child.Path);
        Assert.Equal(["Handle_GEN_VARIABLE"], Names(child.RootComponent!.Children));
        // The child actor's root sits at X 0, with no translation of its own.
        Assert.Equal(0, child.RootComponent.Transform.Translation.X);
    }

    [Fact]
    public void MapPlacesTilesQuadrantsBasementGameplayAndEnvironment()
    {
        var map = (UPaperTileMap)Support.Mount(Paks).LoadPackageObject("/Game/Maps/Farm/TM_Farm");
        var scene = new DeadByDaylightMapDto(map, 1);

        // Top-level actors come in this order: the two tiles, the quadrant, the basement, the
        // generator and the environment.
        Assert.Equal(["BP_Tile_Barn_C", "BP_Tile_Field_C", "Quadrant_NE", "Basement", "Generator_01", "Environment"], scene.Actors.Select(a => a.Name));
        // Seed 1 puts the first tile at X -800.
        Assert.Equal(-800, scene.Actors[0].RootComponent!.Transform.Translation.X);
        var barn = scene.Actors[0].RootComponent!.AttachedActors[0].RootComponent!;
        // the variation, the active spawner expanded, the inactive one cleared, the event decoration gone
        Assert.Equal(["Slot_Props_GEN_VARIABLE", "Spawner_Hook_GEN_VARIABLE", "Spawner_Totem_GEN_VARIABLE"], Names(barn.Children));
        // Only the props slot's variation and the active hook spawner bring actors; the totem
        // spawner adds none.
        Assert.Equal(["BP_Props_Hay_C", "BP_Hook_C"], barn.Children.SelectMany(c => c.AttachedActors).Select(a => a.Name));
        // a mesh component whose mesh is null stays one with the null index; pitch 90 turns about -Y
        var trough = (MeshComponentDto)Find(scene.Actors[1].RootComponent!.AttachedActors[0].RootComponent!, "Trough_GEN_VARIABLE");
        // A 90 degree turn has a half-angle of 45, so the quaternion's Y is -sin 45° ≈ -0.70711,
        // negative because the axis is -Y.
        Assert.Equal((true, -0.70711f), (trough.MeshPtr.IsNull, MathF.Round(trough.Transform.Rotation.Y, 5)));
        var quadrant = scene.Actors[2].RootComponent!.AttachedActors[0].RootComponent!;
        // Of the quadrant's two children only the second hosts an actor.
        Assert.Equal([0, 1], quadrant.Children.Select(c => c.AttachedActors.Count));

        // another seed, another layout; an event variation is dropped from the attached actors
        var other = new DeadByDaylightMapDto(map, 3);
        // Seed 3 makes both of the first two tiles barns.
        Assert.Equal(["BP_Tile_Barn_C", "BP_Tile_Barn_C"], other.Actors.Take(2).Select(a => a.Name));
        var second = other.Actors[1].RootComponent!.AttachedActors[0].RootComponent!;
        Assert.Empty(Find(second, "Slot_Props_GEN_VARIABLE").AttachedActors);
        // In this barn the totem spawner is the one that yields an actor, and the hook gives none.
        Assert.Equal(["BP_Totem_C"], second.Children.SelectMany(c => c.AttachedActors).Select(a => a.Name));
    }

    [Fact]
    public void AnOverrideByGuidBeatsOneByOwnerAndVariable()
    {
        // One override record keyed by owner class BP_ActorBase_C, variable Mesh and the given
        // guid, pointing at the given template.
        JsonObject Record(string guid, string template) => new()
        {
            ["ComponentKey"] = new JsonObject { ["OwnerClass"] = new JsonObject { ["$ref"] = "/Game/Blueprints/BP_ActorBase.BP_ActorBase_C" }, ["SCSVariableName"] = "Mesh", ["AssociatedGuid"] = guid },
            ["ComponentTemplate"] = new JsonObject { ["$ref"] = template },
        };
        // Rewrites the records in a fresh copy and reads the name of the root's second child,
        // where the Mesh override lands in the first test.
        string MeshOf(string firstGuid) => Actor(Edited(Cabin, e =>
        {
            // Both records name the same owner and variable; only the first record's guid changes
            // between calls, and the second always carries B002.
            Export(e, "ICH")["properties"]!["Records"] = new JsonArray(Record(firstGuid, "Mesh_GEN_VARIABLE_Override"), Record("0000000000000000000000000000B002", "ByName"));
            // ByName is added as an empty StaticMeshComponent under ICH so the second record's
            // template resolves.
            e.Add(new JsonObject { ["type"] = "StaticMeshComponent", ["name"] = "ByName", ["outer"] = "ICH", ["properties"] = new JsonObject() });
        }), "/Game/Blueprints/BP_Cabin.BP_Cabin_C").RootComponent!.Children[1].Name;

        // With A001 the first record's template is used.
        Assert.Equal("Mesh_GEN_VARIABLE_Override", MeshOf("0000000000000000000000000000A001"));
        // With C003 the second record's ByName is used, although the first record comes first with
        // the same owner and variable.
        Assert.Equal("ByName", MeshOf("0000000000000000000000000000C003"));
    }

    [Fact]
    public void ParentsAreLookedUpByOwnerThenNameThenNative()
    {
        var paks = Edited(Cabin, e =>
        {
            // Each tuple is (node, parent name, parent owner class): Mesh has no parent, ByOwner
            // and ByName both name Mesh, ByNative names Arrow, and Lost names a component that
            // does not exist.
            var nodes = new[] { ("Mesh", "", ""), ("ByOwner", "Mesh", "BP_Cabin_C"), ("ByName", "Mesh", ""), ("ByNative", "Arrow", ""), ("Lost", "Nope", "") };
            // RootNodes is replaced by all five nodes, so each is placed through its parent
            // properties alone.
            Export(e, "SCS")["properties"]!["RootNodes"] = new JsonArray(nodes.Select(n => (JsonNode)new JsonObject { ["$ref"] = "Node_" + n.Item1 }).ToArray());
            foreach (var (name, parent, owner) in nodes)
            {
                var properties = new JsonObject();
                // An empty value leaves the property out rather than writing an empty name.
                if (parent != "") properties["ParentComponentOrVariableName"] = parent;
                if (owner != "") properties["ParentComponentOwnerClassName"] = owner;
                e.Add(Node(name, properties));
                // Each node's template is a plain SceneComponent named after it with "_T", as
                // Node's reference expects.
                e.Add(new JsonObject { ["type"] = "SceneComponent", ["name"] = name + "_T", ["outer"] = "BP_Cabin_C", ["properties"] = new JsonObject() });
            }
        });
        var root = Actor(paks, "/Game/Blueprints/BP_Cabin.BP_Cabin_C").RootComponent!;

        // the parent class's Mesh was named first; the subclass's own Mesh is found through its owner
        Assert.Equal(["ByName_T"], Names(root.Children[1].Children));
        // ByOwner, which names BP_Cabin_C as owner, goes under the subclass's own Mesh_T instead.
        Assert.Equal(["ByOwner_T"], Names(Find(root, "Mesh_T").Children));
        // ByNative goes under Arrow, the root's first child.
        Assert.Equal(["ByNative_T"], Names(root.Children[0].Children));
        // Lost, whose parent is not found, is attached to the root itself.
        Assert.Contains("Lost_T", Names(root.Children));
    }

    [Fact]
    public void ChildActorsStopAtTheDepthLimitAndNeverHostThemselves()
    {
        var paks = Support.TempDir();
        // Writes a minimal package whose class has one root node, Child, with a
        // ChildActorComponent template pointing at the class named by child.
        void Blueprint(string name, string child)
        {
            var file = Path.Combine(paks, "c/Game/Content/Chain", name + ".uasset");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new JsonObject
            {
                ["exports"] = new JsonArray(
                    new JsonObject { ["type"] = "BlueprintGeneratedClass", ["name"] = name + "_C", ["properties"] = new JsonObject { ["SimpleConstructionScript"] = new JsonObject { ["$ref"] = "SCS" } } },
                    new JsonObject { ["type"] = "SimpleConstructionScript", ["name"] = "SCS", ["properties"] = new JsonObject { ["RootNodes"] = new JsonArray(new JsonObject { ["$ref"] = "Node_Child" }) } },
                    Node("Child", new JsonObject()),
                    new JsonObject { ["type"] = "ChildActorComponent", ["name"] = "Child_T", ["properties"] = new JsonObject { ["ChildActorClass"] = new JsonObject { ["$ref"] = $"/Game/Chain/{child}.{child}_C" } } }),
            }.ToJsonString());
        }
        // BP_0 to BP_11 each host the next; BP_11 points at BP_12, which is never written.
        for (var i = 0; i < 12; i++) Blueprint($"BP_{i}", $"BP_{i + 1}");
        Blueprint("BP_Loop", "BP_Loop");

        var depth = 0;
        // Follows the first attached actor down the chain, counting one level per hop.
        for (var actor = (ActorDto)Actor(paks, "/Game/Chain/BP_0.BP_0_C"); actor.RootComponent!.AttachedActors.Count > 0; actor = actor.RootComponent.AttachedActors[0])
            depth++;
        // The chain could run 12 levels deep, but nesting stops after 8.
        Assert.Equal(8, depth);
        // A blueprint that names itself as its child actor gets no attached actor at all.
        Assert.Empty(Actor(paks, "/Game/Chain/BP_Loop.BP_Loop_C").RootComponent!.AttachedActors);
    }
}
