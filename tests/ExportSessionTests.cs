/*
 * Exercises the CUE4Parse_Conversion export path on the "cosmetics" sample, mounted with UE5.3 or
 * with another EGame value. ExportSession collects loaded objects, and RunAsync writes them under
 * the output folder at their package paths and returns one result per added object; the files are
 * then read back with SharpGLTF and ImageSharp. The other tests call MeshExportRules,
 * GltfMaterialExporter and ExportSessionCache directly to pin down section filtering, builder
 * reuse, the per-depth material cache and the texture path cache.
 */
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse.UE4.Objects.UObject;
using CUE4Parse.UE4.Versions;
using CUE4Parse_Conversion;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Materials;
using CUE4Parse_Conversion.Options;
using CUE4Parse_Conversion.Writers.Gltf;
using CUE4Parse_Conversion.Writers.UEFormat.Enums;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

public class ExportSessionTests
{
    const string Soldier = "/Game/Characters/Soldier/";

    static DefaultFileProvider Mount(EGame game = EGame.GAME_UE5_3) => Support.Mount(Path.Combine(Support.Sample("cosmetics"), "paks"), game);

    // as sfextract builds them
    static ExportOptions Options(bool exportMaterials = true, bool includeDisabled = false) => new(
        EMeshFormat.Gltf2, default, default, ETexturePlatform.DesktopMobile, ETextureFormat.Png,
        100, false, false, default, exportMaterials, includeDisabled, default, EFileCompressionFormat.None);

    /// <summary>
    /// Paths are relative to the Soldier folder, and the cast throws if the object is of another
    /// type.
    /// </summary>
    static T Load<T>(DefaultFileProvider provider, string path) where T : UObject => (T)provider.LoadPackageObject(Soldier + path);

    [Fact]
    public async Task SessionWritesGlbMaterialJsonAndPngOncePerTexture()
    {
        var provider = Mount();
        var session = new ExportSession();
        session.Add(Load<UObject>(provider, "Meshes/SK_Soldier"));
        session.Add(Load<UObject>(provider, "Materials/MI_Soldier_Body"));
        session.Add(Load<UObject>(provider, "Textures/T_Soldier_D"));
        session.Add(Load<UObject>(provider, "Textures/T_Soldier_Mask"));
        // A texture that is already added is refused, so four objects are queued, not five.
        Assert.False(session.Add(Load<UObject>(provider, "Textures/T_Soldier_D")));
        var outDir = Support.TempDir();

        var results = await session.RunAsync(outDir, Options());

        // Results follow the order of adding: mesh, material and diffuse succeed, while the mask
        // texture fails with its exception kept in Error rather than thrown.
        Assert.Equal([true, true, true, false], results.Select(r => r.Success));
        Assert.IsType<NotSupportedException>(results[3].Error);
        // Paths are made relative with forward slashes so the comparison holds on Windows too.
        var files = results.SelectMany(r => r.DiskFilePaths).Select(f => Path.GetRelativePath(outDir, f).Replace('\\', '/')).ToList();
        // T_Soldier_N.png appears without being added, and T_Soldier_D.png appears once although
        // it was both added and referenced; the failed mask texture writes nothing.
        Assert.Equal(["Game/Characters/Soldier/Materials/MI_Soldier_Body.json", "Game/Characters/Soldier/Meshes/SK_Soldier.glb",
            "Game/Characters/Soldier/Textures/T_Soldier_D.png", "Game/Characters/Soldier/Textures/T_Soldier_N.png"], files.Order());
        // the DXT1 block's two colours, red on the diagonal; the BC5 normal's blue is rebuilt as its Z
        using var diffuse = SixLabors.ImageSharp.Image.Load<Rgba32>(Path.Combine(outDir, "Game/Characters/Soldier/Textures/T_Soldier_D.png"));
        // ImageSharp indexes [x, y], so (0, 0) and (1, 1) lie on the diagonal and (1, 0) off it.
        Assert.Equal([new Rgba32(255, 0, 0), new Rgba32(0, 0, 255), new Rgba32(255, 0, 0)], new[] { diffuse[0, 0], diffuse[1, 0], diffuse[1, 1] });
        using var normal = SixLabors.ImageSharp.Image.Load<Rgba32>(Path.Combine(outDir, "Game/Characters/Soldier/Textures/T_Soldier_N.png"));
        // With x = 218/255·2−1 ≈ 0.710 and y = 128/255·2−1 ≈ 0.004, z = √(1 − 0.504 − 0.000) ≈
        // 0.704, and (0.704 + 1)/2·255 ≈ 217.
        Assert.Equal(new Rgba32(218, 128, 217), normal[0, 0]);

        var model = ModelRoot.Load(Path.Combine(outDir, "Game/Characters/Soldier/Meshes/SK_Soldier.glb"));
        var primitives = model.LogicalMeshes.Single().Primitives;
        // One primitive per material slot, named after the slot.
        Assert.Equal(["Body", "Hands"], primitives.Select(p => p.Material.Name));
        Assert.NotNull(primitives[0].Material.FindChannel("BaseColor")!.Value.Texture);
        // Hands gets a BaseColor channel but no texture in it.
        Assert.Null(primitives[1].Material.FindChannel("BaseColor")!.Value.Texture);
        Assert.Equal([0, 2, 3, 3, 4, 5], primitives.SelectMany(p => p.GetIndices()).Skip(3).Select(i => (int)i));
        var json = File.ReadAllText(Path.Combine(outDir, "Game/Characters/Soldier/Materials/MI_Soldier_Body.json"));
        Assert.Contains("\"Metallic\": 0.2", json);
        Assert.Contains("\"Roughness\": 0.4", json);
        // Texture paths in the material JSON are relative to the output folder, with forward
        // slashes.
        Assert.Contains("\"BaseColorTexture\": \"Game/Characters/Soldier/Textures/T_Soldier_D.png\"", json);
    }

    [Fact]
    public void SectionsAreFilteredByGameSlotAndDisabledFlag()
    {
        // 0 is the null package index and 1 is not, so Lambert1 and Skin have no material while
        // lambert2 has one.
        var none = new FPackageIndex(null, 0);
        var some = new FPackageIndex(null, 1);
        var materials = new[] { new MeshMaterialDto("Lambert1", none), new MeshMaterialDto("lambert2", some), new MeshMaterialDto("Skin", none) };
        var showdown = new MeshExportRules(EGame.GAME_TheShowdownEscape8Bit, materials);
        var other = new MeshExportRules(EGame.GAME_UE5_3, materials);
        MeshSectionDto Section(int slot, bool disabled = false) => new(slot, 0, 1, disabled);

        // Under showdown, slot 0 (Lambert1, null material) is dropped, while slot 1 (lambert2,
        // which has one), slot 2 (Skin) and slot 7, past the three materials, are kept.
        Assert.Equal([false, true, true, true], new[] { Section(0), Section(1), Section(2), Section(7) }.Select(s => showdown.ShouldExportSection(s, Options())));
        // The same slot 0 is kept for any other game.
        Assert.True(other.ShouldExportSection(Section(0), Options()));
        Assert.False(other.ShouldExportSection(Section(2, disabled: true), Options()));
        // A disabled section is dropped unless includeDisabled is set.
        Assert.True(other.ShouldExportSection(Section(2, disabled: true), Options(includeDisabled: true)));
        // includeDisabled also keeps the slot that showdown would otherwise drop.
        Assert.True(showdown.ShouldExportSection(Section(0), Options(includeDisabled: true)));
        // Rules for showdown turn off the diffuse colour, while rules built with a null game keep
        // it.
        Assert.Equal((false, true), (showdown.UseDiffuseColor, new MeshExportRules(null).UseDiffuseColor));
    }

    [Fact]
    public async Task DiffuseTextureIsLeftOutUnderTheShowdownEscape()
    {
        var session = new ExportSession();
        session.Add(Load<UObject>(Mount(EGame.GAME_TheShowdownEscape8Bit), "Meshes/SK_Soldier"));
        var outDir = Support.TempDir();

        await session.RunAsync(outDir, Options());

        var body = ModelRoot.Load(Path.Combine(outDir, "Game/Characters/Soldier/Meshes/SK_Soldier.glb")).LogicalMeshes.Single().Primitives[0].Material;
        // Under that game the body material loses its base colour texture but keeps its normal
        // texture.
        Assert.Null(body.FindChannel("BaseColor")!.Value.Texture);
        Assert.NotNull(body.FindChannel("Normal")!.Value.Texture);
    }

    [Fact]
    public void OneBuilderPerLoadedMaterialElseAFreshPlainOne()
    {
        var provider = Mount();
        // Owner is the package holding the material instance, and index 1 refers to that package's
        // first export.
        var body = Load<UObject>(provider, "Materials/MI_Soldier_Body").Owner!;
        var slot = new MeshMaterialDto("Body", new FPackageIndex(body, 1));
        var exporter = new GltfMaterialExporter(Options(), new ExportSession());

        // A slot that resolves to a loaded material gets the same builder back whatever its slot
        // name or the name argument.
        Assert.Same(exporter.Build(slot, "a"), exporter.Build(slot with { SlotName = "Other" }, "b"));
        var missing = new MeshMaterialDto("Missing", new FPackageIndex(body, 9));
        // An index that loads no material gets a new builder on every call, named after the slot
        // rather than the name argument.
        Assert.NotSame(exporter.Build(missing, "c"), exporter.Build(missing, "c"));
        Assert.Equal("Missing", exporter.Build(missing, "c").Name);
        // With no slot at all, the name argument names the builder.
        Assert.Equal("fallback", exporter.Build(null, "fallback").Name);
        // With exportMaterials off even a real material gives a plain builder: no images, metallic
        // 0 and roughness 1.
        var plain = new GltfMaterialExporter(Options(exportMaterials: false), new ExportSession()).Build(slot, "x");
        Assert.Empty(plain.Images);
        Assert.Equal((0f, 1f), (plain.Metallic, plain.Roughness));
    }

    [Fact]
    public void MaterialParametersAreConvertedOncePerDepth()
    {
        var provider = Mount();
        var instance = Load<UMaterialInterface>(provider, "Materials/MI_Soldier_Body");
        var cache = new ExportSessionCache();

        var full = cache.ResolveMaterial(instance, EMaterialDepth.Full);
        // Results are cached per material and depth, so a second Full lookup returns the same
        // object.
        Assert.Same(full, cache.ResolveMaterial(instance, EMaterialDepth.Full));
        // The Full result holds the very texture object that the parent M_Soldier_Base's Full
        // parameters hold, so the lookup goes through the parent.
        Assert.Same(cache.ReadParameters(Load<UMaterialInterface>(provider, "Materials/M_Soldier_Base"), EMaterialDepth.Full).Textures["BaseColor"], full.BaseColorTexture);
        var own = cache.ResolveMaterial(instance, EMaterialDepth.Self);
        Assert.NotSame(full, own);
        // Self reads only the instance itself, which has no base colour texture and no metallic
        // value; 0.2 and 0.4 come only with Full.
        Assert.Null(own.BaseColorTexture);
        Assert.Equal((0.2f, 0.4f, 0f), (full.Metallic, full.Roughness, own.Metallic));
    }

    [Fact]
    public void TexturePathCacheDropsADeletedFile()
    {
        var texture = Load<UTexture>(Mount(), "Textures/T_Soldier_D");
        var cache = new ExportSessionCache();
        var file = Path.Combine(Support.TempDir(), "t.png");
        File.WriteAllText(file, "png");

        cache.CacheTexturePath(texture, file);
        Assert.Equal(file, cache.GetTexturePath(texture));
        File.Delete(file);
        // GetTexturePath checks that the cached file still exists and gives null once it has been
        // deleted.
        Assert.Null(cache.GetTexturePath(texture));
    }
}
