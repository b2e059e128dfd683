using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace InterestingLevels;

// Haul goal.
//
// The game's own goal can count valuables that nobody can carry out. The patch
// lets the game roll the goal, then lowers it to what can actually be reached.
internal static class HaulGoal
{
    private const double BudgetMs = 40;

    internal static void Check(RoundDirector rd)
    {
        int rolled = Acc.HaulGoal(rd);
        int value = rolled;
        // A goal of zero or less is left as the game rolled it, and the jackpot is not boosted
        // either.
        if (rolled <= 0) return;

        // Reachability is measured from the truck's spot on the navigation mesh.
        LevelGenerator lg = LevelGenerator.Instance;
        Vector3 origin = lg != null && lg.LevelPathTruck != null ? lg.LevelPathTruck.transform.position : Vector3.zero;
        bool haveOrigin = false;
        Vector3 start = origin;
        // The truck's position is snapped to the navigation mesh within 4 units; if no point is
        // found, path checks are skipped for the whole scan.
        if (lg != null && lg.LevelPathTruck != null && NavMesh.SamplePosition(origin, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            haveOrigin = true;
            start = hit.position;
        }

        Stopwatch sw = Stopwatch.StartNew();
        NavMeshPath path = new NavMeshPath();
        float all = 0, reachable = 0;
        int count = 0, outOfReach = 0, timedOut = 0;
        foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (valuable == null) continue;
            float dollars = Acc.DollarValueCurrent(valuable);
            if (dollars <= 0) continue;
            count++;
            all += dollars;

            // A valuable met after the 40 ms budget is counted as reachable without a path query,
            // so a slow scan can only keep the goal higher, never lower it.
            if (!haveOrigin || sw.Elapsed.TotalMilliseconds > BudgetMs)
            {
                // Without a reference point, or out of time, count it rather
                // than lowering the goal. A goal set too high only costs work;
                // one set too low makes the level lie.
                reachable += dollars;
                timedOut++;
                continue;
            }
            if (Validation.Reachable(start, valuable.transform.position, path))
                reachable += dollars;
            else
                outOfReach++;
        }
        // Nothing to measure, or nothing reachable, keeps the rolled goal rather than setting it
        // to zero.
        if (count == 0 || reachable <= 0) return;

        // The run's one jackpot is left out of the sum, so the goal stays
        // reachable without it.
        float jackpot = Health.Run(Feature.Jackpot, () =>
            CrazyGame.Jackpot != null && Acc.DollarValueCurrent != null ? Acc.DollarValueCurrent(CrazyGame.Jackpot) : 0f, 0f);
        // Worked example: 10,000 reachable, a 1,500 jackpot and a safety factor of 0.9 give
        // floor(8,500 × 0.9) = 7,650. The Max keeps a jackpot worth more than the rest from
        // driving the goal negative.
        int set = Mathf.FloorToInt(Mathf.Max(0, reachable - jackpot) * Cfg.HaulGoalSafety.Value);

        string clamp = "";
        // The goal is only ever lowered, never raised; a set of zero leaves the rolled goal alone,
        // so a level never ends up with no goal.
        if (rolled > set && set > 0)
        {
            Acc.HaulGoal(rd) = set;
            clamp = $" -> lowered to {set} so it stays reachable{(jackpot > 0 ? " without the jackpot" : "")}";
            value = set;
        }

        // The jackpot reads the goal to scale itself, so boost it against the
        // goal in effect.
        if (CrazyGame.Jackpot != null)
        {
            // The goal is copied into a local so the lambda reads the value after any lowering.
            int goalNow = value;
            Health.Run(Feature.Jackpot, () => CrazyGame.BoostJackpot(goalNow), 0f);
        }

        Plugin.Log.LogInfo($"[haul] goal {rolled}{clamp}; {count} valuables worth {all:0} ({reachable:0} reachable, {outOfReach} out of reach" +
                           (timedOut > 0 ? $", {timedOut} not checked" : "") + $"); " +
                           $"sources: {ValuableBalancer.SourceSummary()} ({sw.Elapsed.TotalMilliseconds:0.0} ms)");
    }
}

// Missing game hooks.
//
// Every patch and every reflected field in the mod comes from one game build.
// What the mod can do is look once at start-up, turn the features whose hooks
// are gone off, say so in the log, and leave the ones that remain untouched.
internal sealed class Requirement
{
    public Feature Feature;
    public Type Type;
    public string Member;
    public bool IsMethod;
    public bool IsEnumerator;
    public string[] StateFields;
    public bool Optional;
}

internal static class Health
{
    // The member must still exist under the same name and, for coroutines, the
    // same shape: the state fields the mod moves. Parameter lists are not checked.
    internal static readonly Requirement[] Requirements =
    {
        M(Feature.Layout,         typeof(LevelGenerator), "TileGeneration"),
        M(Feature.ModuleTiers,    typeof(LevelGenerator), "PlanModule"),
        M(Feature.Clutter,        typeof(LevelGenerator), "GenerateDone"),
        M(Feature.History,        typeof(LevelGenerator), "GenerateDone"),
        M(Feature.Checksum,       typeof(LevelGenerator), "GenerateDone"),
        M(Feature.Verticality,    typeof(LevelGenerator), "GenerateDone"),
        E(Feature.StartRooms,     typeof(LevelGenerator), "StartRoomGeneration", "<>1__state"),
        M(Feature.Valuables,      typeof(ValuableDirector), "SetupHost"),
        E(Feature.Valuables,      typeof(ValuableDirector), "SetupHost", "<>1__state", "<_maxAmount>", "<_volumes>", "<_valuables>"),
        M(Feature.Valuables,      typeof(ValuableDirector), "SpawnValuable"),
        M(Feature.HaulGoal,       typeof(RoundDirector), "StartRoundLogic"),
        M(Feature.Pacing,         typeof(ExtractionPoint), "StateActive"),
        M(Feature.Pacing,         typeof(ExtractionPoint), "HaulGoalSet"),
        M(Feature.ModifierEffects, typeof(EnemyDirector), "AmountSetup"),

        // The generator and module fields the layout code reads and writes.
        F(Feature.Layout,         typeof(LevelGenerator), "LevelGrid"),
        F(Feature.Layout,         typeof(LevelGenerator), "ModuleAmount"),
        F(Feature.Layout,         typeof(LevelGenerator), "DeadEndAmount"),
        F(Feature.Layout,         typeof(LevelGenerator), "ExtractionAmount"),
        F(Feature.Layout,         typeof(LevelGenerator), "SpecialAmount"),
        F(Feature.Layout,         typeof(LevelGenerator), "MegaTiles"),
        F(Feature.Layout,         typeof(LevelGenerator), "waitingForSubCoroutine"),
        F(Feature.ModuleTiers,    typeof(LevelGenerator), "ModuleRarity1"),
        F(Feature.ModuleTiers,    typeof(LevelGenerator), "ModuleRarity2"),
        F(Feature.ModuleTiers,    typeof(LevelGenerator), "ModuleRarity3"),
        F(Feature.ModuleTiers,    typeof(LevelGenerator), "ModulesNormalShuffled_1"),
        F(Feature.Freshness,      typeof(LevelGenerator), "moduleSpawns"),
        F(Feature.Freshness,      typeof(LevelGenerator), "ModuleRotations"),
        F(Feature.Verticality,    typeof(LevelGenerator), "moduleSpawns"),
        F(Feature.Verticality,    typeof(Module), "GridX"),
        F(Feature.Verticality,    typeof(Module), "GridY"),
        M(Feature.StartRooms,     typeof(LevelGenerator), "FilterModulesWIP"),

        // Valuables.
        F(Feature.Valuables,      typeof(ValuableDirector), "totalMaxAmount"),
        F(Feature.Valuables,      typeof(ValuableDirector), "totalMaxValue"),
        F(Feature.Valuables,      typeof(ValuableDirector), "tinyValuables"),
        F(Feature.Valuables,      typeof(ValuableDirector), "veryTallValuables"),
        F(Feature.SpawnSpots,     typeof(Module), "StartRoom"),
        F(Feature.Clutter,        typeof(ValuableDirector), "tinyVolumes"),
        F(Feature.Clutter,        typeof(ValuableDirector), "veryTallVolumes"),
        M(Feature.Clutter,        typeof(PhysGrabObject), "Teleport"),
        F(Feature.Clutter,        typeof(Module), "GridX"),

        // Haul goal, pacing and modifiers.
        F(Feature.HaulGoal,       typeof(RoundDirector), "haulGoal"),
        F(Feature.HaulGoal,       typeof(ValuableObject), "dollarValueCurrent"),
        new Requirement { Feature = Feature.HaulGoal, Type = typeof(RoundDirector), Member = "extractionPointList", Optional = true },
        F(Feature.Checksum,       typeof(Module), "GridX"),
        F(Feature.Pacing,         typeof(ExtractionPoint), "stateStart"),
        F(Feature.Pacing,         typeof(ExtractionPoint), "isShop"),
        F(Feature.Pacing,         typeof(RoundDirector), "extractionPoints"),
        F(Feature.Pacing,         typeof(RoundDirector), "haulGoal"),
        M(Feature.ModifierEffects, typeof(EnemyDirector), "PickEnemies"),
        F(Feature.ModifierEffects, typeof(EnemyDirector), "enemiesDifficulty1"),
        F(Feature.ModifierEffects, typeof(EnemyDirector), "amountCurve1Value"),
        F(Feature.ModifierEffects, typeof(EnemyDirector), "totalAmount"),

        // Centerpiece.
        F(Feature.Centerpiece,    typeof(Level), "ModulesMega1"),
        F(Feature.Centerpiece,    typeof(LevelGenerator), "MegaTiles"),
        new Requirement { Feature = Feature.Centerpiece, Type = typeof(RunManager), Member = "megaModuleBadLuckCount", Optional = true },
        new Requirement { Feature = Feature.Centerpiece, Type = typeof(RunManager), Member = "megaModuleCooldownCount", Optional = true },
        new Requirement { Feature = Feature.ModifierEffects, Type = typeof(TruckScreenText), Member = "MessageSendCustom", IsMethod = true, Optional = true },
        new Requirement { Feature = Feature.ModifierEffects, Type = typeof(TruckScreenText), Member = "isTyping", Optional = true },

        // Escalation.
        M(Feature.Escalating,     typeof(RoundDirector), "ExtractionCompleted"),

        // Enemies: the fields and methods the nest and the escalation use.
        F(Feature.Nest,           typeof(EnemyParent), "difficulty"),
        F(Feature.Nest,           typeof(EnemyParent), "firstSpawnPoint"),
        F(Feature.Nest,           typeof(EnemyParent), "firstSpawnPointUsed"),
        F(Feature.Nest,           typeof(EnemyParent), "Spawned"),
        F(Feature.Nest,           typeof(EnemyParent), "Enemy"),
        F(Feature.Nest,           typeof(EnemyParent), "playerClose"),
        M(Feature.Nest,           typeof(EnemyParent), "SpawnedTimerPause"),
        M(Feature.Nest,           typeof(SemiFunc), "LevelPointsGetAll"),
        // The investigate state of a monster, and the method that sets it.
        F(Feature.Nest,           typeof(Enemy), "StateInvestigate"),
        F(Feature.Nest,           typeof(Enemy), "HasStateInvestigate"),
        M(Feature.Nest,           typeof(EnemyStateInvestigate), "Set"),
        F(Feature.Escalating,     typeof(EnemyParent), "difficulty"),
        F(Feature.Escalating,     typeof(EnemyParent), "DespawnedTimer"),
        F(Feature.Escalating,     typeof(EnemyParent), "Spawned"),
        M(Feature.Escalating,     typeof(EnemyParent), "Despawn"),
        M(Feature.Jackpot,        typeof(ValuableObject), "DollarValueSetRPC"),
        F(Feature.Jackpot,        typeof(ValuableObject), "dollarValueCurrent")
    };

    private static Requirement M(Feature f, Type t, string m) => new Requirement { Feature = f, Type = t, Member = m, IsMethod = true };
    private static Requirement E(Feature f, Type t, string m, params string[] fields) => new Requirement { Feature = f, Type = t, Member = m, IsMethod = true, IsEnumerator = true, StateFields = fields };
    private static Requirement F(Feature f, Type t, string m) => new Requirement { Feature = f, Type = t, Member = m };

    private static readonly Dictionary<Feature, string> Off = new Dictionary<Feature, string>();
    private static string _notice;

    // After the game changes, an individual invocation can still throw during a
    // level. A feature that fails stops touching the game for the rest of that
    // level instead of failing once per run step.
    private static readonly HashSet<Feature> OffThisLevel = new HashSet<Feature>();
    private static readonly HashSet<Feature> LoggedThisLevel = new HashSet<Feature>();
    internal static int FailuresThisLevel;

    // A feature that reads what another feature set up is useless without it, so
    // that whole field turns off with it rather than half-working.
    private static readonly Dictionary<Feature, Feature[]> DependsOn = new Dictionary<Feature, Feature[]>
    {
        { Feature.SpecialRooms, new[] { Feature.ModuleTiers } },
        { Feature.Modifiers, new[] { Feature.Layout } },
        { Feature.Similarity, new[] { Feature.Layout, Feature.History } },
        { Feature.Centerpiece, new[] { Feature.Layout } },
        { Feature.Shortcuts, new[] { Feature.Layout, Feature.ModuleTiers } },
        { Feature.Themes, new[] { Feature.Valuables } },
        { Feature.ModifierEffects, new[] { Feature.Modifiers } },
        { Feature.Nest, new[] { Feature.Valuables, Feature.ModifierEffects } },
        { Feature.Escalating, new[] { Feature.ModifierEffects } },
        { Feature.Pantry, new[] { Feature.Valuables } },
        { Feature.Domino, new[] { Feature.Valuables } },
        // The jackpot puts a valuable in the level and sets the goal afterwards.
        { Feature.Jackpot, new[] { Feature.Valuables, Feature.HaulGoal } },
        { Feature.Wildcard, new[] { Feature.Modifiers } },
        { Feature.Spiral, new[] { Feature.Layout } },
        { Feature.Stranded, new[] { Feature.Layout } },
    };

    internal static void Verify()
    {
        foreach (Requirement r in Requirements)
        {
            string missing = Check(r);
            if (missing == null) continue;
            // A missing optional member only logs and never turns its feature off.
            if (r.Optional)
            {
                Plugin.Log.LogInfo($"[startup] optional {missing} not found; a small part of {r.Feature} is skipped.");
                continue;
            }
            // Several requirements can name the same feature; Disable keeps the first reason and
            // ignores the rest.
            Disable(r.Feature, missing);
        }

        // Dependencies are resolved in a single pass over the dictionary. A chain only works where
        // the upstream entry is already off when its dependant is visited, so a feature switched
        // off later in this loop may not reach features that depend on it.
        foreach (KeyValuePair<Feature, Feature[]> link in DependsOn)
            foreach (Feature upstream in link.Value)
                if (Off.ContainsKey(upstream) && !Off.ContainsKey(link.Key))
                    Disable(link.Key, upstream + " is off");

        if (Off.Count == 0)
        {
            Plugin.Log.LogInfo($"[startup] all {Requirements.Length} game hooks found; every feature is on.");
            return;
        }
        _notice = "InterestingLevels: the game changed; " + string.Join(", ", Off.Keys) + " turned off (see log). The rest still works.";
        Plugin.Log.LogWarning("[startup] " + _notice);
    }

    private static string Check(Requirement r)
    {
        try
        {
            if (!r.IsMethod)
                return AccessTools.Field(r.Type, r.Member) == null ? "field " + r.Type.Name + "." + r.Member : null;

            MethodInfo method = AccessTools.Method(r.Type, r.Member);
            if (method == null) return "method " + r.Type.Name + "." + r.Member;
            if (!r.IsEnumerator) return null;

            MethodInfo next = AccessTools.EnumeratorMoveNext(method);
            if (next == null) return "coroutine " + r.Type.Name + "." + r.Member;

            // The compiler's state machine is a class nested inside the method.
            // Its fields are what the mod reads, writes, and hands references to.
            List<string> names = new List<string>();
            foreach (FieldInfo f in AccessTools.GetDeclaredFields(next.DeclaringType))
                names.Add(f.Name);
            foreach (string wanted in r.StateFields ?? Array.Empty<string>())
                if (!names.Any(n => n == wanted || n.StartsWith(wanted)))
                    return "coroutine state " + r.Type.Name + "." + r.Member + ":" + wanted;
            return null;
        }
        catch (Exception e)
        {
            // A reflection exception is reported as a missing member, so the feature turns off
            // instead of start-up failing.
            return r.Type?.Name + "." + r.Member + " (" + e.Message + ")";
        }

    }

    /// <summary>
    /// Idempotent: the first reason recorded for a feature wins.
    /// </summary>
    internal static void Disable(Feature f, string why)
    {
        if (Off.ContainsKey(f)) return;
        Off[f] = why;
        Plugin.Log.LogWarning($"[startup] {f} is off: {why} is missing after a game update. The game's own behaviour is used for it.");
    }

    internal static bool Patchable(Feature f) => !Off.ContainsKey(f);

    // One switch for run steps: off at start-up, our option, or off because the
    // feature already failed during this very level.
    internal static bool On(Feature f)
        => Cfg.Enabled.Value && !Off.ContainsKey(f) && !OffThisLevel.Contains(f);

    // Called once per loaded level. The cost breakdown is reset here too.
    internal static void BeginLevel()
    {
        OffThisLevel.Clear();
        LoggedThisLevel.Clear();
        FailuresThisLevel = 0;
        Perf.Reset();
    }

    // Where the single failures are caught: run every step inside here so it
    // either finishes, or is switched off for the rest of the level.
    internal static bool Run(Feature f, Action step)
    {
        // Once a feature has failed, its later steps in the same level return the fallback without
        // running.
        if (!On(f)) return false;
        long started = Stopwatch.GetTimestamp();
        // The forced test failure is thrown inside the try, so it goes through exactly the same
        // path as a real failure.
        try { Debugging.MaybeFail(f); step(); return true; }
        catch (Exception e) { Fail(f, e); return false; }
        finally { Perf.Add(f, started); }
    }

    internal static T Run<T>(Feature f, Func<T> step, T fallback)
    {
        if (!On(f)) return fallback;
        long started = Stopwatch.GetTimestamp();
        try { Debugging.MaybeFail(f); return step(); }
        catch (Exception e) { Fail(f, e); return fallback; }
        finally { Perf.Add(f, started); }
    }

    // Logged once per feature per level.
    internal static void Fail(Feature f, Exception e)
    {
        // Every failure is counted, but only the first one per feature per level is logged.
        OffThisLevel.Add(f);
        FailuresThisLevel++;
        if (!LoggedThisLevel.Add(f)) return;
        string where = $"level '{MapState.LevelName}', seed {MapState.Seed}";
        if (e is ForcedFailure)
            Plugin.Log.LogInfo($"[test] forced failure in {f} ({where}): skipped for this level, the game's behaviour is used instead.");
        else
            Plugin.Log.LogWarning($"[{f}] skipped for this level ({where}): {e.GetType().Name}: {e.Message}" +
                (Cfg.DebugLogging.Value ? "\n" + e.StackTrace : ""));
    }

    // Shows the start-up notice once, then forgets it.
    internal static void ShowNoticeOnce()
    {
        if (_notice == null) return;
        string notice = _notice;
        _notice = null;
        // The notice has already been cleared before the UI call, so a failure there drops it
        // instead of retrying every time.
        try { SemiFunc.UIFocusText(notice, Color.white, new Color(1f, 0.5f, 0.3f), 8); } catch { }
    }

    internal static string Summary()
        => Off.Count == 0 ? "all features on" : "off after startup checks: " + string.Join(", ", Off.Keys);
}

// Time spent in each feature during the current level, in milliseconds.
internal static class Perf
{
    /// <summary>
    /// Indexed by the enum's integer value, which assumes the Feature values run from 0 without
    /// gaps.
    /// </summary>
    private static readonly double[] Ms = new double[Enum.GetValues(typeof(Feature)).Length];
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; tick frequency depends on the platform.
    /// </summary>
    private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

    internal static void Add(Feature f, long startTimestamp)
        => Ms[(int)f] += (Stopwatch.GetTimestamp() - startTimestamp) * TickMs;

    internal static void Reset()
    {
        for (int i = 0; i < Ms.Length; i++) Ms[i] = 0;
    }

    internal static double Total
    {
        get
        {
            double sum = 0;
            foreach (double ms in Ms) sum += ms;
            return sum;
        }
    }

    internal static string Describe()
    {
        List<string> parts = new List<string>();
        foreach (Feature f in Enum.GetValues(typeof(Feature)))
            if (Ms[(int)f] >= 0.05) parts.Add($"{f} {Ms[(int)f]:0.0}");
        return $"{Total:0.0} ms" + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
    }
}
