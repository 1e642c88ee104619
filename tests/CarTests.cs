/*
 * Runs the acr_export "car" command on sample pak folders and checks what it leaves behind: the
 * mesh.json layout, the mesh.bin buffer whose byte offsets that layout gives, the thumb.png
 * thumbnail and the lines printed to stderr. Car runs the command into a fresh temporary folder
 * and gathers every output, leaving an empty or default value for any file that was not written.
 * Piece, Floats and Indices then pull one named part's data out of the buffer. Later tests copy a
 * sample, patch bytes in one asset and run again, or call CarCommand.FindCar, AcrMesh and
 * UiTexture directly on built or patched bytes.
 */
using System.Text;
using System.Text.Json;
using acr_export;
using SixLabors.ImageSharp;
using Xunit;

public class CarTests
{
    const string Folder = "pakchunk0/acr/Content/Vehicles/Rally/SkodaFabiaRS/";
    const string Icons = "pakchunk0/acr/Content/Data/UITextures/Cars/";

    /// <summary>
    /// When mesh.json is missing, the Json slot holds a default JsonElement on which any
    /// GetProperty throws, so failure tests read only Code and Err.
    /// </summary>
    static (int Code, string Err, JsonElement Json, byte[] Bin, string Out) Car(string paks, string name = "SkodaFabiaRS")
    {
        var outDir = Support.TempDir();
        var (code, _, err) = Support.Start(typeof(CarCommand).Assembly, "car", paks, name, outDir);
        var json = File.Exists(Path.Combine(outDir, "mesh.json"))
            ? JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "mesh.json"))).RootElement : default;
        var bin = File.Exists(Path.Combine(outDir, "mesh.bin")) ? File.ReadAllBytes(Path.Combine(outDir, "mesh.bin")) : [];
        return (code, err, json, bin, outDir);
    }

    /// <summary>
    /// Takes the first mesh whose "part" matches and throws when none does, so a part the command
    /// left out fails the test at this point.
    /// </summary>
    static JsonElement Piece(JsonElement json, string part) => json.GetProperty("meshes").EnumerateArray().First(m => m.GetProperty("part").GetString() == part);

    /// <summary>
    /// The piece's key holds a byte offset into mesh.bin, and count floats of four bytes each are
    /// copied from there in machine byte order; "pos" with count 3 is one X, Y, Z position.
    /// </summary>
    static float[] Floats(byte[] bin, JsonElement piece, string key, int count)
    {
        var r = new float[count];
        Buffer.BlockCopy(bin, piece.GetProperty(key).GetInt32(), r, 0, count * 4);
        return r;
    }

    /// <summary>
    /// "nidx" is the number of indices and "idx" their byte offset; each index is a 32-bit unsigned
    /// value, so 36 indices span 144 bytes.
    /// </summary>
    static uint[] Indices(byte[] bin, JsonElement piece)
    {
        var r = new uint[piece.GetProperty("nidx").GetInt32()];
        Buffer.BlockCopy(bin, piece.GetProperty("idx").GetInt32(), r, 0, r.Length * 4);
        return r;
    }

    [Fact]
    public void CarWritesBodyExtrasWheelsWindowAndThumbnail()
    {
        var (code, err, json, bin, outDir) = Car(Support.Sample("car"));

        Assert.Equal(0, code);
        var meshes = json.GetProperty("meshes").EnumerateArray().ToList();
        // The body keeps exactly its two slots, paint before glass.
        Assert.Equal(["MI_Body_Paint", "MI_Body_Glass"], meshes.Where(m => m.GetProperty("part").GetString() == "Body").Select(m => m.GetProperty("slot").GetString()));
        // Four wheels, each with a rim, a tire, a disc and a caliper, give the 16 pieces.
        Assert.Equal(16, meshes.Count(m => m.GetProperty("kind").GetString() is "rim" or "tire" or "disc" or "caliper"));
        Assert.Contains(meshes, m => m.GetProperty("kind").GetString() == "window");
        // the spoiler sits on Root_Spoiler (-190, 0, 130), in metres with Y up
        Assert.Equal([-1.9f, 1.3f, 0f], Floats(bin, Piece(json, "Spoiler"), "pos", 3));
        // the rim is on its own bone, 1 cm from the tire; the right-hand one is mirrored onto EXT_FR_Rim
        Assert.Equal([1.31f, 0.35f, -0.75f], Floats(bin, Piece(json, "RimFL"), "pos", 3));
        // Six floats are read so that element 3, the X of the second position, can be compared
        // with 1.22 to three decimals.
        Assert.Equal(1.22f, Floats(bin, Piece(json, "RimFR"), "pos", 6)[3], 3);
        var left = Indices(bin, Piece(json, "RimFL"));
        var right = Indices(bin, Piece(json, "RimFR"));
        // Every mirrored triangle lists the left rim's indices with the last two swapped, which
        // reverses the winding so the faces keep their facing after the mirror.
        for (var t = 0; t < left.Length; t += 3)
            Assert.Equal([left[t], left[t + 2], left[t + 1]], right[t..(t + 3)]);
        using var thumb = Image.Load(Path.Combine(outDir, "thumb.png"));
        Assert.Equal((640, 13), (thumb.Width, thumb.Height));
        // The log names the chosen texture by its path from the acr folder, without the pakchunk0
        // prefix.
        Assert.Contains("miniatura acr/Content/Data/UITextures/Cars/T_SkodaFabia.uasset", err);
    }

    [Fact]
    public void NoCarFolderExitsFour()
    {
        // An empty folder holds no car, which gives exit code 4 along with the not-found message.
        var (code, err, _, _, _) = Car(Support.TempDir());
        Assert.Equal(4, code);
        Assert.Contains("coche no encontrado", err);
    }

    [Fact]
    public void FindCarChoosesByAffinity()
    {
        var paks = Support.TempDir();
        foreach (var car in new[] { "Rally/SkodaFabia", "Rally/SkodaFabiaRS", "WRC/Golf" })
        {
            // An empty SK_Body.uasset under Deformable is enough for FindCar to list the folder as
            // a car.
            Directory.CreateDirectory(Path.Combine(paks, "c/acr/Content/Vehicles", car, "Deformable"));
            File.WriteAllBytes(Path.Combine(paks, "c/acr/Content/Vehicles", car, "Deformable/SK_Body.uasset"), []);
        }
        var provider = Support.Mount(paks);

        // Case, spaces and the hyphen do not stop a match: "skoda fabia-RS" picks SkodaFabiaRS,
        // "Skoda Fabia" picks SkodaFabia over the longer name, and "golf gti" still finds Golf
        // although "gti" matches nothing.
        Assert.Equal("SkodaFabiaRS", CarCommand.FindCar(provider, "skoda fabia-RS")!.Value.name);
        Assert.Equal("SkodaFabia", CarCommand.FindCar(provider, "Skoda Fabia")!.Value.name);
        Assert.Equal("Golf", CarCommand.FindCar(provider, "golf gti")!.Value.name);
    }

    [Fact]
    public void ThumbnailFromTheKeyTableElseSixCharacterPrefix()
    {
        var paks = Support.CopyOf(Support.Sample("car"));
        var thumb = Path.Combine(paks, Icons, "T_SkodaFabia.uasset");
        // the table's key wins over a name that shares a longer prefix
        File.Copy(thumb, Path.Combine(paks, Icons, "T_SkodaFabiaRS2.uasset"));
        // T_SkodaFabiaRS2 shares all of SkodaFabiaRS with the car, yet T_SkodaFabia from the table
        // is still chosen.
        Assert.Contains("miniatura acr/Content/Data/UITextures/Cars/T_SkodaFabia.uasset", Car(paks).Err);

        File.Delete(thumb);
        File.Delete(Path.Combine(paks, Icons, "T_SkodaFabiaRS2.uasset"));
        // With the table's texture gone only the name prefix is left: SkodaF, the first six
        // characters of SkodaFabiaRS, matches T_SkodaF, while T_Skodax shares only five.
        File.Copy(Path.Combine(Support.Sample("car"), Icons, "T_SkodaFabia.uasset"), Path.Combine(paks, Icons, "T_Skodax.uasset"));
        File.Copy(Path.Combine(Support.Sample("car"), Icons, "T_SkodaFabia.uasset"), Path.Combine(paks, Icons, "T_SkodaF.uasset"));
        Assert.Contains("miniatura acr/Content/Data/UITextures/Cars/T_SkodaF.uasset", Car(paks).Err);

        File.Delete(Path.Combine(paks, Icons, "T_SkodaF.uasset"));
        // Once T_SkodaF is gone only T_Skodax remains, and five shared characters are too few; the
        // export still ends with code 0 but writes no thumb.png.
        var (code, err, _, _, outDir) = Car(paks);
        Assert.Equal(0, code);
        Assert.Contains("sin miniatura del juego (no hay DA_ con imagen)", err);
        Assert.False(File.Exists(Path.Combine(outDir, "thumb.png")));
    }

    [Fact]
    public void RimAndDiscFallBackToTheTireBoneWhenTooFar()
    {
        var paks = Support.CopyOf(Support.Sample("car"));
        var susp = Path.Combine(paks, Folder, "Animated/S_Suspension.uasset");
        // The suspension asset stores bone coordinates as 8-byte doubles, so the bytes of 131.0
        // find the rim's X and Patch swaps in the new value.
        var bytes = File.ReadAllBytes(susp);
        // rim FL at x 131 → 134 (4.1 cm from the tire), disc FL at x 133 → 140 (11.2 cm, kept)
        bytes = Support.Patch(bytes, BitConverter.GetBytes(131.0), BitConverter.GetBytes(134.0));
        File.WriteAllBytes(susp, Support.Patch(bytes, BitConverter.GetBytes(133.0), BitConverter.GetBytes(140.0)));
        var (_, _, json, bin, _) = Car(paks);
        // At 4.1 cm the rim is too far and takes the tire bone's position, while the disc at 11.2
        // cm keeps its own bone at x 140.
        Assert.Equal([1.3f, 0.35f, -0.74f], Floats(bin, Piece(json, "RimFL"), "pos", 3));
        Assert.Equal([1.4f, 0.35f, -0.69f], Floats(bin, Piece(json, "DiscFL"), "pos", 3));

        // disc FL at x 145: 15.8 cm from the tire
        File.WriteAllBytes(susp, Support.Patch(File.ReadAllBytes(susp), BitConverter.GetBytes(140.0), BitConverter.GetBytes(145.0)));
        (_, _, json, bin, _) = Car(paks);
        // At 15.8 cm the disc falls back too, onto the same tire position as the rim, so the
        // disc's limit lies between 11.2 and 15.8 cm and the rim's is below 4.1 cm.
        Assert.Equal([1.3f, 0.35f, -0.74f], Floats(bin, Piece(json, "DiscFL"), "pos", 3));
    }

    [Fact]
    public void NamesReadLatin1AndUtf16()
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes(2u));
        b.AddRange(new byte[4]);
        b.AddRange(BitConverter.GetBytes(0xC1640000ul));
        b.AddRange(new byte[16]);
        b.AddRange(new byte[] { 0, 4, 0xFF, 0xFD });   // 4 Latin-1 bytes, then -3: 3 UTF-16 characters
        // Both lengths come before both strings; read as big-endian signed 16-bit values, 00 04 is
        // 4 and FF FD is -3, and a negative length counts UTF-16 characters, so "Ω_x" takes 6
        // bytes.
        b.AddRange(Encoding.Latin1.GetBytes("Peñ1"));
        b.AddRange(Encoding.Unicode.GetBytes("Ω_x"));

        var (names, next) = AcrMesh.Names([.. b]);

        Assert.Equal(["Peñ1", "Ω_x"], names);
        // next points just past the last string, the whole buffer: 4 + 4 + 8 + 16 + 4 + 4 + 6 = 46
        // bytes.
        Assert.Equal(b.Count, next);
        // Sixty-four zero bytes give next 0, the offset it started from.
        Assert.Equal(0, AcrMesh.Names(new byte[64]).next);
    }

    [Fact]
    public void SkinnedSectionsMustCoverEveryIndex()
    {
        var body = File.ReadAllBytes(Path.Combine(Support.Sample("car"), Folder, "Deformable/SK_Body.uasset"));
        // Each section reads as (slot, first index, triangles): paint covers indices 0 to 29 with
        // 10 triangles and glass 30 to 35 with 2, together the 36 indices.
        Assert.Equal([(0, 0, 10), (1, 30, 2)], AcrMesh.Skeletal(body)!.Sections);

        // the glass section claims one triangle of two: the chain no longer covers the 36 indices
        var mesh = AcrMesh.Skeletal(Support.Patch(body, [5, 0, 1, 0, 30, 0, 0, 0, 2], [5, 0, 1, 0, 30, 0, 0, 0, 1]))!;
        // Glass starting at 30 with one triangle ends the chain at 33, short of 36, so the mesh
        // falls back to one section of all 12 triangles on slot 0 and keeps only the paint slot.
        Assert.Equal([(0, 0, 12)], mesh.Sections);
        Assert.Equal(["MI_Body_Paint"], mesh.Slots);
    }

    [Fact]
    public void ToPngTakesOnlyUncompressedB8G8R8A8()
    {
        var tex = File.ReadAllBytes(Path.Combine(Support.Sample("car"), Icons, "T_SkodaFabia.uasset"));
        var png = Path.Combine(Support.TempDir(), "t.png");

        // Renaming the pixel format alone is enough to refuse the texture, although its pixel
        // bytes are unchanged.
        Assert.False(UiTexture.ToPng(Support.Patch(tex, "PF_B8G8R8A8"u8.ToArray(), "PF_R8G8B8A8"u8.ToArray()), png, 640));
        Assert.False(UiTexture.ToPng(new byte[256], png, 640));
        // Neither refused call leaves a PNG file behind.
        Assert.False(File.Exists(png));
    }
}
