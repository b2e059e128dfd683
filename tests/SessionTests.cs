/*
 * Runs the example program as a separate process with a fresh config folder, so files written by
 * one run are read by the next. Host.Set edits a setting in the config file between runs, which is
 * how these tests reach states a first run doesn't have.
 */
namespace InterestingLevels.Tests;

/// <summary>Jobs that span sessions or the start, run through the example's own process.</summary>
public class SessionTests
{
    [Fact]
    public void History_and_verticality_are_kept_between_sessions_and_the_catalog_is_written()
    {
        var dir = Host.NewConfigDir();
        // The first run's two levels are remembered, so the second run in the same folder starts
        // with 2 maps.
        var first = Host.Run(dir, "--levels", "2");
        Assert.Contains("[history] 0 recent map(s) remembered", first);
        Assert.Contains("[catalog] prepared in the menu: ", first);
        Assert.Contains("[catalog] skipping valuable 'Valuable Giant Totem' (relics)", first);
        Assert.Contains("[valuables] 1 broken valuable entry left out", first);
        Assert.Contains("Valuable Space Gem", File.ReadAllText(Path.Combine(dir, "InterestingLevels.catalog.txt")));
        Assert.Contains(File.ReadAllLines(Path.Combine(dir, "InterestingLevels.vertical.txt")), l => l.StartsWith("Level/"));
        var second = Host.Run(dir, "--levels", "1");
        Assert.Contains("[history] 2 recent map(s) remembered", second);
    }

    [Fact]
    public void An_older_config_version_is_noted_and_its_settings_kept()
    {
        var dir = Host.NewConfigDir();
        // A run with 0 levels only writes the config, which is then marked as version 5 with one
        // changed setting.
        Host.Run(dir, "--levels", "0");
        Host.Set(dir, "Config version", "5");
        Host.Set(dir, "Vault chance", "0.9");
        var output = Host.Run(dir, "--levels", "0");
        Assert.Contains("[config] updated from version 5 to 6; your settings were kept.", output);
        var cfg = File.ReadAllText(Host.ConfigFile(dir));
        Assert.Contains("Vault chance = 0.9", cfg);
        Assert.Contains("Config version = 6", cfg);
    }

    [Fact]
    public void In_a_room_the_host_publishes_its_map_checksum_and_tallies_the_players_and_a_client_compares()
    {
        var dir = Host.NewConfigDir();
        Host.Run(dir, "--levels", "0");
        Host.Set(dir, "Debug logging", "true");
        Host.Set(dir, "Monster Nest chance", "1");
        Host.Set(dir, "Ease in at the start of a run", "false");
        // One of the seven players matches the host's map and the other 6 lack the mod; a nest
        // chance of 1 makes the Monster Nest appear.
        var output = Host.Run(dir, "--levels", "4", "--players", "7");
        Assert.Contains("[checksum] map ", output);
        Assert.Contains("player(s) with the mod matched the host's map; 6 without it", output);
        Assert.Contains("Monster Nest: 2 monster(s) guard it", output);
        // A client run in the same folder must report the same map as the host's.
        Assert.Contains("[checksum] map matches the host's.", Host.Run(dir, "--levels", "1", "--client"));
    }
}
