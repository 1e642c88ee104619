using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using CUE4Parse.FileProvider;
using CUE4Parse.FileProvider.Objects;
using acr_export;

/// <summary>
/// Exporta un coche entero para el visor web: la carrocería y sus extras (de la carpeta
/// del coche en Content/Vehicles) más llantas, neumáticos, discos, pinzas y ventanas
/// reunidas a partir del blueprint BC_&lt;Coche&gt; de Data/Vehicles.
/// Todo en un mesh.bin con el formato que ya lee el visor de mapas.
///
/// Cada pieza de rueda se posa sobre su hueso EXT_ del esqueleto de la suspensión;
/// las del lado derecho se montan reflejadas. Cada sección de malla sale como pieza
/// propia con su slot de material.
/// </summary>
public static class CarCommand
{
    private static string Norm(string x) => Regex.Replace(x.ToLowerInvariant(), "[^a-z0-9]", "");

    /// <summary>Carpeta `acr/Content/Vehicles/&lt;grupo&gt;/&lt;coche&gt;` (la que tiene
    /// Deformable/SK_Body) y nombre del coche. El nombre pedido puede diferir en mayúsculas
    /// o signos del de la carpeta, así que se elige por parecido, no por coincidencia exacta.</summary>
    public static (string path, string name)? FindCar(DefaultFileProvider provider, string carName)
    {
        string want = Norm(carName);
        var cands = provider.Files.Keys
            .Select(k => Regex.Match(k, @"^acr/Content/Vehicles/([^/]+)/([^/]+)/Deformable/SK_Body\.uasset$", RegexOptions.IgnoreCase))
            .Where(m => m.Success)
            .Select(m => ("acr/Content/Vehicles/" + m.Groups[1].Value + "/" + m.Groups[2].Value, m.Groups[2].Value))
            .ToList();
        if (cands.Count == 0) return null;
        // If any car folder exists, one is always returned, even when the match is poor. Ties keep
        // the first candidate in enumeration order.
        return cands.OrderByDescending(c => Affinity(want, Norm(c.Item2))).First();
    }

    /// <summary>Parentesco entre dos nombres normalizados: prefijo común, menos lo que difieren.</summary>
    internal static int Affinity(string a, string b)
    {
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        // A shared prefix counts ten per character, and a contained name adds 50. For example,
        // "golf" against "golfgti" gives 4*10 - 3 + 50 = 87.
        return i * 10 - Math.Abs(a.Length - b.Length) + (a.Contains(b) || b.Contains(a) ? 50 : 0);
    }

    /// <summary>Longitud del prefijo común.</summary>
    internal static int CommonPrefix(string a, string b)
    {
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        return i;
    }

    public static int Run(DefaultFileProvider provider, string carName, string outDir)
    {
        var found = FindCar(provider, carName);
        // Exit code 4 means no car folder was found, and 0 means success.
        if (found is null) { Console.Error.WriteLine("coche no encontrado"); return 4; }
        var (folder, name) = found.Value;
        Directory.CreateDirectory(outDir);
        Console.Error.WriteLine($"coche {folder}");

        // el coche
        var collPath = Find("^" + Regex.Escape(folder) + @"/DeformableCollider/S_[^/]+\.uasset$");
        var suspPath = Find("^" + Regex.Escape(folder) + @"/Animated/S_Susp[^/]*\.uasset$");
        var coll = collPath != null && Bytes(collPath) is { } cb ? AcrMesh.Skeleton(cb) : new();

        // La malla SK_ del colisionador trae su propia pose de los huesos Root_: si se parece
        // a la del esqueleto, se corrigen con ella las pequeñas diferencias.
        var collMeshPath = Find("^" + Regex.Escape(folder) + @"/DeformableCollider/SK_(?![^/]*Physics)[^/]+\.uasset$");
        if (collMeshPath != null && Bytes(collMeshPath) is { } cmb)
        {
            var near = AcrMesh.Skeleton(cmb)
                .Where(kv => kv.Key.StartsWith("Root_") && coll.ContainsKey(kv.Key))
                .ToList();
            // The mesh pose is only used if every shared Root_ bone lies within 20 cm of the
            // skeleton. Then only offsets between 0.5 and 10 cm are adopted.
            if (near.Count > 0 && near.All(kv => Vector3.Distance(kv.Value.p, coll[kv.Key].p) < 20f))
                foreach (var (n, (_, p)) in near)
                {
                    if (Vector3.Distance(p, coll[n].p) is > 0.5f and < 10f)
                    {
                        Console.Error.WriteLine($"  {n}: pose de la malla ({Vector3.Distance(p, coll[n].p):F1} cm)");
                        coll[n] = (coll[n].m, p);
                    }
                }
        }
        var susp = suspPath != null && Bytes(suspPath) is { } sb ? AcrMesh.Skeleton(sb) : new();
        Console.Error.WriteLine($"colisionador {collPath}: {coll.Count} huesos ({string.Join(" ", coll.Keys.Where(k => k.StartsWith("Root_")))})");
        Console.Error.WriteLine($"suspensión {suspPath}: {susp.Count} huesos ({string.Join(" ", susp.Keys.Where(k => k.StartsWith("EXT_")))})");

        var pieces = new List<string>();      // mallas de /Game/VehiclesShared/ que nombra el blueprint
        // Turns the folder into the /Game/... asset path the blueprints use, for example
        // acr/Content/Vehicles/G/C becomes /Game/Vehicles/G/C/Deformable/SK_Body.
        var bodyRef = $"/Game/{folder["acr/Content/".Length..]}/Deformable/SK_Body";
        string? bpPath = null; var comps = new Dictionary<string, string>();
        foreach (var k in provider.Files.Keys
                     .Where(k => Regex.IsMatch(k, @"^acr/Content/Data/Vehicles/[^/]+/BC_[^/]+\.uasset$", RegexOptions.IgnoreCase))
                     .Order())
            if (Bytes(k) is { } b)
            {
                var names = AcrMesh.Names(b).Item1;
                // Every BC_ blueprint is read. Only those that reference this exact body path
                // belong to this car.
                if (!names.Any(n => n.Equals(bodyRef, StringComparison.OrdinalIgnoreCase))) continue; // otro coche
                var cand = names.Where(n => n.StartsWith("/Game/VehiclesShared/")).ToList();
                // Among the blueprints that reference this car's SK_Body, the one naming the most
                // shared pieces wins. Because the comparison is strict, a tie keeps the first in
                // sorted order.
                if (cand.Count > pieces.Count) { pieces = cand; bpPath = k; comps = AcrMesh.ComponentMeshes(b); }
            }
        Console.Error.WriteLine($"blueprint {bpPath}: {pieces.Count} piezas compartidas");

        var meshes = new List<object>();
        var bin = new MemoryStream();
        Dictionary<string, MeshData?> cache;
        try
        {
            // carrocería y extras: mallas de la carpeta del coche sobre los huesos del colisionador
            var identity = Matrix4x4.Identity; var zero = Vector3.Zero;
            var re = new Regex("^" + Regex.Escape(folder) + @"/(Deformable|Animated)/SK_([^/]+)\.uasset$", RegexOptions.IgnoreCase);
            foreach (var p in provider.Files.Keys.Where(k => re.IsMatch(k)).Order())
            {
                var mmatch = re.Match(p);
                var kind = mmatch.Groups[1].Value; var part = mmatch.Groups[2].Value;
                if (Bytes(p) is not { } buf || AcrMesh.Skeletal(buf) is not { } m) { Console.Error.WriteLine($"  {part}: sin malla"); continue; }
                // Names are compared after Norm, so "Root_Spoiler" matches the part "Spoiler". The
                // RootExt form is tried second.
                var bone = coll.Keys.FirstOrDefault(n => Norm(n) == Norm("Root" + part))
                           ?? coll.Keys.FirstOrDefault(n => Norm(n) == Norm("RootExt" + part));
                // Only Deformable extras with a Root_ bone are moved by that bone's translation.
                // The body, Animated parts and unmatched extras stay at the origin.
                if (kind.Equals("Deformable", StringComparison.OrdinalIgnoreCase) && part != "Body" && bone is not null)
                {
                    var (M, T) = coll[bone];       // la pieza posada sobre su hueso
                    Emit(part, "body", m, identity, T);
                }
                else
                {
                    if (kind.Equals("Deformable", StringComparison.OrdinalIgnoreCase) && part != "Body") Console.Error.WriteLine($"  {part}: sin hueso Root_{part}");
                    Emit(part, kind.Equals("Animated", StringComparison.OrdinalIgnoreCase) ? part.ToLowerInvariant() : "body", m, identity, zero);
                }
            }
            // Cristales: solo los exteriores (SM_ExtWindow)
            var wre = new Regex("^" + Regex.Escape(folder) + @"/Static/SM_ExtWindow([^/]*)\.uasset$", RegexOptions.IgnoreCase);
            foreach (var p in provider.Files.Keys.Where(k => wre.IsMatch(k)).Order())
                if (Bytes(p) is { } wbuf && AcrMesh.Static(wbuf) is { } wm)
                    Emit("Window" + wre.Match(p).Groups[1].Value, "window", wm, identity, zero);

            // ruedas: pieza y su conjunto de mallas, posadas sobre el hueso de la suspensión
            cache = new();
            var groups = new (string gdir, string kind, string prefix)[]
                { ("Rims", "Rim", "RimMesh"), ("Tires", "Tire", "TyreMesh"), ("Discs", "Disc", "Disc"), ("Calipers", "Caliper", "Caliper") };
            foreach (var (gdir, kind, prefix) in groups)
                foreach (var wheel in new[] { "FL", "FR", "RL", "RR" })
                {
                    // The wheel code keeps FL/FR for bones, while the blueprint component names
                    // use the reversed LF/RF.
                    var side = $"{wheel[1]}{wheel[0]}";   // FL→LF: así nombra el blueprint sus componentes
                    // El blueprint dice qué malla montar; si no la nombra o es de otro grupo,
                    // la primera del grupo entre sus piezas compartidas.
                    var file = comps.GetValueOrDefault($"{prefix}_{side}_GEN_VARIABLE");
                    if (file is null || !file.Contains("/" + gdir + "/"))
                        file = pieces.FirstOrDefault(n => n.Contains("/" + gdir + "/"));
                    if (file is null) continue;
                    var m = StaticMesh(file);
                    // A wheel piece is skipped if its mesh fails to load or the suspension has no
                    // EXT_ bone for it.
                    if (m is null || !susp.TryGetValue("EXT_" + wheel + "_" + kind, out var pose)) continue;
                    // If the rim bone is more than 3 cm from the tire bone, or the disc bone more
                    // than 15 cm from it, the tire bone's pose is used instead.
                    if ((kind == "Rim" || kind == "Disc") && susp.TryGetValue("EXT_" + wheel + "_Tire", out var tirePose)
                        && Vector3.Distance(pose.p, tirePose.p) > (kind == "Rim" ? 3f : 15f)) pose = tirePose;
                    // Right-hand wheels (FR, RR) are mirrored copies of the same mesh.
                    Emit(kind + wheel, kind.ToLowerInvariant(), m, pose.m, pose.p, mirror: wheel.EndsWith('R'));
                    if (wheel is "FL" or "RL") Console.Error.WriteLine($"  {kind} {wheel}: {file}");
                }

            // miniatura: la selección de coche del juego. Las claves no siempre coinciden
            // con el nombre de la carpeta (abreviaturas, versiones): se toma la de la tabla
            // y, en su defecto, la de prefijo común más largo.
            var thumbKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AlfaRomeoGiuliaGTA1300Junior"] = "T_AlfaRomeoGT1300", ["CitroenXsara"] = "T_CitroenXara",
                ["Fiat131Abarth"] = "T_Fiat121Abarth", ["HyundaiI20"] = "T_Hyundai20",
                ["LanciaDeltaIntegraleEvo"] = "T_LanciaIntegraleDelta", ["LanciaFulviaCoupeHF"] = "T_LanciaFulvia",
                ["LanciaRally037Evo2"] = "T_LanciaDelta37", ["MiniCooperS1275"] = "T_MiniCooper",
                ["Peugeot306IIMaxi"] = "T_Peugeot306Maxi", ["SkodaFabiaRS"] = "T_SkodaFabia",
                ["SubaruImprezaS3"] = "T_SubaruImpresa", ["VWPoloGTI"] = "T_VolkswagenPolo",
            };
            var icons = provider.Files.Keys
                .Where(k => Regex.IsMatch(k, @"^acr/Content/Data/UITextures/Cars/T_[^/]+\.uasset$", RegexOptions.IgnoreCase))
                .ToList();
            string? thumb = null;
            if (thumbKeys.TryGetValue(name, out var tk))
                thumb = icons.FirstOrDefault(k => Path.GetFileNameWithoutExtension(k).Equals(tk, StringComparison.OrdinalIgnoreCase));
            if (thumb is null)
            {
                var car = Norm(name);
                // [2..] drops the "T_" prefix before normalising, so it is comparable with the car
                // name.
                var best = icons.Select(k => (path: k, name: Norm(Path.GetFileNameWithoutExtension(k)[2..])))
                                .OrderByDescending(x => CommonPrefix(car, x.name) * 10 - Math.Abs(car.Length - x.name.Length))
                                .FirstOrDefault();
                // A best guess is only accepted if it shares at least six leading characters with
                // the car name. Otherwise there is no thumbnail.
                if (best.path != null && CommonPrefix(car, best.name) >= 6) thumb = best.path;
            }
            if (thumb != null && Bytes(thumb) is { } tbuf && UiTexture.ToPng(tbuf, Path.Combine(outDir, "thumb.png"), 640))
                Console.Error.WriteLine("miniatura " + thumb);
            else
                Console.Error.WriteLine("sin miniatura del juego (" + (thumb ?? "no hay DA_ con imagen") + ")");

            // mesh.bin holds the buffers in Emit order, and each mesh.json entry points into it by
            // the byte offsets from WriteFloats and WriteUints.
            File.WriteAllBytes(Path.Combine(outDir, "mesh.bin"), bin.ToArray());
            File.WriteAllText(Path.Combine(outDir, "mesh.json"),
                JsonSerializer.Serialize(new { car = name, folder, meshes }));
            Console.WriteLine($"ok {meshes.Count}");
            return 0;
        }
        finally
        {
            bin.Dispose();
        }

        void Emit(string part, string kind, MeshData m, Matrix4x4 M, Vector3 T, bool mirror = false)
        {
            int total = m.N;
            var pos = new float[total * 3];
            for (int i = 0; i < total; i++)
            {
                var p = new Vector3(m.Pos[3 * i], m.Pos[3 * i + 1], m.Pos[3 * i + 2]);
                // The X flip is applied before the bone transform, so the mesh is reflected in its
                // own space and then placed on the right-hand bone.
                if (mirror) p.X = -p.X;   // los lados derechos se montan reflejados
                p = Vector3.Transform(p, M) + T;
                // Source units are centimetres and the up axis is Z. The output is divided by 100
                // and Y and Z are swapped, so (250, 80, 120) becomes (2.5, 1.2, 0.8).
                pos[3 * i] = p.X / 100f; pos[3 * i + 1] = p.Z / 100f; pos[3 * i + 2] = p.Y / 100f;
            }
            // cada sección del modelo se emite como pieza propia
            foreach (var (slot, first, nt) in m.Sections)
            {
                // esta sección, sus vértices renumerados y la media de las normales por cara
                var sub = new uint[nt * 3];
                Array.Copy(m.Idx, first, sub, 0, nt * 3);
                var remap = new Dictionary<uint, uint>();
                // New indices follow first use within the section. For example {7,3,7,9} maps 7→0,
                // 3→1 and 9→2, so each section's buffers are dense and start at 0.
                foreach (var i in sub) if (!remap.ContainsKey(i)) remap[i] = (uint)remap.Count;
                int nv = remap.Count, nts = m.NumTex;
                var sp = new float[nv * 3]; var suv = new float[nv * nts * 2]; var sn = new float[nv * 3];
                foreach (var (old, nw) in remap)
                {
                    // The positions are already transformed and converted to metres. The UVs are
                    // copied raw, nts sets per vertex.
                    Array.Copy(pos, old * 3L, sp, nw * 3L, 3);
                    Array.Copy(m.Uv, old * nts * 2L, suv, nw * nts * 2L, nts * 2);
                }
                for (int i = 0; i < sub.Length; i++) sub[i] = remap[sub[i]];
                if (mirror)   // la inversión de escala da la vuelta a la malla por dentro
                    for (int i = 0; i < sub.Length; i += 3) (sub[i + 1], sub[i + 2]) = (sub[i + 2], sub[i + 1]);
                for (int t = 0; t < sub.Length; t += 3)
                {
                    int a = (int)sub[t], b = (int)sub[t + 1], c = (int)sub[t + 2];
                    var A = new Vector3(sp[3 * a], sp[3 * a + 1], sp[3 * a + 2]);
                    // The cross product is left unnormalised, so larger faces weigh more in the
                    // per-vertex average.
                    var nrm = Vector3.Cross(new Vector3(sp[3 * b], sp[3 * b + 1], sp[3 * b + 2]) - A,
                                            new Vector3(sp[3 * c], sp[3 * c + 1], sp[3 * c + 2]) - A);
                    foreach (var v in new[] { a, b, c }) { sn[3 * v] += nrm.X; sn[3 * v + 1] += nrm.Y; sn[3 * v + 2] += nrm.Z; }
                }
                for (int v = 0; v < nv; v++)
                {
                    var n = new Vector3(sn[3 * v], sn[3 * v + 1], sn[3 * v + 2]);
                    // A vertex whose face normals cancel out, or that only touches degenerate
                    // triangles, gets UnitY instead of a NaN from normalising zero.
                    n = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitY;
                    sn[3 * v] = n.X; sn[3 * v + 1] = n.Y; sn[3 * v + 2] = n.Z;
                }
                // A section whose slot has no name in Slots is emitted with an empty slot name but
                // keeps its number in num.
                var matSlot = m.Slots is not null && slot < m.Slots.Count ? m.Slots[slot] : "";
                meshes.Add(new { part, kind, slot = matSlot, num = slot, nt = nts, nv,
                    pos = WriteFloats(sp), nrm = WriteFloats(sn), uv = WriteFloats(suv), idx = WriteUints(sub), nidx = sub.Length });
            }
            Console.Error.WriteLine($"  {part}: {total} vértices, {m.Sections.Count} secciones");
        }

        int WriteFloats(float[] a)
        {
            // The returned value is the byte offset in mesh.bin where this array starts, and
            // mesh.json uses it to find the array. The int cast limits the file to 2 GB.
            int off = (int)bin.Length;
            var b = new byte[a.Length * 4];
            Buffer.BlockCopy(a, 0, b, 0, b.Length);
            bin.Write(b);
            return off;
        }

        int WriteUints(uint[] a)
        {
            int off = (int)bin.Length;
            var b = new byte[a.Length * 4];
            Buffer.BlockCopy(a, 0, b, 0, b.Length);
            bin.Write(b);
            return off;
        }

        // Primer fichero, por orden, que encaja con el patrón.
        string? Find(string pattern) =>
            provider.Files.Keys.Where(k => Regex.IsMatch(k, pattern, RegexOptions.IgnoreCase)).Order().FirstOrDefault();

        byte[]? Bytes(string path) =>
            provider.Files.TryGetValue(path, out var gf) ? gf.Read() : null;

        // Malla estática de una ruta /Game/…, cacheada.
        MeshData? StaticMesh(string path)
        {
            if (cache.TryGetValue(path, out var m)) return m;
            // /Game/… → acr/Content/….uasset
            var rel = "acr/Content/" + path["/Game/".Length..] + ".uasset";
            m = Bytes(rel) is { } buf ? AcrMesh.Static(buf) : null;
            if (m is null) Console.Error.WriteLine($"  {path}: sin malla");
            return cache[path] = m;
        }
    }
}
