/*
 * Starts the hostinfo assembly through Support.Start with a subcommand, then checks its exit code,
 * its JSON output and the PNGs it writes. Host runs the "host" command for one species and parses
 * the JSON written to the output path. Pixel reads back one pixel of a written image. The tests
 * cover a complete species (exit 0), species with gaps (exit 3), the batch "hosts" command
 * skipping species without a blueprint, and the "textures" command's packing and resizing. Tests
 * that delete sample folders first take a Support.CopyOf, so the shared sample stays whole for the
 * other tests.
 */
using System.Reflection;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

public class HostTests
{
    /// <summary>
    /// Loaded by simple name once for the class and passed to every Support.Start call.
    /// </summary>
    static readonly Assembly HostInfo = Assembly.Load("hostinfo");
    static string Paks => Path.Combine(Support.Sample("hosts"), "paks");

    static (int Code, JsonElement Host) Host(string paks, string species)
    {
        // The JSON is read back whatever the exit code, so a run with gaps (code 3) must still
        // write the file; a run that writes nothing makes File.ReadAllText throw here.
        var outFile = Path.Combine(Support.TempDir(), "host.json");
        // Arguments are the subcommand, the paks folder, the species and the output file; stdout
        // and stderr are dropped.
        var (code, _, _) = Support.Start(HostInfo, "host", paks, species, outFile);
        return (code, JsonDocument.Parse(File.ReadAllText(outFile)).RootElement);
    }

    static Rgba32 Pixel(string file, int x = 0, int y = 0)
    {
        // The image is disposed as soon as the pixel is read; with the defaults the top-left pixel
        // is returned.
        using var img = Image.Load<Rgba32>(file);
        return img[x, y];
    }

    [Fact]
    public void HostWritesTheGameValuesOfACompleteSpecies()
    {
        // The species is passed in lower case, while the written name is expected as
        // "Stegosaurus".
        var (code, host) = Host(Paks, "stegosaurus");

        // the container's Engine/Content is not taken for the game's folder
        Assert.Equal(0, code);
        Assert.Equal("Stegosaurus", host.GetProperty("name").GetString());
        Assert.Equal(80.5, host.GetProperty("capsule").GetProperty("radius").GetDouble());
        var stats = host.GetProperty("stats");
        // growth minutes 10 + 20 + 30.5 + 40; rows found ignoring case; curves read at growth 1.0
        Assert.Equal(6030, stats.GetProperty("growthSeconds").GetDouble());
        // Each key is paired by position with the expected value in the list before it.
        Assert.Equal([1000, 400, 800, 150, 320.123, 100], new[] { "health", "walkSpeed", "runSpeed", "swimSpeed", "swimFastSpeed", "stamina" }.Select(k => stats.GetProperty(k).GetDouble()));
        Assert.Equal((0.05, 0.08), (stats.GetProperty("hungerRate").GetDouble(), stats.GetProperty("thirstRate").GetDouble()));
        var show = host.GetProperty("show").EnumerateArray().Select(s => s.GetString()).ToList();
        // Notes in "show" are free text matched whole, so any change in wording breaks this
        // assertion.
        Assert.Contains("health: curve channel R at growth 1.0 used (1000), channel G differs (900), meaning of the second channel not verified", show);
        // Only stats that need a remark get a note; walkSpeed gets none.
        Assert.DoesNotContain(show, s => s!.StartsWith("walkSpeed"));
        // the duplicate grant and the grant without a class are dropped; the bite's damage row is on its parent class
        var abilities = host.GetProperty("abilities").EnumerateArray()
            .Select(a => (a.GetProperty("class").GetString(), a.GetProperty("type").GetString(), a.GetProperty("role").GetString(), a.GetProperty("damage").ValueKind == JsonValueKind.Null ? (double?)null : a.GetProperty("damage").GetDouble()));
        // Tuples are (class, type, role, damage), in written order; the call ability has no damage
        // row, so its damage is JSON null.
        Assert.Equal([("GA_StegoTailBite", "Tail Bite", "attack", 45), ("GA_StegosaurusCall", "Call", "call", null)], abilities);
        Assert.Equal(["Stego_Idle", "Stego_TailSwipe", "Stego_Walk"], host.GetProperty("animations").EnumerateArray().Select(a => a.GetString()));
    }

    [Fact]
    public void HostWithGapsExitsThree()
    {
        // This species has no character blueprint, so the run exits 3 and notes that the capsule
        // is unknown.
        var (code, host) = Host(Paks, "Diabloceratops");
        Assert.Equal(3, code);
        Assert.Contains("character blueprint BP_<Species> not found, capsule unknown", host.GetProperty("show").EnumerateArray().Select(s => s.GetString()));

        // everything else in place, but no animation: not complete
        var paks = Support.CopyOf(Paks);
        // Removing the Animations folder from the copy leaves every other input in place, so the
        // missing animations alone cause exit 3.
        Directory.Delete(Path.Combine(paks, "isle/TheIsle/Content/TheIsle/Characters/Dinosaurs/Stegosaurus/Animations"), true);
        (code, host) = Host(paks, "Stegosaurus");
        Assert.Equal(3, code);
        Assert.Contains(host.GetProperty("show").EnumerateArray(), s => s.GetString()!.StartsWith("no animations under"));
    }

    [Fact]
    public void HostsSkipsSpeciesWithoutABlueprint()
    {
        var outDir = Support.TempDir();
        // The "hosts" command takes the paks folder, an output folder and any number of species
        // names.
        var (code, output, _) = Support.Start(HostInfo, "hosts", Paks, outDir, "Stegosaurus", "Diabloceratops");

        Assert.Equal(0, code);
        Assert.Contains("Diabloceratops: skipped, no character blueprint in the game files", output);
        Assert.Contains("done 1 hosts written, 0 with gaps, 1 skipped", output);
        // The skipped species writes no file, and the written file's name is in lower case.
        Assert.Equal(["stegosaurus.json"], Directory.GetFiles(outDir).Select(Path.GetFileName));
    }

    [Fact]
    public void TexturesWritesBcNormalOrmAndManifest()
    {
        var outDir = Support.TempDir();
        // The "textures" command takes a species JSON, a source image folder and an output folder.
        var (code, _, _) = Support.Start(HostInfo, "textures", Path.Combine(Support.Sample("hosts"), "species.json"), Path.Combine(Support.Sample("hosts"), "source"), outDir);

        Assert.Equal(0, code);
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "manifest.json"))).RootElement;
        Assert.Equal(["Body Main", "Plates"], manifest.GetProperty("slots").EnumerateArray().Select(s => s.GetProperty("slot").GetString()));
        Assert.Equal(new Rgba32(200, 120, 60, 255), Pixel(Path.Combine(outDir, "T_Stegosaurus_BodyMain_BC.png")));
        // green flipped beside a MetallicSmoothness map; ORM: occlusion 255, roughness 1 - smoothness, metallic
        Assert.Equal(new Rgba32(128, 191, 255, 255), Pixel(Path.Combine(outDir, "T_Stegosaurus_BodyMain_N.png")));
        // With roughness as 1 − smoothness in 8-bit values, a smoothness of 200 gives 255 − 200 =
        // 55.
        Assert.Equal(new Rgba32(255, 55, 40, 255), Pixel(Path.Combine(outDir, "T_Stegosaurus_BodyMain_ORM.png")));
        // ao 4x4 and roughness 8x8 packed at 8x8, metallic missing: 0
        Assert.Equal(new Rgba32(100, 180, 0, 255), Pixel(Path.Combine(outDir, "T_Stegosaurus_Plates_ORM.png"), 7, 7));
        using var bc = Image.Load(Path.Combine(outDir, "T_Stegosaurus_Plates_BC.png"));
        // The base color keeps its own 8x4 size even though the same slot's ORM is packed at 8x8.
        Assert.Equal((8, 4), (bc.Width, bc.Height));

        // A species file that does not exist gives exit code 2.
        Assert.Equal(2, Support.Start(HostInfo, "textures", Path.Combine(outDir, "none.json"), outDir, outDir).Code);
    }

    [Fact]
    public void TexturesShrinkToOnePixelAndFallBackToTheFlatOrm()
    {
        var dir = Support.TempDir();
        using (var thin = new Image<Rgba32>(64, 2, new Rgba32(10, 20, 30, 40))) thin.SaveAsPng(Path.Combine(dir, "thin.png"));
        // maxTextureSize 4 forces a shrink; the slot "Eye/L (1)" appears as "EyeL1" and the name
        // "wolf" as "Wolf" in the output file names.
        File.WriteAllText(Path.Combine(dir, "species.json"), """{"name": "wolf", "source": {"maxTextureSize": 4, "textures": [{"slot": "Eye/L (1)", "albedo": "thin.png"}]}}""");

        var (code, _, _) = Support.Start(HostInfo, "textures", Path.Combine(dir, "species.json"), dir, Path.Combine(dir, "out"));

        Assert.Equal(0, code);
        using var bc = Image.Load(Path.Combine(dir, "out", "T_Wolf_EyeL1_BC.png"));
        // Scaling 64x2 down to width 4 gives a height of 2 × 4 / 64 = 0.125, which is kept at one
        // pixel.
        Assert.Equal((4, 1), (bc.Width, bc.Height));
        using var orm = Image.Load<Rgba32>(Path.Combine(dir, "out", "T_Wolf_EyeL1_ORM.png"));
        // With no ORM inputs the flat ORM is written square at the maximum size, 4x4, with the
        // same value in every pixel.
        Assert.Equal((4, 4, new Rgba32(255, 153, 0, 255)), (orm.Width, orm.Height, orm[3, 3]));

        File.WriteAllText(Path.Combine(dir, "species.json"), """{"name": "wolf"}""");
        // A species file without a "source" block gives exit code 3.
        Assert.Equal(3, Support.Start(HostInfo, "textures", Path.Combine(dir, "species.json"), dir, Path.Combine(dir, "out")).Code);
    }
}
