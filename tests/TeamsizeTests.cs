/*
 * Runs the teamsize assembly with a config JSON, the sample base playlists and a stage folder,
 * then reads the staged playlist assets back with UAssetAPI to check their properties, name map
 * and log lines. Run writes the config into a new temp folder, requires exit code 0 and returns
 * stdout with the stage path. Read opens an asset by its path under the Playlists folder and
 * returns the first export's properties. InNameMap reads the same file's "names" array as JSON.
 * Prop finds one property by name and casts it to the expected type.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;
using Xunit;

public class TeamsizeTests
{
    static readonly Assembly Teamsize = Assembly.Load("teamsize");

    /// <summary>
    /// The exit code is asserted here, so a failing run stops the test before any output is read.
    /// </summary>
    static (string Out, string Stage) Run(JsonObject config)
    {
        var dir = Support.TempDir();
        File.WriteAllText(Path.Combine(dir, "config.json"), config.ToJsonString());
        var stage = Path.Combine(dir, "stage");
        var (code, output, _) = Support.Start(Teamsize, Path.Combine(dir, "config.json"), Path.Combine(Support.Sample("playlists"), "base"), stage);
        Assert.Equal(0, code);
        return (output, stage);
    }

    /// <summary>
    /// A new copy is parsed on each call, so a test can change it without affecting other tests.
    /// </summary>
    static JsonObject SampleConfig() => JsonNode.Parse(File.ReadAllText(Path.Combine(Support.Sample("playlists"), "config.json")))!.AsObject();

    /// <summary>
    /// The path is relative to the Playlists folder and has no extension; only the first export is
    /// read.
    /// </summary>
    static List<PropertyData> Read(string stage, string path) =>
        ((NormalExport)new UAsset(Path.Combine(stage, "FortniteGame/Content/Athena/Playlists", path + ".uasset"), EngineVersion.VER_UE4_25).Exports[0]).Data;

    /// <summary>
    /// Single throws when the property is missing or appears more than once, so each call also
    /// checks uniqueness.
    /// </summary>
    static T Prop<T>(List<PropertyData> data, string name) where T : PropertyData => (T)data.Single(p => p.Name.ToString() == name);

    static bool InNameMap(string stage, string path, string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(stage, "FortniteGame/Content/Athena/Playlists", path + ".uasset")))!["names"]!.AsArray().Any(n => (string)n! == name);

    [Fact]
    public void TeamsizeWritesTheSamplePlaylists()
    {
        var (output, stage) = Run(SampleConfig());

        var data = Read(stage, "Custom/Playlist_TeamRumble");
        // Each text property must carry Base history, the "Avalon" namespace, its key and its
        // text.
        foreach (var (prop, key, text) in new[] { ("UIDisplayName", "TR_Name", "Team Rumble"), ("UIDisplaySubName", "TR_Sub", "Twenty a side"), ("UIDescription", "TR_Desc", "Two teams, one island.") })
        {
            var t = Prop<TextPropertyData>(data, prop);
            Assert.Equal((TextHistoryType.Base, "Avalon", key, text), (t.HistoryType, t.Namespace.Value, t.Value.Value, t.CultureInvariantString.Value));
            // These plain strings are not stored as UTF-16, unlike the accented name in
            // Playlist_Duos.
            Assert.NotEqual(Encoding.Unicode, t.CultureInvariantString.Encoding);
        }
        Assert.Equal("EFortGameType::BR", Prop<EnumPropertyData>(data, "GameType").Value.ToString());
        // Writing the enum value also requires its name in the asset's name map.
        Assert.True(InNameMap(stage, "Custom/Playlist_TeamRumble", "EFortGameType::BR"));
        Assert.DoesNotContain(data, p => p.Name.ToString() is "ModifierList" or "bEnforceFullSquadInUI" or "EnforceSquadFill" or "bAllowSquadFillOption");
        // A teamSize of 20 sets both the team and the party size.
        Assert.Equal([20, 20], new[] { "MaxTeamSize", "MaxSocialPartySize" }.Select(k => Prop<IntPropertyData>(data, k).Value));
        // A playlist without MaxSquadSize does not have one added; the log says so.
        Assert.Contains("  Playlist_TeamRumble: no MaxSquadSize, keeps the asset default", output);
        Assert.Contains(data, p => p.Name.ToString() == "RatingType");

        var duos = Read(stage, "Custom/Playlist_Duos");
        Assert.Equal(Encoding.Unicode, Prop<TextPropertyData>(duos, "UIDisplayName").CultureInvariantString.Encoding);
        Assert.Equal("Dúos Élite", Prop<TextPropertyData>(duos, "UIDisplayName").CultureInvariantString.Value);
        Assert.NotEqual(Encoding.Unicode, Prop<TextPropertyData>(duos, "UIDisplaySubName").CultureInvariantString.Encoding);
        // a teamSize that is not a number leaves every size as it was
        Assert.Equal([2, 2, 2], new[] { "MaxTeamSize", "MaxSocialPartySize", "MaxSquadSize" }.Select(k => Prop<IntPropertyData>(duos, k).Value));

        var soloData = Read(stage, "Custom/Playlist_Solo");
        // The bool is set true, and both its property name and its type name must be in the name
        // map.
        Assert.True(Prop<BoolPropertyData>(soloData, "bAllowInGameMatchMaking").Value);
        Assert.True(InNameMap(stage, "Custom/Playlist_Solo", "bAllowInGameMatchMaking") && InNameMap(stage, "Custom/Playlist_Solo", "BoolProperty"));
        Assert.Contains("wrote Custom/Playlist_Solo: in-game matchmaking on", output);
        Assert.Contains("wrote Custom/Playlist_Duos: Dúos Élite Pairs", output);
    }

    [Fact]
    public void FillKeysAreReportedAndGameTypeIsSetOnlyWhereItExists()
    {
        var config = SampleConfig();
        // Playlist_Solo has no GameType and no fill keys; its existing bool is set by the matchmaking list
        var solo = config["playlists"]![0]!.DeepClone();
        solo["path"] = "Solo/Playlist_Solo";
        config["playlists"] = new JsonArray(config["playlists"]![0]!.DeepClone(), solo);
        // Only Duos stays in the matchmaking list now.
        config["inGameMatchmaking"] = new JsonArray("Custom/Playlist_Duos");

        var (output, stage) = Run(config);

        // The three fill keys removed from Playlist_TeamRumble each get their own "removed" log
        // line.
        Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("  Playlist_TeamRumble:") && l.EndsWith(" removed")));
        // Playlist_Solo has no fill keys, so it gets no fill-key lines.
        Assert.DoesNotContain("  Playlist_Solo: b", output);
        var data = Read(stage, "Solo/Playlist_Solo");
        Assert.DoesNotContain(data, p => p.Name.ToString() == "GameType");
        // GameType is not added where it was missing, and its enum value stays out of the name
        // map.
        Assert.False(InNameMap(stage, "Solo/Playlist_Solo", "EFortGameType::BR"));
        Assert.Equal(20, Prop<IntPropertyData>(data, "MaxTeamSize").Value);
        var duos = Read(stage, "Custom/Playlist_Duos");
        // Setting the bool on Duos leaves exactly one such property.
        Assert.Single(duos, p => p.Name.ToString() == "bAllowInGameMatchMaking");
        Assert.True(Prop<BoolPropertyData>(duos, "bAllowInGameMatchMaking").Value);
    }
}
