/*
 * Runs the sfextract assembly with ids and options against sample containers, keys, mappings and
 * an oodle folder, then checks stdout, exit codes and the JSON written per id. RunOn puts the
 * caller's ids and mode flags first and the fixed options after them; Run fills in the sample paks
 * and mappings. The tests cover part export, definition lookup, the probe, variant and animation
 * dumps, limits of the JSON dump and the start-up error codes. Passing "-" as the usmap runs
 * without mappings, and tests that add assets work on a Support.CopyOf of the paks.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

public class SfextractTests
{
    static readonly Assembly Sfextract = Assembly.Load("sfextract");
    static string Sample => Support.Sample("cosmetics");

    /// <summary>
    /// The output folder comes from Support.TempDir and is returned, so callers can read each id's
    /// folder under it.
    /// </summary>
    static (int Code, string Out, string Err, string OutDir) RunOn(string paks, string usmap, params string[] rest)
    {
        var outDir = Support.TempDir();
        // The spread puts rest before the options, so the options' values follow ids and flags on
        // the command line.
        var (code, output, err) = Support.Start(Sfextract, [.. rest, "--paks", paks, "--keys", Path.Combine(Sample, "keys.json"),
            "--usmap", usmap, "--oodle", Path.Combine(Sample, "oodle"), "--out", outDir, "--game", "GAME_UE5_3"]);
        return (code, output, err, outDir);
    }

    /// <summary>
    /// Uses the sample paks with the sample mappings; use RunOn to swap either one.
    /// </summary>
    static (int Code, string Out, string Err, string OutDir) Run(params string[] rest) =>
        RunOn(Path.Combine(Sample, "paks"), Path.Combine(Sample, "mappings.usmap"), rest);

    static JsonNode Json(string file) => JsonNode.Parse(File.ReadAllText(file))!;

    [Fact]
    public void ExportWritesPartsAndFilesForEachDefinition()
    {
        // Definitions are given both as CID ids and as a Character id, and each gets a result
        // line.
        var (code, output, _, outDir) = Run("CID_001_Soldier", "Character_Scout", "CID_002_Ranger");

        Assert.Equal(0, code);
        // the malformed dynamic key is skipped; the container whose key is not given stays encrypted
        Assert.StartsWith("mounted 2 containers, ", output);
        Assert.Contains("(1 still encrypted)", output);
        // option values are never taken as ids
        Assert.Equal(["CID_001_Soldier: ok (2 parts, 0 missing)", "Character_Scout: ok (1 parts, 0 missing)", "CID_002_Ranger: ok (2 parts, 0 missing)"],
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1));

        // Each id gets its own folder holding parts.json and the files it lists.
        var soldier = Json(Path.Combine(outDir, "CID_001_Soldier", "parts.json"));
        Assert.True((bool)soldier["ok"]!);
        var body = soldier["parts"]![0]!;
        Assert.Equal(("/Game/Characters/Soldier/Meshes/SK_Soldier.SK_Soldier", "EFortCustomPartType::Body"), ((string)body["mesh"]!, (string)body["type"]!));
        Assert.Equal("/Game/Characters/Soldier/Materials/MI_Soldier_Camo.MI_Soldier_Camo", (string)body["materialOverrides"]![0]!["material"]!);
        Assert.Equal(("CustomCharacterHeadData", "/Game/Characters/Soldier/Anims/ABP_Soldier_Head.ABP_Soldier_Head_C"),
            ((string)soldier["parts"]![1]!["additionalClass"]!, (string)soldier["parts"]![1]!["animClass"]!));
        var files = soldier["files"]!.AsArray().Select(f => (string)f!).ToList();
        Assert.Contains("Game/Characters/Soldier/Meshes/SK_Soldier.glb", files);
        Assert.Contains("Game/Characters/Soldier/Materials/MI_Soldier_Camo.json", files);
        // Paths in "files" are relative to the id's folder and must all exist on disk.
        Assert.All(files, f => Assert.True(File.Exists(Path.Combine(outDir, "CID_001_Soldier", f))));
        // the hero's specializations give the ranger its parts
        Assert.Equal(2, Json(Path.Combine(outDir, "CID_002_Ranger", "parts.json"))["parts"]!.AsArray().Count);
    }

    [Fact]
    public void DefinitionsAreIndexedUnderCosmeticsOrCharactersFirstPathKept()
    {
        var (code, output, _, outDir) = Run("CID_005_Elsewhere", "CID_004_Locked");
        // When no requested id is found the run exits 1, and each id still gets its own FAILED
        // line.
        Assert.Equal(1, code);
        Assert.Contains("CID_005_Elsewhere: FAILED definition not found", output);
        Assert.Contains("CID_004_Locked: FAILED definition not found", output);

        (code, output, _, outDir) = Run("CID_005_Elsewhere", "CID_001_Soldier");
        // With one id that exports, the same unfound id no longer makes the run exit 1.
        Assert.Equal(0, code);
        // The soldier's recorded definition is its path under Cosmetics/Characters.
        Assert.Equal("/Game/Athena/Items/Cosmetics/Characters/CID_001_Soldier.CID_001_Soldier", (string)Json(Path.Combine(outDir, "CID_001_Soldier", "parts.json"))["definition"]!);
    }

    [Fact]
    public void ProbePrintsADefinitionsProperties()
    {
        // The probe prints each definition's properties; an id it cannot find is reported as "not
        // found" without changing the exit code from 0.
        var (code, output, _, _) = Run("--probe", "CID_003_Patrol", "Nothing_Here");

        Assert.Equal(0, code);
        Assert.Contains("<AthenaCharacterItemDefinition> CID_003_Patrol", output);
        Assert.Contains("VariantChannelTag = Cosmetics.Variant.Channel.Parts", output);
        Assert.Contains("Nothing_Here: not found", output);

        // a plain container named after the one unlocked by its key does not take its files
        var paks = Support.CopyOf(Path.Combine(Sample, "paks"));
        const string ranger = "FortniteGame/Content/Athena/Items/Cosmetics/Characters/CID_002_Ranger.uasset";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(paks, "zzz", ranger))!);
        File.WriteAllText(Path.Combine(paks, "zzz", ranger), """{"exports": [{"type": "DataAsset", "name": "CID_002_Ranger"}]}""");
        // The copy's keyed container still supplies the ranger's definition class, not the
        // DataAsset written in "zzz"; this run also uses no mappings.
        Assert.Contains("<AthenaCharacterItemDefinition> CID_002_Ranger", RunOn(paks, "-", "--probe", "CID_002_Ranger").Out);
    }

    [Fact]
    public void VariantsWritesChannelsOptionsAndTheirExports()
    {
        // Variant mode writes variants.json in the id's folder along with the files its options
        // point to.
        var (code, _, _, outDir) = Run("--variants", "CID_003_Patrol");

        Assert.Equal(0, code);
        var variants = Json(Path.Combine(outDir, "CID_003_Patrol", "variants.json"));
        var channels = variants["channels"]!.AsArray();
        // the paint channel's tag is a struct holding TagName
        Assert.Equal(["Cosmetics.Variant.Channel.Parts", "Cosmetics.Variant.Channel.Material", "Cosmetics.Variant.Channel.Paint"], channels.Select(c => (string)c!["tag"]!));
        Assert.Equal(["PartOptions", "MaterialOptions", "MaterialOptions"], channels.Select(c => (string)c!["kind"]!));
        Assert.Equal("Cosmetics.Variant.Property.Helmet", (string)channels[0]!["options"]![0]!["tag"]!);
        Assert.Equal("EFortCustomPartType::Head", (string)channels[0]!["options"]![0]!["parts"]![0]!["type"]!);
        Assert.Equal("/Game/Characters/Soldier/Materials/MI_Soldier_Camo.MI_Soldier_Camo", (string)channels[1]!["options"]![0]!["materials"]![0]!["material"]!);
        var param = channels[2]!["options"]![0]!["params"]![0]!;
        // Index 2 of the Tint colour array is its third component; Wear is read from the floats
        // map.
        Assert.Equal((0.4f, 0.75f), ((float)param["colors"]!["Tint"]![2]!, (float)param["floats"]!["Wear"]!));
        // Exactly one referenced asset could not be found and is listed under "missing".
        Assert.Single(variants["missing"]!.AsArray());
        Assert.True(File.Exists(Path.Combine(outDir, "CID_003_Patrol", "Game/Characters/Soldier/Materials/MI_Soldier_Camo.json")));
        Assert.True(File.Exists(Path.Combine(outDir, "CID_003_Patrol", "Game/Characters/Soldier/Textures/T_Soldier_N.png")));
    }

    [Fact]
    public void AnimWritesBonesPoseSequencesAndCurvesWithoutMappings()
    {
        // "-" as the usmap file runs the export without mappings.
        var (code, _, _, outDir) = RunOn(Path.Combine(Sample, "paks"), "-", "--anim", "A_Soldier_Wave");

        Assert.Equal(0, code);
        var anims = Json(Path.Combine(outDir, "A_Soldier_Wave.anim.json"))["anims"]!;
        var anim = anims[0]!;
        // Each bone is an array whose first element is its name.
        Assert.Equal(["root", "spine_01"], anim["bones"]!.AsArray().Select(b => (string)b![0]!));
        Assert.Equal(100f, (float)anim["refPose"]![1]![6]!);
        var sequence = anim["sequences"]![0]!;
        Assert.Equal(70, (int)sequence["frames"]!);
        // 70 rotation keys, capped at 64
        Assert.Equal([64, 1], sequence["tracks"]!.AsArray().Select(t => t!["q"]!.AsArray().Count));
        Assert.Equal(["Blink", "Smile"], anim["curves"]!.AsArray().Select(c => (string)c!));
        // the pose asset's entry expands its own properties; the skeleton it names stays a path
        var pose = anims.AsArray().Single(a => (string)a!["type"]! == "PoseAsset")!["props"]!;
        Assert.Equal(["Blink", "Smile"], pose["PoseNames"]!.AsArray().Select(n => (string)n!));
        Assert.Equal("<Skeleton> /Game/Characters/Soldier/Anims/A_Soldier_Wave.SKEL_Soldier", (string)pose["Skeleton"]!);
    }

    [Fact]
    public void ToJsonStopsAtCyclesDepthAndFourHundredEntries()
    {
        var paks = Support.CopyOf(Path.Combine(Sample, "paks"));
        // Eight exports N0 to N7, each linking to the next; N7's link names N8, which no export
        // has.
        var chain = Enumerable.Range(0, 8).Select(i => new JsonObject { ["type"] = "DataAsset", ["name"] = $"N{i}", ["properties"] = new JsonObject { ["Next"] = new JsonObject { ["$ref"] = $"N{i + 1}" } } });
        // The holder links to itself, to the start of the chain and to an array of 450 numbers,
        // one case for each limit.
        var holder = new JsonObject { ["type"] = "DataAsset", ["name"] = "DA_Holder", ["properties"] = new JsonObject
        {
            ["Self"] = new JsonObject { ["$ref"] = "DA_Holder" },
            ["Next"] = new JsonObject { ["$ref"] = "N0" },
            ["Big"] = new JsonArray(Enumerable.Range(0, 450).Select(i => (JsonNode)i).ToArray()),
        } };
        Directory.CreateDirectory(Path.Combine(paks, "main/FortniteGame/Content/Data"));
        // The copy's main container holds its assets as JSON text, so the new asset is written the
        // same way under Content/Data.
        File.WriteAllText(Path.Combine(paks, "main/FortniteGame/Content/Data/DA_Holder.uasset"), new JsonObject { ["exports"] = new JsonArray([holder, .. chain]) }.ToJsonString());

        // The exit code is ignored; only the dump file is checked.
        var (_, _, _, outDir) = RunOn(paks, "-", "--anim", "DA_Holder");

        var dump = Json(Path.Combine(outDir, "DA_Holder.anim.json"))["exports"]![0]!;
        // The self link is written as a typed path instead of being expanded again.
        Assert.Equal("<DataAsset> /Game/Data/DA_Holder.DA_Holder", (string)dump["Self"]!);
        // The 450-entry array is cut to its first 400 entries.
        Assert.Equal(400, dump["Big"]!.AsArray().Count);
        var node = dump["Next"]!;
        // dump.Next is the expanded N0; five steps reach N1 to N4 expanded, then N5, which is past
        // the depth limit and is left as a typed path string.
        for (var i = 0; i < 5; i++) node = node["Next"]!;
        Assert.Equal("<DataAsset> /Game/Data/DA_Holder.N5", (string)node!);
    }

    [Fact]
    public void StartErrorsHaveTheirExitCodes()
    {
        // No arguments at all gives exit code 2.
        Assert.Equal(2, Support.Start(Sfextract).Code);
        // A mappings file that does not exist gives exit code 3.
        Assert.Equal(3, RunOn(Path.Combine(Sample, "paks"), Path.Combine(Sample, "none.usmap"), "CID_001_Soldier").Code);
        var emptyOodle = Support.TempDir();
        // An oodle folder with nothing in it gives exit code 4.
        Assert.Equal(4, Support.Start(Sfextract, "--paks", Path.Combine(Sample, "paks"), "--keys", Path.Combine(Sample, "keys.json"), "--usmap", "-",
            "--oodle", emptyOodle, "--out", Support.TempDir(), "CID_001_Soldier").Code);
    }
}
