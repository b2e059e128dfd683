#pragma warning disable 1591   // documentation not needed within Interesting Levels
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace InterestingLevels;

/// <summary>
/// Interesting Levels: host-only. Applies each patch class on its own and reports how many
/// could be applied.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid    = "interestinglevels.repo";
    public const string Name    = "InterestingLevels";
    public const string Version = "1.4.2";

    internal static ManualLogSource Log;
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        BindConfig();
        Health.Verify();

        _harmony = new Harmony(Guid);

        // Each patch class is applied on its own: one failure (a game version that renamed
        // something, another mod's conflicting patch) switches off only that part of the mod
        // instead of all of it, and the player sees exactly which part.
        var patched = 0;
        var failed = 0;
        foreach (var t in typeof(Plugin).Assembly.GetTypes())
        {
            // Only types carrying a class-level HarmonyPatch attribute are patch classes; helper
            // types such as Acc and Catalog are skipped.
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            // The count goes up only after Patch returns, so a class that throws partway is
            // counted as failed and never as patched.
            try { _harmony.CreateClassProcessor(t).Patch(); patched++; }
            catch (System.Exception e)
            {
                failed++;
                Log.LogWarning($"[startup] {t.Name} could not be applied; that part of the mod is off: {e.Message}");
            }
        }

        // Optional map checksum watcher (MapChecksum.cs).
        try { NetWatcher.Create(); }
        catch (System.Exception e) { Log.LogInfo($"[startup] map checksum watcher not started: {e.Message}"); }

        // The failed count appears only when it is above zero, so a clean start shows just the
        // number of patched classes.
        Log.LogInfo($"{Name} {Version} loaded ({patched} patch classes{(failed > 0 ? $", {failed} failed" : "")}; {Health.Summary()}). Only the host needs this mod.");
    }

    /// <summary>
    /// Bind every option. If the file is too broken to read, it is set aside (so the settings
    /// are not lost for good) and binding runs once more with a fresh file.
    /// </summary>
    private void BindConfig()
    {
        // Binding runs before any patch class is applied, so patch code that reads Cfg finds its
        // entries already bound.
        try { Cfg.Bind(Config); }
        catch (System.Exception e)
        {
            Log.LogWarning($"[config] the config file couldn't be read ({e.Message}); it was set aside and recreated with defaults.");
            try
            {
                var path = Config.ConfigFilePath;
                if (System.IO.File.Exists(path))
                {
                    // Only one older copy is kept: an earlier ".bad" file is deleted so that Move
                    // does not throw because the target exists.
                    var bad = path + ".bad";
                    if (System.IO.File.Exists(bad)) System.IO.File.Delete(bad);
                    System.IO.File.Move(path, bad);
                }
                Config.Clear();   // BepInEx 5 API: forget cached values so the rebind is clean
                Config.Reload();
            }
            catch { /* the plugin carries on with whatever BepInEx recreated */ }
            // This second Bind is outside the inner try, so if it throws as well the exception
            // reaches Awake and startup stops there.
            Cfg.Bind(Config);
        }
    }
}

/// <summary>
/// Field accessors fetched once by name, so the plugin does not depend on the private names
/// staying exactly as they are. If a name ever disappears, the lookup returns nothing and
/// that part of the plugin is quietly switched off instead of crashing.
/// </summary>
internal static class Acc
{
    public static readonly AccessTools.FieldRef<LevelGenerator, int>   ModuleAmount    = Ref<LevelGenerator, int>("ModuleAmount");
    public static readonly AccessTools.FieldRef<LevelGenerator, int>   DeadEndAmount   = Ref<LevelGenerator, int>("DeadEndAmount");
    public static readonly AccessTools.FieldRef<LevelGenerator, int>   ExtractionAmount = Ref<LevelGenerator, int>("ExtractionAmount");
    public static readonly AccessTools.FieldRef<LevelGenerator, int>   SpecialAmount    = Ref<LevelGenerator, int>("SpecialAmount");
    /// <summary>
    /// The generic type must match the field's declared type exactly, or Ref logs the mismatch and
    /// returns null.
    /// </summary>
    public static readonly AccessTools.FieldRef<LevelGenerator, LevelGenerator.Tile[,]> LevelGrid = Ref<LevelGenerator, LevelGenerator.Tile[,]>("LevelGrid");
    public static readonly AccessTools.FieldRef<LevelGenerator, System.Collections.Generic.List<LevelGenerator.MegaTile>> MegaTiles = Ref<LevelGenerator, System.Collections.Generic.List<LevelGenerator.MegaTile>>("MegaTiles");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>  Waiting         = Ref<LevelGenerator, bool>("waitingForSubCoroutine");
    public static readonly AccessTools.FieldRef<LevelGenerator, float> Rarity1         = Ref<LevelGenerator, float>("ModuleRarity1");
    public static readonly AccessTools.FieldRef<LevelGenerator, float> Rarity2         = Ref<LevelGenerator, float>("ModuleRarity2");
    public static readonly AccessTools.FieldRef<LevelGenerator, float> Rarity3         = Ref<LevelGenerator, float>("ModuleRarity3");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>       DebugNormal     = Ref<LevelGenerator, bool>("DebugNormal");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>       DebugPassage    = Ref<LevelGenerator, bool>("DebugPassage");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>       DebugDeadEnd    = Ref<LevelGenerator, bool>("DebugDeadEnd");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>       DebugExtraction = Ref<LevelGenerator, bool>("DebugExtraction");
    public static readonly AccessTools.FieldRef<LevelGenerator, bool>       DebugMega       = Ref<LevelGenerator, bool>("DebugMega");
    public static readonly AccessTools.FieldRef<LevelGenerator, int>        DebugAmount     = Ref<LevelGenerator, int>("DebugAmount");
    public static readonly AccessTools.FieldRef<LevelGenerator, float>      DebugLevelSize  = Ref<LevelGenerator, float>("DebugLevelSize");
    public static readonly AccessTools.FieldRef<LevelGenerator, PrefabRef>  DebugModule     = Ref<LevelGenerator, PrefabRef>("DebugModule");
    /// <summary>
    /// This is kept as a plain FieldInfo because the type of the spawn list's elements is read only
    /// through Traverse in LastModuleSpawn.
    /// </summary>
    public static readonly FieldInfo ModuleSpawns = Field(typeof(LevelGenerator), "moduleSpawns");
    public static readonly AccessTools.FieldRef<Module, int>  GridX     = Ref<Module, int>("GridX");
    public static readonly AccessTools.FieldRef<Module, int>  GridY     = Ref<Module, int>("GridY");
    public static readonly AccessTools.FieldRef<Module, bool> StartRoom = Ref<Module, bool>("StartRoom");

    public static readonly AccessTools.FieldRef<ValuableDirector, int>   TotalMaxAmount = Ref<ValuableDirector, int>("totalMaxAmount");
    public static readonly AccessTools.FieldRef<ValuableDirector, float> TotalMaxValue  = Ref<ValuableDirector, float>("totalMaxValue");
    /// <summary>
    /// The order must match the ValuableVolume.Type values and the cases in PresetList, because
    /// SizeIndex uses the enum value as an index into this array.
    /// </summary>
    public static readonly string[] SizeNames = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };

    public static readonly AccessTools.FieldRef<RoundDirector, int>                        HaulGoal              = Ref<RoundDirector, int>("haulGoal");
    public static readonly AccessTools.FieldRef<RoundDirector, System.Collections.Generic.List<UnityEngine.GameObject>> ExtractionPointList = Ref<RoundDirector, System.Collections.Generic.List<UnityEngine.GameObject>>("extractionPointList");

    public static readonly AccessTools.FieldRef<ValuableObject, float> DollarValueCurrent = Ref<ValuableObject, float>("dollarValueCurrent");

    /// <summary>The lookup, or null with a note in the log when the game no longer has that field.</summary>
    internal static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
    {
        try
        {
            // A field that exists but has a different type is treated the same as a missing one,
            // so a retyped field switches its feature off instead of reading the wrong memory.
            var fi = AccessTools.Field(typeof(T), name);
            if (fi == null || fi.IsStatic || fi.FieldType != typeof(F))
            {
                Plugin.Log.LogInfo($"[access] {typeof(T).Name}.{name} not found (or changed type) - the part of the mod using it is off.");
                return null;
            }
            // This is a FieldRef and not a FieldInfo, so each read goes straight to the field
            // without reflection.
            return AccessTools.FieldRefAccess<T, F>(fi);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogInfo($"[access] {typeof(T).Name}.{name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The field itself, for values with a type known only at runtime.</summary>
    internal static FieldInfo Field(System.Type t, string name)
    {
        // This returns null on any failure, so every caller has to null-check the result before
        // calling GetValue.
        try { return AccessTools.Field(t, name); }
        catch { return null; }
    }

    /// <summary>A static float field by name, or the fallback.</summary>
    internal static float StaticFloat(System.Type t, string name, float fallback)
    {
        try
        {
            var fi = AccessTools.Field(t, name);
            // Only a static float counts; an instance field or a field of another type falls back
            // to the default.
            if (fi != null && fi.IsStatic && fi.FieldType == typeof(float)) return (float)fi.GetValue(null);
        }
        catch { }
        return fallback;
    }

    // Geometry, read rather than assumed (the constants are a safe fallback)
    internal static float TileSize    => StaticFloat(typeof(LevelGenerator), "TileSize", 5f);
    internal static float ModuleWidth => StaticFloat(typeof(LevelGenerator), "ModuleWidth", 3f);
    internal static float ModuleHeight => StaticFloat(typeof(LevelGenerator), "ModuleHeight", 1f);

    /// <summary>
    /// The field name is built from its parts, e.g. type "Normal" and tier 2 give
    /// "ModulesNormalShuffled_2"; a field that does not exist gives null.
    /// </summary>
    internal static System.Collections.Generic.List<PrefabRef> ShuffledList(LevelGenerator lg, string type, int tier)
        => Field(typeof(LevelGenerator), "Modules" + type + "Shuffled_" + tier)?.GetValue(lg) as System.Collections.Generic.List<PrefabRef>;

    internal static System.Collections.Generic.List<PrefabRef> LevelList(Level level, string type, int tier)
        => Field(typeof(Level), "Modules" + type + tier)?.GetValue(level) as System.Collections.Generic.List<PrefabRef>;

    /// <summary>
    /// A missing field, or one that is not an int, counts as zero special modules.
    /// </summary>
    internal static int LevelSpecialAmount(Level level)
    {
        var fi = Field(typeof(Level), "ModulesSpecialAmount");
        return fi != null && fi.FieldType == typeof(int) ? (int)fi.GetValue(level) : 0;
    }

    /// <summary>Prefab and grid position of the module spawn queued last.</summary>
    internal static bool LastModuleSpawn(LevelGenerator lg, out PrefabRef prefab, out int x, out int y)
    {
        // The outputs are set before any early return, so on false the prefab is null and the
        // position is -1,-1.
        prefab = null; x = y = -1;
        if (ModuleSpawns == null) return false;
        var list = ModuleSpawns.GetValue(lg) as System.Collections.IList;
        if (list == null || list.Count == 0) return false;
        // The last element is the spawn that was queued most recently.
        var spawn = list[list.Count - 1];
        if (spawn == null) return false;
        var t = Traverse.Create(spawn);
        prefab = t.Field("prefab").GetValue() as PrefabRef;
        // A spawn without x or y fields is read through Traverse's GetValue<int>, so it may come
        // back as 0 and not -1.
        x = t.Field("x").GetValue<int>();
        y = t.Field("y").GetValue<int>();
        return prefab != null;
    }

    /// <summary>
    /// size is not range-checked here, so it must be between 0 and 6 or SizeNames throws.
    /// </summary>
    internal static System.Collections.Generic.List<PrefabRef> DirectorValuables(ValuableDirector vd, int size)
        => Field(typeof(ValuableDirector), SizeNames[size] + "Valuables")?.GetValue(vd) as System.Collections.Generic.List<PrefabRef>;

    internal static int SizeIndex(ValuableVolume.Type t)
    {
        int i = (int)t;
        // Enum values outside 0 to 6 give -1, and callers treat -1 as an unusable size.
        return (i < 0 || i >= SizeNames.Length) ? -1 : i;
    }

    /// <summary>Every preset on a level (it can have more than one).</summary>
    internal static System.Collections.Generic.IEnumerable<LevelValuables> Presets(Level level)
    {
        if (level == null || level.ValuablePresets == null) yield break;
        foreach (var p in level.ValuablePresets) if (p != null) yield return p;
    }

    /// <summary>The list of one size in a preset.</summary>
    internal static System.Collections.Generic.List<PrefabRef> PresetList(LevelValuables lv, int size)
    {
        switch (size)
        {
            case 0: return lv.tiny;
            case 1: return lv.small;
            case 2: return lv.medium;
            case 3: return lv.big;
            case 4: return lv.wide;
            case 5: return lv.tall;
            case 6: return lv.veryTall;
        }
        return null;
    }
}
