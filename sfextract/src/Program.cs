/*
 * Loads a folder of Unreal Engine .pak containers through CUE4Parse, decrypting them with AES keys
 * from a JSON file and reading unversioned properties through a .usmap mappings file, then exports
 * cosmetic definitions named on the command line. Run parses the arguments, finds or downloads the
 * Oodle library, mounts and keys the provider, and indexes definition packages by file name. It
 * then takes one of four branches: --probe prints property trees via Dump; --anim writes
 * .anim.json via ToJson, Expand and TransformJson; --variants writes variants.json plus exported
 * assets; the default writes parts.json plus exported assets. PartJson serves the last two
 * branches, queuing meshes and materials on an ExportSession whose RunAsync writes them once each
 * identifier has been walked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CUE4Parse.Compression;
using CUE4Parse.Encryption.Aes;
using CUE4Parse.FileProvider;
using CUE4Parse.MappingsProvider.Usmap;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Animation;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.SkeletalMesh;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.i18N;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.Objects.Engine.Animation;
using CUE4Parse.UE4.Objects.GameplayTags;
using CUE4Parse.UE4.Objects.UObject;
using CUE4Parse.UE4.Versions;
using CUE4Parse_Conversion;
using CUE4Parse_Conversion.Animations;
using CUE4Parse_Conversion.Options;
using CUE4Parse_Conversion.Writers.UEFormat.Enums;

// Headless exporter: every cosmetic definition (and its character parts), straight from this
// client's .pak files. The game ships unversioned properties, so nothing reads without a
// mappings file (.usmap).
return await Run(args);

// Exit codes: 2 for bad usage, 3 for missing mappings, 4 when no Oodle library is found, 1 when
// every identifier fails in the default branch, 0 otherwise. The mode flags are checked in the
// order probe, anim, variants, so if several are given the first one wins.
static async Task<int> Run(string[] args)
{
    // Returns the argument after the first occurrence of name, or dflt when the name is absent or
    // is the last argument; for "--out x", flag("--out") gives "x".
    var flag = (string name, string? dflt = null) =>
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : dflt;
    };

    // --probe ITEM... : load a few definitions and dump their properties (no export)
    // --variants ID...: resolve one item's variant network
    //                    (ItemVariants -> visibility/material/particle/appearance/pattern
    //                     option structs -> the parts and materials they reference)
    // --anim ID...    : export an ANIMATION (or a character's animset) as .anim.json:
    //                    reference skeleton + sequences + curves
    var takesValue = new HashSet<string>
        { "--paks", "--keys", "--usmap", "--out", "--game", "--oodle" };
    // Positional identifiers are every argument that is neither a mode flag, a value-taking
    // option, nor the value right after one; "--paks P --probe X Y" yields X and Y.
    var asFlag = new HashSet<string> { "--probe", "--variants", "--anim" };
    var ids = new List<string>();
    for (var i = 0; i < args.Length; i++)
    {
        // Skips the option's value so a directory or file name is never taken as an identifier.
        if (takesValue.Contains(args[i])) i++;
        else if (!asFlag.Contains(args[i])) ids.Add(args[i]);
    }

    var paks = flag("--paks");
    var keys = flag("--keys");
    var usmap = flag("--usmap");
    var outDir = flag("--out");
    // --usmap is not required here because the next check handles it, including the "-" form.
    if (paks is null || keys is null || outDir is null || ids.Count == 0)
    {
        Console.Error.WriteLine(
            "usage: sfextract --paks DIR --keys keys.json --usmap file.usmap --out DIR [--game GAME_UE5_3] ID...");
        return 2;
    }
    // "-" explicitly runs without mappings: no MappingsContainer is set below. A null or
    // nonexistent path exits with code 3.
    if (usmap != "-" && (usmap is null || !File.Exists(usmap)))
    {
        Console.Error.WriteLine(
            "mappings (.usmap) missing: 26.30 packages use unversioned properties, nothing can be read without them");
        return 3;
    }

    // Defaults to an "oodle" folder next to the executable; it is created so a downloaded library
    // has a place to be moved into.
    var oodleDir = flag("--oodle", Path.Combine(AppContext.BaseDirectory, "oodle"))!;
    Directory.CreateDirectory(oodleDir);
    // The first file matching oo2core*.dll is used, whatever its exact name.
    var oodle = Directory.GetFiles(oodleDir, "oo2core*.dll").FirstOrDefault();
    if (oodle is null)
    {
        string? got = null;
        // On success got holds the downloaded file's path; it is moved into oodleDir unless a file
        // of that name already exists there, in which case the existing file is used.
        if (OodleHelper.DownloadOodleDll(ref got))
        {
            var dest = Path.Combine(oodleDir, Path.GetFileName(got)!);
            if (!File.Exists(dest)) File.Move(got!, dest);
            oodle = dest;
        }
    }
    if (oodle is null)
    {
        Console.Error.WriteLine("could not get the Oodle dll");
        return 4;
    }
    // Must run before the provider reads any Oodle-compressed data.
    OodleHelper.Initialize(oodle);

    // Enum.Parse throws on a name that is not an EGame member, ending the program with an
    // unhandled exception.
    var game = Enum.Parse<EGame>(flag("--game", "GAME_UE5_3")!);
    // Only containers directly in the folder are mounted, not subfolders; the case-insensitive
    // comparer lets every later lookup by path ignore case.
    var provider = new DefaultFileProvider(paks, SearchOption.TopDirectoryOnly,
        new VersionContainer(game), StringComparer.OrdinalIgnoreCase);
    if (usmap != "-")
        provider.MappingsContainer = new FileUsmapTypeMappingsProvider(usmap!, StringComparer.OrdinalIgnoreCase);
    provider.Initialize();

    // Expects "mainKey" as a string and an optional "dynamicKeys" array of objects with "guid" and
    // "key".
    var keyNode = JsonNode.Parse(File.ReadAllText(keys))!;
    // The main key is submitted under a default-constructed FGuid.
    provider.SubmitKey(new FGuid(), new FAesKey(keyNode["mainKey"]!.GetValue<string>()));
    foreach (var k in keyNode["dynamicKeys"]?.AsArray() ?? [])
    {
        // A malformed or rejected dynamic key is dropped on its own, so one bad entry does not
        // stop the rest from being submitted.
        try { provider.SubmitKey(new FGuid(k!["guid"]!.GetValue<string>()),
                                 new FAesKey(k["key"]!.GetValue<string>())); }
        catch { }
    }
    // PostMount runs after all keys are in; containers still counted as unloaded are those whose
    // key was not supplied.
    provider.PostMount();
    Console.WriteLine(
        $"mounted {provider.MountedVfs.Count} containers, {provider.Files.Count} files " +
        $"({provider.UnloadedVfs.Count} still encrypted)");

    // definitions by identifier (everything under Cosmetics, plus the core character defs)
    var defs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Builds the identifier index: file name without extension mapped to full path, for .uasset
    // files under a Cosmetics or Characters folder whose names carry one of the two prefixes.
    foreach (var path in provider.Files.Keys)
    {
        if (!path.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase)) continue;
        if (path.IndexOf("/Cosmetics/", StringComparison.OrdinalIgnoreCase) < 0 &&
            path.IndexOf("/Characters/", StringComparison.OrdinalIgnoreCase) < 0) continue;
        var name = Path.GetFileNameWithoutExtension(path);
        // TryAdd keeps the first path met when the same name occurs in two folders, following the
        // provider's enumeration order.
        if (name.StartsWith("CID_", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Character_", StringComparison.OrdinalIgnoreCase))
            defs.TryAdd(name, path);
    }

    // dump a definition's properties (no export): for mappings work
    if (args.Contains("--probe"))
    {
        foreach (var id in ids)
        {
            // Falls back to any package in the provider whose file name matches, so probing also
            // works on assets outside the definition index.
            var found = defs.TryGetValue(id, out var p) ? p :
                provider.Files.Keys.FirstOrDefault(k =>
                    k.EndsWith("/" + id + ".uasset", StringComparison.OrdinalIgnoreCase));
            if (found is null) { Console.WriteLine($"{id}: not found"); continue; }
            // Strips the ".uasset" extension to get the package path the loader takes.
            var o = provider.LoadPackageObject(found[..^".uasset".Length]);
            // Depth 4 bounds how many object and struct levels are printed.
            Dump(o, "", 4);
        }
        return 0;
    }

    // animation / skeleton export: every export of the package, plus the animation
    // assets it references
    if (args.Contains("--anim"))
    {
        Directory.CreateDirectory(outDir);
        foreach (var id in ids)
        {
            // An identifier containing '/' is taken as a package path, cut at its first '.', so
            // "/Game/A/B.B" becomes "/Game/A/B"; otherwise the first package with a matching file
            // name is used.
            string? pkg = id.Contains('/') ? id.Split('.')[0] :
                provider.Files.Keys.FirstOrDefault(k =>
                    k.EndsWith("/" + id + ".uasset", StringComparison.OrdinalIgnoreCase)) is { } hit
                    ? hit[..^".uasset".Length] : null;
            if (pkg is null) { Console.WriteLine($"{id}: not found"); continue; }
            var o = new JsonObject { ["package"] = pkg };
            // Filled by ToJson with animation-type objects in the order they are first met; each
            // becomes one "anims" entry below.
            var objs = new List<UObject>();       // every referenced animation asset
            // Shared across all exports of the package so an object reached twice is expanded once
            // and reference cycles end.
            var objSeen = new HashSet<UObject>();
            var exports = new JsonArray();
            try
            {
                // ExportsLazy loads each export only on access, so one broken export is recorded
                // as a string and the rest still convert.
                foreach (var lz in provider.LoadPackage(pkg).ExportsLazy)
                {
                    UObject? e;
                    try { e = lz.Value; }
                    catch (Exception ex) { exports.Add("export failed: " + ex.Message); continue; }
                    if (e is null) continue;
                    exports.Add(ToJson(e, 6, objSeen, objs));
                }
            }
            catch (Exception ex) { o["error"] = ex.Message; }
            o["exports"] = exports;

            var anims = new JsonArray();
            for (var index = 0; index < objs.Count; index++)
            {
                var u = objs[index];
                var item = new JsonObject { ["type"] = u.ExportType, ["path"] = u.GetPathName() };
                try
                {
                    if (u is UAnimSequence sequence)      // a sequence: decode + skeleton
                    {
                        // ConvertAnims decodes the compressed sequence into per-track key arrays
                        // read below.
                        var set = sequence.ConvertAnims();
                        var sk = sequence.Skeleton.Load<USkeleton>()!;
                        var bones = new JsonArray();
                        var bind = new JsonArray();
                        var refs = sk.ReferenceSkeleton;
                        // Bones are written as [name, parentIndex] pairs and refPose holds the
                        // matching bind transforms in the same order, so index i in both lists is
                        // the same bone.
                        for (var i = 0; i < refs.FinalRefBoneInfo.Length; i++)
                        {
                            bones.Add(new JsonArray(refs.FinalRefBoneInfo[i].Name.Text,
                                                    refs.FinalRefBoneInfo[i].ParentIndex));
                            bind.Add(TransformJson(refs.FinalRefBonePose[i]));
                        }
                        item["skeleton"] = sk.GetPathName();
                        item["bones"] = bones;
                        item["refPose"] = bind;
                        item["additive"] = sequence.AdditiveAnimType.ToString();
                        var seqs = new JsonArray();
                        foreach (var s in set.Sequences)
                        {
                            var so = new JsonObject
                            {
                                ["name"] = s.Name,
                                ["frames"] = s.NumFrames,
                            };
                            var tracks = new JsonArray();
                            for (var i = 0; i < s.Tracks.Count; i++)
                            {
                                var t = s.Tracks[i];
                                var to = new JsonObject { ["bone"] = i };   // AnimSet TRACK index
                                // Each key list is capped at 64 entries: a track with 120 rotation
                                // keys writes only the first 64, while "frames" still reports the
                                // full frame count. The three lists can differ in length, for
                                // example a single position key beside many rotation keys.
                                var nq = Math.Min(t.KeyQuat.Length, 64);
                                var nk = Math.Min(t.KeyPos.Length, 64);
                                var ns = Math.Min(t.KeyScale.Length, 64);
                                var qs = new JsonArray();
                                for (var k = 0; k < nq; k++)
                                    qs.Add(new JsonArray(t.KeyQuat[k].X, t.KeyQuat[k].Y,
                                                         t.KeyQuat[k].Z, t.KeyQuat[k].W));
                                var ps = new JsonArray();
                                for (var k = 0; k < nk; k++)
                                    ps.Add(new JsonArray(t.KeyPos[k].X, t.KeyPos[k].Y, t.KeyPos[k].Z));
                                var ss = new JsonArray();
                                for (var k = 0; k < ns; k++)
                                    ss.Add(new JsonArray(t.KeyScale[k].X, t.KeyScale[k].Y, t.KeyScale[k].Z));
                                to["q"] = qs; to["p"] = ps; to["s"] = ss;
                                tracks.Add(to);
                            }
                            so["tracks"] = tracks;
                            seqs.Add(so);
                        }
                        item["sequences"] = seqs;
                        // curve names
                        var cvs = new JsonArray();
                        // Curve-name reading is allowed to fail; the entry then keeps an empty
                        // "curves" array.
                        try
                        {
                            foreach (var kv in sequence.CompressedCurveNames)
                                cvs.Add(kv.DisplayName.Text);
                        }
                        catch { }
                        item["curves"] = cvs;
                    }
                    else
                    {
                        // The entry's own asset is expanded; animation assets met inside it stay
                        // type-and-path strings.
                        item["props"] = Expand(u, 3,
                            new HashSet<UObject>(),
                            new List<UObject>());
                        // Pose assets get a second, deeper expansion (depth 5) that replaces the
                        // depth-3 result. Both use fresh sets and lists, so nothing found there is
                        // added to objs.
                        if (u.ExportType == "PoseAsset")
                            item["props"] = Expand(u, 5, new HashSet<UObject>(), new List<UObject>());
                    }
                }
                catch (Exception e) { item["error"] = e.Message; }
                anims.Add(item);
            }
            o["anims"] = anims;
            // The output is named after the last path segment, so two identifiers whose packages
            // share a leaf name write to the same file.
            var leaf = pkg.Split('/').Last();
            File.WriteAllText(Path.Combine(outDir, leaf + ".anim.json"),
                o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"{leaf}: {exports.Count} exports, {anims.Count} anim assets{(o["error"] is null ? "" : " " + o["error"])}");
        }
        return 0;
    }

    // Shared by the variants and default branches: glTF 2 meshes, DesktopMobile texture platform,
    // PNG textures and no file compression; the other positional arguments are kept as given.
    var opts = new ExportOptions(
        EMeshFormat.Gltf2, default, default, ETexturePlatform.DesktopMobile, ETextureFormat.Png,
        100, false, false, default, true, false, default,
        EFileCompressionFormat.None);

    // variants-network dump
    if (args.Contains("--variants"))
    {
        foreach (var id in ids)
        {
            // Each identifier gets its own folder under outDir, where RunAsync writes the queued
            // assets and variants.json is saved.
            var outPath = Path.Combine(outDir, id);
            var variants = new JsonObject { ["id"] = id };
            var channels = new JsonArray();
            var missing = new JsonArray();
            variants["channels"] = channels;
            variants["missing"] = missing;
            try
            {
                // Only the definition index is searched here; there is no file-name fallback as in
                // probe or anim.
                if (!defs.TryGetValue(id, out var p))
                    throw new Exception("definition not found");
                var o = provider.LoadPackageObject(p[..^".uasset".Length]);
                // Collects every mesh, material and texture met while walking the variants;
                // nothing is written until RunAsync.
                var session = new ExportSession();
                // the sub-objects sit under ItemVariants
                if (o.TryGetValue<UObject[]>(out var vs, "ItemVariants"))
                {
                    foreach (var v in vs.Where(x => x is not null))
                    {
                        var ch = new JsonObject
                        {
                            ["class"] = v.ExportType,
                            ["tag"] = Tag(v, "VariantChannelTag"),
                            ["name"] = LocalizedText(v, "VariantChannelName"),
                        };
                        var optArr = new JsonArray();
                        ch["options"] = optArr;
                        // The five option arrays are tried in turn. "kind" is overwritten by each
                        // array found, so if a channel carries two, it names the last while
                        // "options" holds entries from both.
                        foreach (var kind in new[]
                            { "PartOptions", "MaterialOptions", "ParticleOptions", "MeshOptions", "GenericPatternOptions" })
                        {
                            if (!v.TryGetValue<FStructFallback[]>(out var arr, kind)) continue;
                            ch["kind"] = kind;
                            foreach (var s in arr)
                            {
                                var entry = new JsonObject
                                {
                                    ["name"] = LocalizedText(s, "VariantName"),
                                    ["tag"] = Tag(s, "CustomizationVariantTag"),
                                    ["default"] = s.GetOrDefault<bool>("bIsDefault"),
                                    ["startUnlocked"] = s.GetOrDefault<bool>("bStartUnlocked"),
                                };
                                // Each referenced part is loaded and described by PartJson, which
                                // also queues its mesh and override materials on the session.
                                if (s.TryGetValue<FSoftObjectPath[]>(out var parts, "VariantParts"))
                                {
                                    var pa = new JsonArray();
                                    foreach (var pr in parts)
                                    {
                                        try { var part = pr.Load();
                                            if (part != null) pa.Add(PartJson(part, session, missing)); }
                                        catch (Exception e) { missing.Add($"{pr.AssetPathName}: {e.Message}"); }
                                    }
                                    entry["parts"] = pa;
                                }
                                if (s.TryGetValue<FStructFallback[]>(out var mats, "VariantMaterials"))
                                {
                                    var ma = new JsonArray();
                                    foreach (var mo in mats)
                                    {
                                        var m = new JsonObject
                                        {
                                            ["index"] = mo.GetOrDefault<int>("MaterialOverrideIndex"),
                                        };
                                        // The swapped-out material is recorded by path only; only
                                        // the replacement below is loaded and queued for export.
                                        if (mo.TryGetValue<FSoftObjectPath>(out var old, "MaterialToSwap"))
                                            m["swap"] = old.AssetPathName.Text;
                                        if (mo.TryGetValue<FSoftObjectPath>(out var rep, "OverrideMaterial"))
                                        {
                                            m["material"] = rep.AssetPathName.Text;
                                            try { var mat = rep.Load();
                                                if (mat != null) session.Add(mat); }
                                            catch (Exception e) { missing.Add($"material {rep.AssetPathName}: {e.Message}"); }
                                        }
                                        ma.Add(m);
                                    }
                                    entry["materials"] = ma;
                                }
                                if (s.TryGetValue<FStructFallback[]>(out var mps, "VariantMaterialParams"))
                                {
                                    var paramArr = new JsonArray();
                                    foreach (var m in mps)
                                    {
                                        var r = new JsonObject();
                                        if (m.TryGetValue<FSoftObjectPath>(out var target, "MaterialToAlter"))
                                            r["material"] = target.AssetPathName.Text;
                                        var col = new JsonObject();
                                        var tex = new JsonObject();
                                        var flt = new JsonObject();
                                        // Colours are keyed by parameter name as [R, G, B, A]; a
                                        // repeated name keeps the last value.
                                        if (m.TryGetValue<FStructFallback[]>(out var cs, "ColorParams"))
                                            foreach (var c in cs)
                                            {
                                                var pn = c.GetOrDefault<FName>("ParamName").Text;
                                                if (c.TryGetValue<FLinearColor>(out var cv, "Value"))
                                                    col[pn] = new JsonArray { cv.R, cv.G, cv.B, cv.A };
                                            }
                                        if (m.TryGetValue<FStructFallback[]>(out var ts, "TextureParams"))
                                            foreach (var t in ts)
                                            {
                                                var pn = t.GetOrDefault<FName>("ParamName").Text;
                                                // Texture parameters are recorded by path, and the
                                                // texture is loaded so it is exported with the rest;
                                                // a load failure goes into missing.
                                                if (t.TryGetValue<FSoftObjectPath>(out var tp, "Value"))
                                                {
                                                    tex[pn] = tp.AssetPathName.Text;
                                                    try { var texo = tp.Load();
                                                        if (texo != null) session.Add(texo); }
                                                    catch (Exception e) { missing.Add($"texture {tp.AssetPathName}: {e.Message}"); }
                                                }
                                            }
                                        // A float parameter without a readable Value is written as
                                        // 0.
                                        if (m.TryGetValue<FStructFallback[]>(out var fs, "FloatParams"))
                                            foreach (var fsv in fs)
                                                flt[fsv.GetOrDefault<FName>("ParamName").Text] =
                                                    fsv.GetOrDefault<float>("Value");
                                        r["colors"] = col;
                                        r["textures"] = tex;
                                        r["floats"] = flt;
                                        paramArr.Add(r);
                                    }
                                    entry["params"] = paramArr;
                                }
                                optArr.Add(entry);
                            }
                        }
                        channels.Add(ch);
                    }
                }

                // Writes every queued asset and returns one result per object; failed ones are
                // appended to missing with their error.
                var written = await session.RunAsync(outPath, opts);
                foreach (var w in written)
                {
                    if (!w.Success)
                        missing.Add($"export {w.ObjectPath}: {w.Error?.Message}");
                }
            }
            catch (Exception e)
            {
                variants["error"] = e.Message;
            }
            // Created here as well because RunAsync may not have run or written anything.
            Directory.CreateDirectory(outPath);
            File.WriteAllText(Path.Combine(outPath, "variants.json"),
                variants.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"{id}: {channels.Count} style channels ({missing.Count} missing){(variants["error"] is null ? "" : " " + variants["error"])}");
        }
        // Variants mode returns 0 whatever failed; errors are only in the files and console lines.
        return 0;
    }

    // Default mode: one parts.json per identifier, counting identifiers that end with no loaded
    // mesh.
    var failures = 0;
    foreach (var id in ids)
    {
        var outPath = Path.Combine(outDir, id);
        var meta = new JsonObject { ["id"] = id, ["build"] = "26.30" };
        var parts = new JsonArray();
        var missing = new JsonArray();
        meta["parts"] = parts;
        meta["missing"] = missing;
        try
        {
            if (!defs.TryGetValue(id, out var defPath))
                throw new Exception("definition not found (encrypted chunk or removed)");
            var definition = provider.LoadPackageObject(defPath[..^".uasset".Length]);
            meta["definition"] = definition.GetPathName();

            // Part references are looked for in three layouts, in order: a soft-path array, an
            // object array converted to soft paths by path name, and a hero definition whose
            // specializations list the parts.
            var sources = new List<FSoftObjectPath>();
            if (definition.TryGetValue<FSoftObjectPath[]>(out var cp, "BaseCharacterParts"))
                sources.AddRange(cp);
            else if (definition.TryGetValue<UObject[]>(out var cpu, "BaseCharacterParts"))
                sources.AddRange(cpu.Where(o => o != null)
                    .Select(o => new FSoftObjectPath((FName)o.GetPathName(), "", null)));
            else
            {
                // hero cosmetics: the definition points at a hero whose Specializations
                // hold CharacterParts with the actual part definitions
                if (definition.TryGetValue<UObject>(out var hero, "HeroDefinition") &&
                    hero.TryGetValue<FSoftObjectPath[]>(out var specs, "Specializations"))
                    foreach (var spath in specs)
                    {
                        // A load exception here is not caught locally, so it ends this identifier
                        // in the outer catch.
                        var spec = spath.Load();
                        if (spec != null && spec.TryGetValue<FSoftObjectPath[]>(out var sp, "CharacterParts"))
                            sources.AddRange(sp);
                    }
            }
            // An empty source list fails the identifier before any export is attempted.
            if (sources.Count == 0) throw new Exception("no character parts on the definition");

            var session = new ExportSession();
            foreach (var src in sources)
            {
                UObject part;
                // A part that fails to load is noted in missing and skipped; the other parts still
                // export.
                try { part = src.Load()!; }
                catch (Exception ex) { missing.Add($"{src.AssetPathName}: {ex.Message}"); continue; }
                parts.Add(PartJson(part, session, missing));
            }

            var written = await session.RunAsync(outPath, opts);
            var files = new JsonArray();
            foreach (var w in written)
            {
                if (!w.Success)
                {
                    missing.Add($"export {w.ObjectPath}: {w.Error?.Message}");
                    // Setting SF_DEBUG to 1 prints the full exception, stack trace included, on
                    // standard error.
                    if (Environment.GetEnvironmentVariable("SF_DEBUG") == "1") Console.Error.WriteLine(w.Error);
                }
                else foreach (var f in w.DiskFilePaths)
                    files.Add(Path.GetRelativePath(outPath, f).Replace('\\', '/'));
            }
            meta["files"] = files;
            // True when at least one part has a "mesh" key, which PartJson sets only after the
            // mesh loaded; a mesh that later fails in RunAsync still counts.
            meta["ok"] = parts.Any(x => x!["mesh"] != null);
            if (!meta["ok"]!.GetValue<bool>()) failures++;
        }
        catch (Exception e)
        {
            meta["ok"] = false;
            meta["error"] = e.Message;
            failures++;
        }
        Directory.CreateDirectory(outPath);
        File.WriteAllText(Path.Combine(outPath, "parts.json"),
            meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"{id}: {(meta["ok"]!.GetValue<bool>() ? "ok" : "FAILED " + meta["error"])} ({parts.Count} parts, {missing.Count} missing)");
    }
    // Returns 1 only when every identifier failed; partial success exits with 0.
    return failures == ids.Count ? 1 : 0;
}

// Reads a tag name either from a plain gameplay tag or from a struct holding a TagName FName. Type
// mismatches that throw are swallowed, and the result is an empty string when neither form is
// readable.
static string Tag(IPropertyHolder o, string name)
{
    try
    {
        if (o.TryGetValue<FGameplayTag>(out var t, name)) return t.TagName.Text;
    }
    catch { }
    try
    {
        // structs that wrap the FName as `TagName`
        if (o.TryGetValue<FStructFallback>(out var s, name) && s.TryGetValue<FName>(out var fn, "TagName"))
            return fn.Text;
    }
    catch { }
    return "";
}

// Gives the text of an FText property, or an empty string when it is absent or cannot be read as
// FText.
static string LocalizedText(IPropertyHolder o, string name)
{
    try { if (o.TryGetValue<FText>(out var t, name)) return t.Text; } catch { }
    return "";
}

// dump a UObject's properties (scheme for mappings work)
static void Dump(object? v, string indent, int depth)
{
    // Only objects and structs use up depth; arrays keep the same depth and show their count and
    // at most 12 elements, and a resolved package reference is dumped at the caller's depth, so
    // following a reference costs no level.
    if (v is UObject u)
    {
        Console.WriteLine($"{indent}<{u.ExportType}> {u.Name}");
        if (depth <= 0) return;
        foreach (var p in u.Properties)
        {
            Console.Write(indent + "  " + p.Name.Text + " = ");
            Dump(p.Tag?.GenericValue, indent + "    ", depth - 1);
        }
    }
    else if (v is FStructFallback s)
    {
        Console.WriteLine("{struct}");
        if (depth <= 0) return;
        foreach (var p in s.Properties)
        {
            Console.Write(indent + "  " + p.Name.Text + " = ");
            Dump(p.Tag?.GenericValue, indent + "    ", depth - 1);
        }
    }
    else if (v is UScriptArray a)
    {
        Console.WriteLine($"[{a.Properties.Count}]");
        foreach (var e in a.Properties.Take(12))
        {
            Console.Write(indent + "  - ");
            Dump(e.GenericValue, indent + "    ", depth);
        }
    }
    else if (v is FPackageIndex pi && !pi.IsNull)
    {
        var loaded = pi.ResolvedObject?.Load();
        if (loaded != null) Dump(loaded, indent, depth);
        else Console.WriteLine(pi.ToString());
    }
    else if (v is UScriptStruct us)
    {
        // Unwraps the struct through a reflected StructType property and dumps that value, falling
        // back to the wrapper's own text.
        Dump(us.GetType().GetProperty("StructType")?.GetValue(us) ?? us.ToString(), indent, depth);
    }
    else
        Console.WriteLine(v?.ToString());
}

// full recursive conversion for "props" dumps
static JsonNode? ToJson(object? v, int depth, HashSet<UObject> seen, List<UObject> found)
{
    // Depth drops only through struct fields and object expansion; arrays, maps and references
    // keep it. An object already in seen, or met at depth zero, becomes a "<Type> path" string
    // instead of being expanded again.
    switch (v)
    {
        case null: return null;
        case UScriptStruct us:
            // The struct value is looked for reflectively, as a StructType field, then a
            // StructType property, then a Struct property. Known math types become flat number
            // arrays, and anything else unrecognised becomes its text.
            var st = us.GetType().GetField("StructType")?.GetValue(us)
                ?? us.GetType().GetProperty("StructType")?.GetValue(us)
                ?? us.GetType().GetProperty("Struct")?.GetValue(us);
            if (st is FStructFallback fs) return ToJson(fs, depth, seen, found);
            if (st is FVector fv) return new JsonArray(fv.X, fv.Y, fv.Z);
            if (st is FRotator fr) return new JsonArray(fr.Pitch, fr.Yaw, fr.Roll);
            if (st is FQuat fq) return new JsonArray(fq.X, fq.Y, fq.Z, fq.W);
            if (st is FLinearColor fc) return new JsonArray(fc.R, fc.G, fc.B, fc.A);
            if (st is FTransform ft) return TransformJson(ft);
            return st?.ToString();
        case UScriptMap map:
            var arr = new JsonArray();
            // A map becomes a list of [key, value] pairs, capped at 400 pairs, with both sides
            // converted at the same depth.
            foreach (var kv in map.Properties.Take(400))
                arr.Add(new JsonArray(ToJson(kv.Key?.GenericValue, depth, seen, found),
                                      ToJson(kv.Value?.GenericValue, depth, seen, found)));
            return arr;
        case UObject u:
            // ANIM ASSETS: record the asset and return only its path
            switch (u.ExportType)
            {
                // Animation-type objects met here are not expanded; they are only recorded in found
                // once and returned as a path string. An "anims" entry expands its own via Expand.
                case "AnimSequence":
                case "PhysicsAsset":
                case "BlendSpace1D":
                case "PoseAsset":
                case "AnimMontage":
                case "AnimComposite":
                case "Skeleton":
                case "BlendSpace":
                case "AimOffsetBlendSpace":
                    // These types are never expanded here at any depth. found keeps them in
                    // first-seen order without duplicates, which sets the order of the "anims"
                    // entries.
                    if (!found.Contains(u)) found.Add(u);
                    return "<" + u.ExportType + "> " + u.GetPathName();
            }
            // For example, Expand at depth 6 converts property values at depth 5; an object
            // reached at depth 0 is written only as its type and path.
            if (depth <= 0 || !seen.Add(u)) return "<" + u.ExportType + "> " + u.GetPathName();
            return Expand(u, depth, seen, found);
        case FStructFallback s:
            var so = new JsonObject();
            foreach (var p in s.Properties)
                so[p.Name.Text] = ToJson(p.Tag?.GenericValue, depth - 1, seen, found);
            return so;
        case UScriptArray a:
            var ao = new JsonArray();
            foreach (var e in a.Properties.Take(400)) ao.Add(ToJson(e.GenericValue, depth, seen, found));
            return ao;
        case FPackageIndex pi:
            if (pi.IsNull) return null;
            try
            {
                var loaded = pi.ResolvedObject?.Load();
                // A resolved reference is converted at the same depth; an unresolvable or failing
                // one is written as the index's text.
                if (loaded != null) return ToJson(loaded, depth, seen, found);
            }
            catch { }
            return pi.ToString();
        case FSoftObjectPath sp:
            try
            {
                // The soft path is loaded only so that an animation asset behind it is recorded;
                // the output is always the path text, and a failing load is ignored. Six types
                // count here, a shorter list than the one used for objects above.
                var loaded = sp.Load();
                // a direct animation/pose-asset reference is recorded as well
                if (loaded?.ExportType is "AnimSequence" or "PoseAsset" or "AnimMontage"
                    or "PhysicsAsset" or "BlendSpace" or "BlendSpace1D")
                    if (!found.Contains(loaded)) found.Add(loaded);
            }
            catch { }
            return sp.AssetPathName.Text;
        case FName fn:
            return fn.Text;
        case bool b:
            return b;
        case float f:
            return f;
        case double d:
            return d;
        case int i:
            return i;
        default:
            return v.ToString();
    }
}

// one object's type, path and properties, each property converted one level shallower
static JsonObject Expand(UObject u, int depth, HashSet<UObject> seen, List<UObject> found)
{
    // The $ prefix keeps the type and path keys apart from property names in the same object.
    var o = new JsonObject { ["$type"] = u.ExportType, ["$path"] = u.GetPathName() };
    foreach (var p in u.Properties)
        o[p.Name.Text] = ToJson(p.Tag?.GenericValue, depth - 1, seen, found);
    return o;
}

// Ten numbers in order: rotation quaternion X, Y, Z, W, then translation X, Y, Z, then scale X, Y,
// Z; an identity transform gives [0,0,0,1,0,0,0,1,1,1].
static JsonArray TransformJson(FTransform t) => new JsonArray
{
    t.Rotation.X, t.Rotation.Y, t.Rotation.Z, t.Rotation.W,
    t.Translation.X, t.Translation.Y, t.Translation.Z,
    t.Scale3D.X, t.Scale3D.Y, t.Scale3D.Z,
};

// one part's record: definition path + slot/flags + its resolved material and
// animation references
static JsonObject PartJson(UObject part, ExportSession session, JsonArray missing)
{
    var o = new JsonObject { ["path"] = part.GetPathName() };
    // The slot is read as an FName when possible, otherwise as the text of whatever value is
    // stored, and is empty when the property is absent.
    o["type"] = part.TryGetValue<FName>(out var slot, "CharacterPartType")
        ? slot.Text
        : part.GetOrDefault<object>("CharacterPartType")?.ToString() ?? "";
    o["bodyTypes"] = part.GetOrDefault<object>("BodyTypesPermitted")?.ToString() ?? "";

    if (part.TryGetValue<FSoftObjectPath>(out var skm, "SkeletalMesh"))
    {
        try
        {
            // "mesh" is set and the mesh queued only after the load succeeds, which is the
            // condition the default branch checks for its "ok" flag.
            var mesh = skm.Load<USkeletalMesh>()!;
            o["mesh"] = mesh.GetPathName();
            session.Add(mesh);
        }
        catch (Exception e) { missing.Add($"mesh {skm.AssetPathName}: {e.Message}"); }
    }

    var mats = new JsonArray();
    if (part.TryGetValue<FStructFallback[]>(out var overrides, "MaterialOverrides"))
    {
        foreach (var mo in overrides)
        {
            var index = mo.GetOrDefault<int>("MaterialOverrideIndex");
            // An override with no OverrideMaterial is left out of the list entirely, along with
            // its index.
            if (mo.TryGetValue<FSoftObjectPath>(out var mat, "OverrideMaterial"))
            {
                mats.Add(new JsonObject { ["index"] = index, ["material"] = mat.AssetPathName.Text });
                try { var m = mat.Load(); if (m != null) session.Add(m); }
                catch (Exception e) { missing.Add($"material {mat.AssetPathName}: {e.Message}"); }
            }
        }
    }
    o["materialOverrides"] = mats;

    // The animation class is recorded by path only and is not loaded or exported.
    if (part.TryGetValue<UObject>(out var extra, "AdditionalData") && extra != null)
    {
        o["additionalClass"] = extra.ExportType;
        if (extra.TryGetValue<FSoftObjectPath>(out var anim, "AnimClass"))
            o["animClass"] = anim.AssetPathName.Text;
    }
    return o;
}
