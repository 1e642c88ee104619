/*
 * Turns each texture entry of a species description into resized, opaque PNG maps and records the
 * results in a manifest. Run drives the work: for every slot it resolves file paths with Src and
 * runs each loaded image through Opaque, an optional FlipGreen, and Shrink before saving. LoadGray
 * is used only when the ORM map is built from separate roughness, metallic and ao files. All
 * per-slot problems go into one shared warnings list, which is written into the manifest and
 * echoed to the console after every slot has been handled.
 */
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

/// <summary>
/// Prepares a Unity-ready texture set from the source textures named under "source.textures" in a species.json.
/// Per slot the albedo, normal and ORM maps are made opaque, shrunk to source.maxTextureSize (default 2048) and
/// saved as
///   T_{Species}_{Slot}_BC.png, _N.png and _ORM.png, plus a manifest.json listing the slots and warnings.
///
/// ORM packing: R is ambient occlusion, G is roughness, B is metallic. The source is an orm map taken as is, a
/// MetallicSmoothness map (roughness = 1 - smoothness), or separate roughness, metallic and ao maps. Missing
/// channels fall back to AO 255, roughness 0.6, metallic 0. Normals of a slot with a MetallicSmoothness map and
/// no orm map get their green channel flipped.
/// Exit codes: 0 ok, 2 species.json missing, 3 no slot could be prepared.
/// </summary>
internal static class TexturePrep
{
    /// <summary>
    /// Returns the process exit code. Errors in reading or parsing species.json, or in reading its
    /// name, are not caught here. Only the work done for each slot is inside a try.
    /// </summary>
    public static int Run(string speciesJson, string sourceDir, string outDir)
    {
        if (!File.Exists(speciesJson))
        {
            Console.Error.WriteLine($"species.json not found: {speciesJson}");
            return 2;
        }
        using var doc = JsonDocument.Parse(File.ReadAllText(speciesJson));
        var root = doc.RootElement;
        var name = root.GetProperty("name").GetString() ?? "species";
        // Only the first character is upper-cased, so "wolf" becomes "Wolf" in every output file
        // name. This line needs at least one character in the name.
        var species = char.ToUpperInvariant(name[0]) + name[1..];
        var maxSize = 2048;
        // The 2048 default stays in place when maxTextureSize is absent, is not an Int32, or is
        // zero or negative.
        if (root.TryGetProperty("source", out var source) && source.TryGetProperty("maxTextureSize", out var mtx) &&
            mtx.TryGetInt32(out var mtxValue) && mtxValue > 0)
            maxSize = mtxValue;
        Directory.CreateDirectory(outDir);

        var slots = new List<object>();
        var warnings = new List<string>();
        var prepared = 0;
        if (!root.TryGetProperty("source", out source) || !source.TryGetProperty("textures", out var textures) ||
            textures.ValueKind != JsonValueKind.Array)
        {
            warnings.Add("source.textures missing, no textures prepared");
            // A default JsonElement has ValueKind Undefined, so the array check below skips the
            // loop and only the manifest is written.
            textures = default;
        }
        if (textures.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in textures.EnumerateArray())
            {
                var slot = entry.TryGetProperty("slot", out var sl) ? sl.GetString() ?? "" : "";
                if (slot.Length == 0) { warnings.Add("texture entry without slot skipped"); continue; }
                // Characters other than letters, digits and underscores are dropped from file
                // names, so "Arm-L" gives "ArmL". The manifest keeps the raw slot text.
                var slotClean = new string(slot.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                var record = new Dictionary<string, object?> { ["slot"] = slot };
                try
                {
                    var albedo = Src("albedo", sourceDir, entry);
                    // When the albedo key is absent, the map is skipped without a warning. When
                    // the file is missing, a warning is added but the slot still continues.
                    if (albedo != null && File.Exists(albedo))
                    {
                        var outBc = $"T_{species}_{slotClean}_BC.png";
                        using var img = Image.Load<Rgba32>(albedo);
                        Opaque(img);
                        Shrink(img, maxSize);
                        img.SaveAsPng(Path.Combine(outDir, outBc));
                        record["albedo"] = outBc;
                        Console.WriteLine($"{slot}: albedo {img.Width}x{img.Height} -> {outBc}");
                    }
                    else if (albedo != null) warnings.Add($"{slot}: albedo file missing: {albedo}");

                    var normal = Src("normal", sourceDir, entry);
                    // Only the presence of the keys is checked here, not whether the files exist.
                    // A metallicSmoothness key with a missing file still flips the normal.
                    var normalFlip = Src("metallicSmoothness", sourceDir, entry) != null && Src("orm", sourceDir, entry) == null;
                    if (normal != null && File.Exists(normal))
                    {
                        var outN = $"T_{species}_{slotClean}_N.png";
                        using var img = Image.Load<Rgba32>(normal);
                        Opaque(img);
                        if (normalFlip) FlipGreen(img);
                        Shrink(img, maxSize);
                        img.SaveAsPng(Path.Combine(outDir, outN));
                        record["normal"] = outN;
                        Console.WriteLine($"{slot}: normal {img.Width}x{img.Height}{(normalFlip ? " (green flipped, Unity convention)" : "")} -> {outN}");
                    }
                    else if (normal != null) warnings.Add($"{slot}: normal file missing: {normal}");

                    var outOrm = $"T_{species}_{slotClean}_ORM.png";
                    Image<Rgba32>? packed = null;
                    var ormPath = Src("orm", sourceDir, entry);
                    var msPath = Src("metallicSmoothness", sourceDir, entry);
                    string how;
                    if (ormPath != null && File.Exists(ormPath))
                    {
                        packed = Image.Load<Rgba32>(ormPath);
                        Opaque(packed);
                        how = "orm as is";
                    }
                    else if (msPath != null && File.Exists(msPath))
                    {
                        packed = Image.Load<Rgba32>(msPath);
                        // Unity's MetallicSmoothness layout holds metallic in R and smoothness in
                        // A. A pixel with R=200 and A=230 becomes (255, 25, 200, 255). Setting
                        // alpha here replaces the Opaque call.
                        packed.ProcessPixelRows(acc =>
                        {
                            for (var y = 0; y < acc.Height; y++)
                            {
                                var row = acc.GetRowSpan(y);
                                for (var x = 0; x < row.Length; x++)
                                {
                                    var p = row[x];
                                    row[x] = new Rgba32(255, (byte)(255 - p.A), p.R, 255);
                                }
                            }
                        });
                        how = "from MetallicSmoothness (roughness = 1 - smoothness)";
                    }
                    else
                    {
                        using Image<Rgba32>? rough = LoadGray(Src("roughness", sourceDir, entry), warnings, slot, "roughness");
                        using Image<Rgba32>? metal = LoadGray(Src("metallic", sourceDir, entry), warnings, slot, "metallic");
                        using Image<Rgba32>? ao = LoadGray(Src("ao", sourceDir, entry), warnings, slot, "ao");
                        // Any one of the three maps is enough for this branch. Channels whose map
                        // is missing or absent take the defaults written below.
                        if (rough != null || metal != null || ao != null)
                        {
                            // All maps are resized to the largest width and the largest height
                            // found. A 1024 roughness map next to a 2048 ao map is stretched to
                            // 2048 so that the pixel lookups by [x, y] stay in range.
                            var w = new[] { rough?.Width ?? 0, metal?.Width ?? 0, ao?.Width ?? 0 }.Max();
                            var h = new[] { rough?.Height ?? 0, metal?.Height ?? 0, ao?.Height ?? 0 }.Max();
                            foreach (var m in new[] { rough, metal, ao })
                                if (m != null && (m.Width != w || m.Height != h)) m.Mutate(x => x.Resize(w, h));
                            packed = new Image<Rgba32>(w, h);
                            // Only the R channel of each grayscale map is read. 153 is 0.6 times
                            // 255, which is the roughness fallback.
                            packed.ProcessPixelRows(acc =>
                            {
                                for (var y = 0; y < acc.Height; y++)
                                {
                                    var row = acc.GetRowSpan(y);
                                    for (var x = 0; x < row.Length; x++)
                                        row[x] = new Rgba32(ao?[x, y].R ?? 255, rough?[x, y].R ?? (byte)153, metal?[x, y].R ?? 0, 255);
                                }
                            });
                            how = $"packed from {(ao != null ? "ao " : "")}{(rough != null ? "roughness " : "")}{(metal != null ? "metallic" : "")}".Trim();
                            rough?.Dispose(); metal?.Dispose(); ao?.Dispose();
                        }
                        else
                        {
                            // A 4x4 image is enough for a constant value. Shrink leaves it
                            // unchanged.
                            packed = new Image<Rgba32>(4, 4, new Rgba32(255, 153, 0, 255));
                            how = "flat default (roughness 0.6, metallic 0)";
                        }
                    }
                    // Every branch above assigns packed, so it is non-null here; the using releases it
                    // even when resizing or saving throws.
                    using var packedImage = packed!;
                    Shrink(packed!, maxSize);
                    packed!.SaveAsPng(Path.Combine(outDir, outOrm));
                    record["orm"] = outOrm;
                    Console.WriteLine($"{slot}: orm {packed.Width}x{packed.Height} {how} -> {outOrm}");

                    // Only the key is checked. The emissive file itself is never opened.
                    if (Src("emissive", sourceDir, entry) != null)
                        warnings.Add($"{slot}: emissive texture ignored, the master material has no emissive input");
                    prepared++;
                }
                catch (Exception ex) { warnings.Add($"{slot}: {ex.Message}"); }
                // The record is added even after an exception. It then holds the slot plus
                // whatever maps were already written, while prepared is not incremented.
                slots.Add(record);
            }
        }
        // The anonymous type's property names become the manifest's JSON keys exactly as written
        // here.
        var report = new { modelZipVersion = 1, species = name, maxTextureSize = maxSize, slots, warnings };
        File.WriteAllText(Path.Combine(outDir, "manifest.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        foreach (var w in warnings) Console.WriteLine($"  warning: {w}");
        Console.WriteLine($"done {slots.Count} slots, {warnings.Count} warnings");
        // A slot counts as prepared once all its maps were written, so 3 is returned when every
        // entry was skipped or failed.
        return prepared > 0 ? 0 : 3;
    }

    /// <summary>
    /// An absent key (a null path) gives null silently. A path to a file that doesn't exist gives
    /// null plus a warning naming the channel.
    /// </summary>
    private static Image<Rgba32>? LoadGray(string? path, List<string> warnings, string slot, string what)
    {
        if (path == null) return null;
        if (!File.Exists(path)) { warnings.Add($"{slot}: {what} file missing: {path}"); return null; }
        return Image.Load<Rgba32>(path);
    }

    /// <summary>
    /// Only alpha is overwritten. RGB values stay as loaded, including any colour stored under
    /// transparent pixels.
    /// </summary>
    private static void Opaque(Image<Rgba32> img) => img.ProcessPixelRows(acc =>
    {
        for (var y = 0; y < acc.Height; y++)
        {
            var row = acc.GetRowSpan(y);
            for (var x = 0; x < row.Length; x++) row[x].A = 255;
        }
    });

    /// <summary>
    /// Inverts green, so 0 becomes 255 and 128 becomes 127. This switches the normal's Y direction
    /// between the two tangent-space conventions.
    /// </summary>
    private static void FlipGreen(Image<Rgba32> img) => img.ProcessPixelRows(acc =>
    {
        for (var y = 0; y < acc.Height; y++)
        {
            var row = acc.GetRowSpan(y);
            for (var x = 0; x < row.Length; x++) row[x].G = (byte)(255 - row[x].G);
        }
    });

    /// <summary>
    /// Only shrinks, never enlarges. The aspect ratio is kept: 4096x2048 with a limit of 2048 gives
    /// scale 0.5 and a size of 2048x1024.
    /// </summary>
    private static void Shrink(Image<Rgba32> img, int maxSize)
    {
        if (img.Width <= maxSize && img.Height <= maxSize) return;
        var scale = Math.Min((double)maxSize / img.Width, (double)maxSize / img.Height);
        // The floor of 1 keeps very thin images valid. For example, 8192x1 at 2048 would round its
        // height to 0 without it.
        int w = Math.Max(1, (int)Math.Round(img.Width * scale)), h = Math.Max(1, (int)Math.Round(img.Height * scale));
        img.Mutate(x => x.Resize(w, h, KnownResamplers.Lanczos3));
    }

    /// <summary>
    /// Returns null unless the key holds a JSON string. Forward slashes are converted to the
    /// platform separator. The file's existence is not checked. Path.Combine returns the value
    /// alone when it is already a rooted path.
    /// </summary>
    private static string? Src(string key, string dir, JsonElement entry) =>
        entry.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
            ? Path.Combine(dir, p.GetString()!.Replace('/', Path.DirectorySeparatorChar))
            : null;
}
