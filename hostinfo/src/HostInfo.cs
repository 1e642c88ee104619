/*
 * Reads one species' assets through a CUE4Parse file provider and turns them into an indented JSON
 * host description, either for one species or for a list of species. Build does the reading in a
 * fixed order: it locates the species folder, then reads the blueprint, the attribute curves
 * table, the balance table, the ability set and finally the animation file names. Each asset step
 * runs in its own try block, so a failing asset only adds a note to the show list and the later
 * steps still run. The balance step has to come before the ability step, because abilities take
 * their damage from the Damage.* rows that step collects. Build returns the JSON, a completeness
 * flag and whether a blueprint was found, and the two callers turn these into exit codes or skip
 * decisions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Assets;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Engine;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Engine.Curves;
using CUE4Parse.UE4.Objects.UObject;

/// <summary>
/// Writes one creature host file per species from the game files. Each value is the one the game itself uses,
/// read out of its asset: the capsule and the character class defaults off BP_<Species>, the curves and the balance
/// row off the two attribute tables, the abilities off DA_<Species>GameplayAbilities (whose damage rows are native
/// code, so their values come from the balance table by matching). Whatever the game does not serialize is left
/// out and named in the show list, never invented.
/// </summary>
internal static class HostInfo
{
    /// <summary>
    /// CoreDir is the prefix of the per-species folders holding the blueprint, tables and ability
    /// set. Both prefixes end in a slash, so appending a folder name and "/" gives a prefix that
    /// cannot also match a longer folder name.
    /// </summary>
    const string CoreDir = "TheIsle/Content/TheIsle/Core/Characters/Dinosaurs/";
    /// <summary>
    /// CharDir is only used to find the animation assets.
    /// </summary>
    const string CharDir = "TheIsle/Content/TheIsle/Characters/Dinosaurs/";

    /// <summary>
    /// Maps each output key in stats to its row name in the attribute curves table. Each pair here
    /// adds a key that starts as null and is filled from that row.
    /// </summary>
    static readonly (string Key, string Row)[] StatRows =
    {
        ("health", "MaxHealth"),
        ("walkSpeed", "WalkSpeed"),
        ("runSpeed", "SprintSpeed"),
        ("swimSpeed", "SlowSwimSpeed"),
        ("swimFastSpeed", "FastSwimSpeed"),
        ("stamina", "MaxStamina"),
    };

    /// <summary>
    /// Writes the file even when the blueprint or folder is missing, and returns exit code 0 when
    /// the result is complete or 3 when it has gaps.
    /// </summary>
    public static int Run(DefaultFileProvider provider, string species, string outFile)
    {
        var (json, complete, hasClass) = Build(provider, species);
        // GetFullPath matters for a bare name such as "x.json": its GetDirectoryName is an empty
        // string, and CreateDirectory rejects that.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outFile))!);
        File.WriteAllText(outFile, json);
        Console.WriteLine($"{species}: {(complete ? "written" : "written with gaps")} {outFile}");
        return complete ? 0 : 3;
    }

    /// <summary>
    /// Writes &lt;species in lower case&gt;.json into outDir, skips species with no blueprint, and
    /// returns 0 even when some hosts have gaps.
    /// </summary>
    public static int RunAll(DefaultFileProvider provider, List<string> speciesNames, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var written = 0;
        var gaps = 0;
        foreach (var species in speciesNames)
        {
            var (json, complete, hasClass) = Build(provider, species);
            if (!hasClass) { Console.WriteLine($"{species}: skipped, no character blueprint in the game files"); continue; }
            File.WriteAllText(Path.Combine(outDir, species.ToLowerInvariant() + ".json"), json);
            Console.WriteLine($"{species}: {(complete ? "ok" : "gaps")}");
            written++;
            if (!complete) gaps++;
        }
        // Skipped is whatever was not written: with 10 names and 7 written, 3 are reported as
        // skipped.
        Console.WriteLine($"done {written} hosts written, {gaps} with gaps, {speciesNames.Count - written} skipped");
        return 0;
    }

    static (string Json, bool Complete, bool HasClass) Build(DefaultFileProvider provider, string species)
    {
        // Collects a readable note for every gap or assumption; it is serialized into the JSON as
        // the show list.
        var show = new List<string>();
        // the folder is matched case-insensitively to the given name and the blueprint asset name follows the folder
        var actual = provider.Files.Keys
            .Select(k => k.StartsWith(CoreDir, StringComparison.OrdinalIgnoreCase) ? k[CoreDir.Length..].Split('/')[0] : null)
            .FirstOrDefault(n => n != null && n.Equals(species, StringComparison.OrdinalIgnoreCase));
        // Uses the game's spelling of the folder, so "spinosaurus" becomes "Spinosaurus" if that
        // folder exists. With no match, the prefix below finds no files, because that search is
        // just as case-insensitive as the one above.
        var name = actual ?? species;
        var prefix = CoreDir + name + "/";
        var files = provider.Files.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase)).ToList();
        if (actual == null)
            show.Add($"no folder {CoreDir}{species}/ in the game files");

        // Every value starts as null so the JSON carries each key, written as null when the game
        // files do not provide it.
        double? capsuleRadius = null, capsuleHalfHeight = null;
        var stats = new Dictionary<string, double?>();
        foreach (var (key, _) in StatRows)
            stats[key] = null;
        stats["growthSeconds"] = null;
        stats["hungerRate"] = null;
        stats["thirstRate"] = null;
        var abilities = new List<object>();

        // Filled by the balance step and read by the ability step, keyed by the full row name such
        // as "Damage.Bite", ignoring case.
        Dictionary<string, double> damageRows = new(StringComparer.OrdinalIgnoreCase);

        // capsule and growth times from BP_<Species>: CapsuleComponent dimensions serialized on the component export,
        // growth times on the character class default object. A missing dimension is the blueprint relying on its native default.
        var blueprint = files.FirstOrDefault(f => Path.GetFileName(f).Equals($"BP_{name}.uasset", StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(f => Path.GetFileName(f).StartsWith("BP_", StringComparison.OrdinalIgnoreCase) && !f[prefix.Length..].Contains('/'));
        // The fallback lookup only takes a BP_ asset directly in the species folder, because the
        // path after the prefix must contain no slash. With no blueprint, RunAll skips the
        // species.
        if (blueprint == null)
            show.Add($"character blueprint BP_<Species> not found, capsule unknown");
        else
            try
            {
                // Package paths are passed without the .uasset extension.
                var exports = provider.LoadPackage(Strip(blueprint)).GetExports().ToList();
                // TryGetValue only sees serialized properties, so an unset radius or half height
                // falls back to the show list instead of a number.
                var capsule = exports.FirstOrDefault(e => e.ExportType == "CapsuleComponent");
                if (capsule == null)
                    show.Add($"{Path.GetFileName(blueprint)}: no CapsuleComponent export");
                else
                {
                    if (capsule.TryGetValue(out float radius, "CapsuleRadius"))
                        capsuleRadius = radius;
                    else
                        show.Add($"capsule radius not overridden in the blueprint, the native default is not in the game files");
                    if (capsule.TryGetValue(out float halfHeight, "CapsuleHalfHeight"))
                        capsuleHalfHeight = halfHeight;
                    else
                        show.Add($"capsule half height not overridden in the blueprint, the native default is not in the game files");
                }
                // The class default object is recognized by its Default__ name prefix.
                var cdo = exports.FirstOrDefault(e => e.Name.StartsWith("Default__"));
                if (cdo != null && cdo.TryGetValue(out float adult, "AdultGrowthTimeMinutes"))
                {
                    // The adult time is required and the other stages are added when present.
                    // Example: 30 + 60 + 90 + 120 minutes gives 300 minutes, which is 18000
                    // seconds.
                    double total = adult;
                    foreach (var stage in new[] { "HatchlingGrowthTimeMinutes", "JuvenileGrowthTimeMinutes", "SubadultGrowthTimeMinutes" })
                        if (cdo.TryGetValue(out float minutes, stage))
                            total += minutes;
                    stats["growthSeconds"] = total * 60.0;
                }
                else
                    show.Add($"growthSeconds: *GrowthTimeMinutes are native class defaults, not serialized in the blueprint");
            }
            catch (Exception e) { show.Add(Path.GetFileName(blueprint) + ": " + e.Message); }

        // stats and the balance table from the two attribute assets
        var curves = files.FirstOrDefault(f => Regex.IsMatch(Path.GetFileName(f), @"^DT_.*AttributeCurves\.uasset$", RegexOptions.IgnoreCase));
        if (curves == null)
            show.Add($"DT_<Species>AttributeCurves not found, stats unknown");
        else
            try
            {
                // First throws when the package has no data table; the catch below turns that into
                // a note.
                var table = provider.LoadPackage(Strip(curves)).GetExports().OfType<UDataTable>().First();
                foreach (var (key, row) in StatRows)
                {
                    // RowMap first and a case-insensitive scan of the rows as fallback
                    if (!table.RowMap.TryGetValue(new FName(row), out var rowValue) && !TryRow(table, row, out rowValue))
                    { show.Add($"{key}: row {row} missing in {Path.GetFileName(curves)}"); continue; }
                    // the curve evaluated at growth 1.0 (full-grown dinosaur) gives the game's own percentage
                    var attributeCurveRef = rowValue.GetOrDefault<FPackageIndex>("AttributeCurve");
                    // Each row points to a linear color curve asset whose R channel holds the
                    // stat.
                    var attributeCurve = attributeCurveRef?.Load<UCurveLinearColor>();
                    if (attributeCurve == null || attributeCurve.FloatCurves[0] == null || attributeCurve.FloatCurves[0].Keys.Length == 0)
                    { show.Add($"{key}: attribute curve for {row} could not be loaded"); continue; }
                    // Rounded to three decimals, so an evaluation of 412.34567 is stored as
                    // 412.346.
                    stats[key] = Math.Round(attributeCurve.FloatCurves[0].Eval(1f), 3);
                    // The G channel is only compared, never used: a difference above 0.001 adds a
                    // note and the R value stays.
                    var second = attributeCurve.FloatCurves[1];
                    if (second != null && second.Keys.Length != 0)
                    {
                        var secondMax = Math.Round(second.Eval(1f), 3);
                        if (Math.Abs(secondMax - stats[key]!.Value) > 0.001)
                            show.Add($"{key}: curve channel R at growth 1.0 used ({stats[key]}), channel G differs ({secondMax}), meaning of the second channel not verified");
                    }
                }
            }
            catch (Exception e) { show.Add(Path.GetFileName(curves) + ": " + e.Message); }

        var balance = files.FirstOrDefault(f => Regex.IsMatch(Path.GetFileName(f), @"^DT_.*BalanceAttributes\.uasset$", RegexOptions.IgnoreCase));
        if (balance == null)
            show.Add($"DT_<Species>BalanceAttributes not found, hungerRate, thirstRate and damage unknown");
        else
            try
            {
                // Every row is scanned once, and rows other than Damage.*, Hunger.Decay and
                // Thirst.Decay are ignored.
                var table = provider.LoadPackage(Strip(balance)).GetExports().OfType<UDataTable>().First();
                foreach (var (rowKey, row) in table.RowMap)
                {
                    var rowName = rowKey.Text;
                    // A row without AttributePercentageValues reads as 0, and the value is rounded
                    // to six decimals.
                    var value = Math.Round(row.GetOrDefault<float>("AttributePercentageValues"), 6);
                    if (rowName.StartsWith("Damage.", StringComparison.OrdinalIgnoreCase))
                        damageRows[rowName] = value;
                    else if (rowName.Equals("Hunger.Decay", StringComparison.OrdinalIgnoreCase))
                        stats["hungerRate"] = Math.Abs(value);
                    else if (rowName.Equals("Thirst.Decay", StringComparison.OrdinalIgnoreCase))
                        stats["thirstRate"] = Math.Abs(value);
                }
                // The magnitude note is added only when Hunger.Decay was found.
                if (stats["hungerRate"] == null) show.Add($"hungerRate: row Hunger.Decay missing in the balance table");
                else show.Add($"hungerRate and thirstRate are the magnitudes of Hunger.Decay and Thirst.Decay (AttributePercentageValues, negative in the game files)");
                if (stats["thirstRate"] == null) show.Add($"thirstRate: row Thirst.Decay missing in the balance table");
            }
            catch (Exception e) { show.Add(Path.GetFileName(balance) + ": " + e.Message); }

        // abilities: the ability set grants every ability with a GameplayAbilityClass. Attack abilities carry their
        // damage row as a native variable, so the match to a Damage.* row is by name and is left out when no row matches.
        var abilitySet = files.FirstOrDefault(f => Regex.IsMatch(Path.GetFileName(f), @"^DA_.*GameplayAbilities\.uasset$", RegexOptions.IgnoreCase));
        if (abilitySet == null)
            show.Add($"DA_<Species>GameplayAbilities not found, abilities unknown");
        else
            try
            {
                // Takes the first export whose type name contains AbilitySet, and throws into the
                // catch if there is none.
                var set = provider.LoadPackage(Strip(abilitySet)).GetExports().First(e => e.ExportType.Contains("AbilitySet"));
                // An ability class listed under several commands is emitted once, with the role
                // taken from its first command.
                var done = new HashSet<string>();
                var attacksWithoutRow = new List<string>();
                foreach (var ability in set.GetOrDefault<FStructFallback[]>("Abilities", Array.Empty<FStructFallback>()))
                {
                    var command = ability.GetOrDefault<FName>("Command", new FName()).Text;
                    // Cuts an enum-style scope, so "Input::PrimaryAttack" becomes "PrimaryAttack".
                    command = command.Contains("::", StringComparison.Ordinal) ? command[(command.IndexOf("::", StringComparison.Ordinal) + 2)..] : command;
                    var classRef = ability.GetOrDefault<FPackageIndex>("GameplayAbilityClass");
                    // Entries without an ability class are dropped without a note.
                    if (classRef == null || classRef.IsNull) continue;
                    // the blueprint class suffix "_C" is cut before the name is used
                    var className = Regex.Replace(classRef.Name, "_C$", "");
                    if (!done.Add(className)) continue;
                    // "Attack" anywhere in the command wins over the Voice/Vocal prefixes, so
                    // "VoiceAttack" counts as an attack.
                    var role = command.Contains("Attack", StringComparison.OrdinalIgnoreCase) ? "attack"
                        : command.StartsWith("Voice", StringComparison.OrdinalIgnoreCase) || command.StartsWith("Vocal", StringComparison.OrdinalIgnoreCase) ? "call" : "other";
                    double? damage = null;
                    // Damage is set only when a row name is found on the class chain and the
                    // balance table has that row. An attack that misses either way is listed in
                    // the note below.
                    var row = FindDamageRow(classRef);
                    if (row != null && damageRows.TryGetValue(row, out var value)) damage = value;
                    else if (role == "attack") attacksWithoutRow.Add(className);
                    // @class is needed because class is a keyword; the JSON key is "class".
                    abilities.Add(new { @class = className, type = Label(className, name), role, damage });
                }
                if (attacksWithoutRow.Count > 0)
                {
                    // Lists every collected damage row, for example "Damage.Bite=25,
                    // Damage.Tail=10", so the missing link can be matched by hand.
                    var available = damageRows.Count == 0 ? "none" : string.Join(", ", damageRows.Select(kv => $"{kv.Key}={kv.Value}"));
                    show.Add("damage of " + string.Join(", ", attacksWithoutRow) + ": the ability does not store its balance row name in the game files, the link is native code; damage rows of this species: " + available);
                }
            }
            catch (Exception e) { show.Add(Path.GetFileName(abilitySet) + ": " + e.Message); }

        // animations
        var animPrefix = CharDir + name + "/Animations/";
        // Includes nested subfolders under Animations, keeps file names without extension, removes
        // case-only duplicates and sorts them.
        var animations = provider.Files.Keys
            .Where(k => k.StartsWith(animPrefix, StringComparison.OrdinalIgnoreCase) && k.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase))
            .Select(k => Path.GetFileNameWithoutExtension(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (animations.Count == 0)
            show.Add($"no animations under {animPrefix}");

        var host = new
        {
            v = 1,
            species = name.ToLowerInvariant(),
            name = name,
            capsule = new { radius = capsuleRadius, halfHeight = capsuleHalfHeight },
            stats,
            abilities,
            animations,
            show,
        };
        var json = JsonSerializer.Serialize(host, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // Complete needs the folder, the capsule radius, health, at least one ability and at least
        // one animation; half height and the other stats may still be null.
        var complete = actual != null && capsuleRadius != null && stats["health"] != null && abilities.Count > 0 && animations.Count > 0;
        // The third value reports only whether a blueprint asset was found.
        return (json, complete, blueprint != null);
    }

    /// <summary>
    /// Cuts the seven characters of ".uasset"; every key passed here was filtered to end with that
    /// extension.
    /// </summary>
    static string Strip(string key) => key[..^".uasset".Length];

    /// <summary>
    /// Linear scan returning the first row whose name matches ignoring case; value is null when it
    /// returns false.
    /// </summary>
    static bool TryRow(UDataTable table, string row, out FStructFallback value)
    {
        foreach (var (name, val) in table.RowMap)
            if (name.Text.Equals(row, StringComparison.OrdinalIgnoreCase)) { value = val; return true; }
        value = null!;
        return false;
    }

    // the damage row is looked up on the class default object of the ability class and, failing that, of its parents
    static string? FindDamageRow(FPackageIndex classRef)
    {
        var cls = classRef.Load<UClass>();
        // Checks the ability class and at most seven ancestors, child before parent. The first
        // property whose name contains BalanceAttributeRow and holds an FName starting with
        // "Damage." wins, and null comes back when the chain ends or the depth runs out.
        for (var depth = 0; cls != null && depth < 8; depth++)
        {
            var cdo = cls.ClassDefaultObject?.Load();
            if (cdo != null)
                foreach (var p in cdo.Properties)
                    if (p.Name.Text.Contains("BalanceAttributeRow", StringComparison.OrdinalIgnoreCase) && p.Tag?.GenericValue is FName fn && fn.Text.StartsWith("Damage.", StringComparison.OrdinalIgnoreCase))
                        return fn.Text;
            cls = cls.SuperStruct?.Load<UClass>();
        }
        return null;
    }

    // class name to a display name: GA_SpinoBite to "Bite", GA_GallimimusRun to "Run", GA_BallisticTailBashBigBite to "Ballistic Tail Bash Big Bite"
    static string Label(string className, string species)
    {
        var s = Regex.Replace(className, "^GA_", "");
        // The first alternative splits before a capital that follows a lower-case letter or digit.
        // The second splits acronyms, so "TRexRoar" becomes "T Rex Roar". Underscores become
        // spaces.
        s = Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ").Replace('_', ' ');
        // a leading word that the species itself is spelled with ("Spino" of "Spinosaurus") is taken off, "Spino Bite" is not a name the game uses
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.Equals(species, StringComparison.OrdinalIgnoreCase) && (w.Length < 4 || !species.StartsWith(w, StringComparison.OrdinalIgnoreCase))).ToList();
        // When every word was removed, as for GA_Spinosaurus with species Spinosaurus, the spaced
        // string is returned unchanged.
        return words.Count > 0 ? string.Join(" ", words) : s;
    }
}
