using System;

namespace InterestingLevels;

// A way to prove that the safety net is real. A feature named here fails the
// next time it runs a step, and is then switched off for the rest of the level
// exactly like a step that failed for real. With the option left unset nothing
// changes, so shipping it costs nothing.
internal sealed class ForcedFailure : Exception
{
    public ForcedFailure(string where) : base($"forced failure for testing in {where}") { }
}

internal static class Debugging
{
    internal static void MaybeFail(Feature f)
    {
        string forced = Cfg.ForceFailure?.Value;
        // An empty option or "None" makes this a no-op for every feature.
        if (string.IsNullOrEmpty(forced) || forced == "None") return;
        // "All" fails every feature; other names match case-insensitively.
        if (string.Equals(forced, f.ToString(), StringComparison.OrdinalIgnoreCase) || forced == "All")
            throw new ForcedFailure(f.ToString());
    }

    // One more value for the same option: asks for a slow layout, so the
    // generation timeouts can be exercised without editing anything.
    internal static bool SlowLayout => Cfg.ForceFailure?.Value == "SlowLayout";
}
