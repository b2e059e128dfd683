using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InterestingLevels.Tests;

/// <summary>The plugin loaded once into the test process by the stand-in loader, and the stand-in game
/// playing levels through it.</summary>
internal static class World
{
    internal static readonly string ConfigDir = Host.NewConfigDir();
    internal static readonly RunManager Run;
    private static readonly List<string> Lines = new();

    static World()
    {
        Paths.ConfigPath = ConfigDir;
        ManualLogSource.Written += (_, text) => { lock (Lines) Lines.Add(text); };
        Chainloader.Load(typeof(Plugin).Assembly);
        Cfg.FixedSeed.Value = 11;
        Run = Game.Start(GameData.Load(null), 7);
    }

    internal static Level Manor => Run.levels[0];
    internal static Level Station => Run.levels[1];

    /// <summary>Plays one level with the given settings (put back afterwards); returns the plugin's log lines.</summary>
    internal static List<string> Play(Level level, Action? settings = null)
    {
        var saved = Snapshot();
        Lines.Clear();
        try
        {
            Run.levelsCompleted = 0;
            settings?.Invoke();
            Game.PlayLevel(level);
        }
        finally { Restore(saved); }
        return Lines.ToList();
    }

    /// <summary>Plays up to tries levels (looking at each as PlayAndLook does), until one shows what a rolled
    /// feature should; returns the last log.</summary>
    internal static List<string> PlayUntil(Level level, Func<List<string>, bool> shown, Action? settings = null,
        Action? look = null, string at = "[level ", int tries = 4)
    {
        var log = PlayAndLook(level, settings, look ?? (() => { }), at);
        for (int i = 1; i < tries && !shown(log); i++) log = PlayAndLook(level, settings, look ?? (() => { }), at);
        return log;
    }

    /// <summary>Plays one level while another mod (Harmony id) patches the game's method, with the plugin's
    /// once-a-session check for other mods (the static flag checkedField of owner) made afresh.</summary>
    internal static List<string> PlayBesideOtherMod(Level level, string id, System.Reflection.MethodBase method, Type owner, string checkedField)
    {
        var other = new HarmonyLib.Harmony(id);
        var checkedOnce = owner.GetField(checkedField, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        other.Patch(method, postfix: new HarmonyLib.HarmonyMethod(typeof(World), nameof(Nothing)));
        checkedOnce.SetValue(null, false);
        try { return Play(level); }
        finally { other.UnpatchAll(id); checkedOnce.SetValue(null, false); }
    }

    private static void Nothing() { }

    /// <summary>Runs body with these lists of the game's data emptied, and fills them again afterwards.</summary>
    internal static void WithoutEntries(IList<List<PrefabRef>> lists, Action body)
    {
        var saved = lists.Select(l => l.ToList()).ToList();
        foreach (var l in lists) l.Clear();
        try { body(); }
        finally { for (int i = 0; i < lists.Count; i++) lists[i].AddRange(saved[i]); }
    }

    /// <summary>The game's entry for a valuable by its name.</summary>
    internal static PrefabRef Valuable(string name)
        => Run.levels.SelectMany(l => l.ValuablePresets).SelectMany(p => Enumerable.Range(0, 7).SelectMany(p.ListOf)).First(r => r.PrefabName == name);

    /// <summary>Starts the session's map history and the stand-in game's rolls afresh, so rolls don't depend on
    /// what earlier tests played.</summary>
    internal static void StartAfresh()
    {
        typeof(HistoryStore).GetField("_h", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, new Planning.History());
        UnityEngine.Random.InitState(7);
    }

    /// <summary>Plays one level and runs look while it stands, when a line starting with at is logged.</summary>
    internal static List<string> PlayAndLook(Level level, Action? settings, Action look, string at = "[level ")
    {
        void Probe(string source, string text) { if (text.StartsWith(at)) look(); }
        ManualLogSource.Written += Probe;
        try { return Play(level, settings); }
        finally { ManualLogSource.Written -= Probe; }
    }

    private static Dictionary<System.Reflection.FieldInfo, object> Snapshot()
        => typeof(Cfg).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Where(f => f.GetValue(null) is BepInEx.Configuration.ConfigEntryBase)
            .ToDictionary(f => f, f => f.FieldType.GetProperty("Value")!.GetValue(f.GetValue(null))!);

    private static void Restore(Dictionary<System.Reflection.FieldInfo, object> saved)
    {
        foreach (var (f, v) in saved) f.FieldType.GetProperty("Value")!.SetValue(f.GetValue(null), v);
    }
}
