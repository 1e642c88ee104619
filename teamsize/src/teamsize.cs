/*
 * Reads a JSON config and, for each listed playlist, loads the matching .uasset from the base
 * directory, edits the property list of its first export, and writes the result under the stage
 * directory. The first loop always rewrites the three display texts. Depending on config flags, it
 * also drops modifiers and resets the game type, removes squad-fill enforcement properties and
 * overrides the team-size integers. The second loop only turns on in-game matchmaking. Both loops
 * save through WriteOut, and each new property name is added to the asset's name map before an
 * FName refers to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;
using System.Text.Json;

// Arguments are the config path, the base asset directory and then the output stage root; fewer
// than three throws.
var config = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
string baseDir = args[1]; // game playlists dir, holds <asset>.uasset for existing ones
string stage = args[2];

foreach (var pl in config.GetProperty("playlists").EnumerateArray()) {
    string path = pl.GetProperty("path").GetString();
    string name = Path.GetFileName(path);
    var ua = new UAsset(Path.Combine(baseDir, name + ".uasset"), EngineVersion.VER_UE4_25);
    // Edits assume the first export is a NormalExport; otherwise the cast throws.
    var data = ((NormalExport)ua.Exports[0]).Data;

    foreach (var (prop, key) in new[] { ("UIDisplayName", "name"), ("UIDisplaySubName", "sub"), ("UIDescription", "desc") }) {
        var f = pl.GetProperty(key);
        // Each of name, sub and desc must carry both a key and an en string, or GetProperty
        // throws.
        SetText(ua, data, prop, f.GetProperty("key").GetString(), f.GetProperty("en").GetString());
    }
    if (pl.GetProperty("dropModifiers").GetBoolean()) {
        data.RemoveAll(p => p.Name.ToString() == "ModifierList");
        // Only an existing enum GameType is changed; if it is absent or of another type, nothing
        // is added.
        if (data.FirstOrDefault(p => p.Name.ToString() == "GameType") is EnumPropertyData e) {
            ua.AddNameReference(new FString("EFortGameType::BR"));
            e.Value = new FName(ua, "EFortGameType::BR");
        }
    }
    if (pl.GetProperty("allowFill").GetBoolean())
        foreach (string key in new[] { "bEnforceFullSquadInUI", "EnforceSquadFill", "bAllowSquadFillOption" })
            if (data.RemoveAll(p => p.Name.ToString() == key) > 0) Console.WriteLine($"  {name}: {key} removed");
    // A missing or non-numeric teamSize leaves all three sizes untouched; a number that is not an
    // Int32, such as 4.5, makes GetInt32 throw.
    if (pl.TryGetProperty("teamSize", out var ts) && ts.ValueKind == JsonValueKind.Number)
        // assets without one of these keep the default
        foreach (string key in new[] { "MaxTeamSize", "MaxSocialPartySize", "MaxSquadSize" })
            if (data.FirstOrDefault(p => p.Name.ToString() == key) is IntPropertyData iv) iv.Value = ts.GetInt32();
            else Console.WriteLine($"  {name}: no {key}, keeps the asset default");
    WriteOut(ua, stage, path);
    Console.WriteLine($"wrote {path}: {pl.GetProperty("name").GetProperty("en").GetString()} {pl.GetProperty("sub").GetProperty("en").GetString()}");
}
// in-game matchmaking: set the bool true on an existing property or add a new one
foreach (string path in config.GetProperty("inGameMatchmaking").EnumerateArray().Select(e => e.GetString())) {
    string name = Path.GetFileName(path);
    var ua = new UAsset(Path.Combine(baseDir, name + ".uasset"), EngineVersion.VER_UE4_25);
    var data = ((NormalExport)ua.Exports[0]).Data;
    if (data.FirstOrDefault(p => p.Name.ToString() == "bAllowInGameMatchMaking") is BoolPropertyData bv) bv.Value = true;
    else {
        ua.AddNameReference(new FString("bAllowInGameMatchMaking"));
        ua.AddNameReference(new FString("BoolProperty"));
        data.Add(new BoolPropertyData(new FName(ua, "bAllowInGameMatchMaking")) { Value = true });
    }
    WriteOut(ua, stage, path);
    Console.WriteLine($"wrote {path}: in-game matchmaking on");
}

static void WriteOut(UAsset ua, string stage, string path) {
    // Only the last segment of the config path selects the input, so inputs sit flat in baseDir
    // while outputs keep the full nested path below the fixed playlists folder.
    string outFile = Path.Combine(stage, "FortniteGame/Content/Athena/Playlists", path.Replace('/', Path.DirectorySeparatorChar) + ".uasset");
    Directory.CreateDirectory(Path.GetDirectoryName(outFile));
    ua.Write(outFile);
}

static void SetText(UAsset ua, List<PropertyData> data, string prop, string key, string text) {
    var t = data.FirstOrDefault(p => p.Name.ToString() == prop) as TextPropertyData;
    if (t == null) { // the asset lacks this text property; add it
        ua.AddNameReference(new FString(prop));
        ua.AddNameReference(new FString("TextProperty"));
        t = new TextPropertyData(new FName(ua, prop)) { HistoryType = TextHistoryType.Base };
        data.Add(t);
    }
    // Set again for existing properties, so any earlier history type is replaced along with the
    // namespace and key.
    t.HistoryType = TextHistoryType.Base;
    t.Namespace = new FString("Avalon");
    t.Value = new FString(key);
    // Pure ASCII text is stored as a narrow string, and any char at or above 128 switches to
    // UTF-16. For example, "Duos" stays narrow while "Dúos" is stored as Unicode.
    t.CultureInvariantString = text.All(c => c < 128) ? new FString(text) : new FString(text, System.Text.Encoding.Unicode);
}
