/*
 * Starts the example program once per test in a fresh config folder and checks the startup lines
 * and the config file it writes.
 */
namespace InterestingLevels.Tests;

public class StartTests
{
    [Fact]
    public void Start_finds_every_hook_applies_every_patch_and_writes_the_config()
    {
        var dir = Host.NewConfigDir();
        var output = Host.Run(dir, "--levels", "0");
        Assert.Contains("[startup] all 76 game hooks found; every feature is on.", output);
        Assert.Contains("InterestingLevels 1.4.2 loaded (12 patch classes; all features on). Only the host needs this mod.", output);
        var cfg = File.ReadAllText(Host.ConfigFile(dir));
        foreach (var section in new[] { "[0. Info]", "[1. General]", "[2. Layout]", "[3. Special rooms]", "[5. Valuables]", "[7. Clutter]", "[8. Advanced]", "[9. Testing]" })
            Assert.Contains(section, cfg);
    }

    [Fact]
    public void A_broken_config_is_set_aside_and_recreated_with_defaults()
    {
        var dir = Host.NewConfigDir();
        // The stray line makes the whole file unreadable, so it is kept as .bad and replaced by a
        // new file with defaults, which sets Enabled back to true.
        File.WriteAllText(Host.ConfigFile(dir), "[1. General]\nEnabled = false\nthis line is no setting\n");
        var output = Host.Run(dir, "--levels", "0");
        Assert.Contains("[config] the config file couldn't be read", output);
        Assert.Contains("this line is no setting", File.ReadAllText(Host.ConfigFile(dir) + ".bad"));
        Assert.Contains("Enabled = true", File.ReadAllText(Host.ConfigFile(dir)));
        Assert.Contains("12 patch classes; all features on", output);
    }
}
