using System.Diagnostics;

namespace InterestingLevels.Tests;

/// <summary>Runs the example (BepInEx's loader and the stand-in game) in its own process, as the README does.</summary>
internal static class Host
{
    internal static string NewConfigDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "il-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string ConfigFile(string dir) => Path.Combine(dir, "interestinglevels.repo.cfg");

    /// <summary>Plays the example with these options; returns its console output.</summary>
    internal static string Run(string configDir, params string[] args)
    {
        var example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(example);
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(configDir);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"example exited with {p.ExitCode}: {err.Result}\n{output}");
        return output;
    }

    /// <summary>Writes one setting into the config file, after a first start has written it.</summary>
    internal static void Set(string configDir, string key, string value)
    {
        var path = ConfigFile(configDir);
        var lines = File.ReadAllLines(path).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l).ToArray();
        File.WriteAllLines(path, lines);
    }
}
