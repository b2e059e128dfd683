/*
 * Keeps one JSON line per round in a size-capped log under the BepInEx config folder. LevelReady
 * closes any record still open, then starts a new one from the built layout, its features and the
 * starting loot figures. While the round stays a level, Tick refreshes loot-budget, extraction,
 * haul and death figures, but only on the master client or in singleplayer. Close turns the record
 * into a line and hands the file write to the thread pool. The open record lives in a single
 * static field, so one round is tracked at a time, and LevelReady or leaving the level ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using InterestingLevels.Planning;
using UnityEngine;

namespace InterestingLevels;

/// One JSON line per finished level-1 round, so changes to the loot and level tuning can
/// be judged from real play instead of from how a round feels.
internal static class Tuning
{
    // Field reflection via the shared cache.
    private static readonly HarmonyLib.AccessTools.FieldRef<RoundDirector, bool> AllDone =
        Acc.Ref<RoundDirector, bool>("allExtractionPointsCompleted");
    /// <summary>
    /// Tick checks each of these accessors for null before calling it, so a field that could not be
    /// resolved leaves its figure at zero instead of failing the round.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<RoundDirector, int>
        PointsDone = Acc.Ref<RoundDirector, int>("extractionPointsCompleted"),
        Points = Acc.Ref<RoundDirector, int>("extractionPoints"),
        TotalHaul = Acc.Ref<RoundDirector, int>("totalHaul");
    private static readonly HarmonyLib.AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
        Acc.Ref<PlayerAvatar, bool>("deadSet");

    private static readonly object FileLock = new();
    /// <summary>
    /// Instance IDs of players seen dead this round. A death counts only when a player enters this
    /// set, so lying dead across many ticks counts once. LevelReady clears it.
    /// </summary>
    private static readonly HashSet<int> DeadNow = new();

    /// <summary>
    /// Mutable snapshot of one round. LevelReady fills the identity and layout fields, Tick
    /// overwrites the progress fields, and Json serializes it. Fields ending in K are in thousands,
    /// which Json multiplies by 1000.
    /// </summary>
    private sealed class Record
    {
        public string RunId, Level, Shape, Modifiers;
        public int LevelNumber, Chapter, Rooms, Players;
        public List<string> Features = new();
        public int Count, Goal, Points, PointsDone, Haul, Deaths;
        public double Total, Average;
        public bool Completed;
        public float StartedAt;

        // The valuable budget
        public double VanillaCount, VanillaValueK, BudgetK, VanillaBudgetK;
        /// <summary>
        /// Also in thousands, like the K fields.
        /// </summary>
        public double Raised, Lowered;
        public int VanillaLimit, Cap, Floor, FloorKept;
        public bool CapStop;
        public string Grants = "";
    }

    /// <summary>
    /// Null means there is nothing to write; both Tick and Close return early on it.
    /// </summary>
    private static Record _open;
    private static string _runId;
    private static int _lastLevel;

    internal static string PathNow
        => Path.Combine(BepInEx.Paths.ConfigPath, "InterestingLevels.tuning.jsonl");

    private static string PathOld
        => Path.Combine(BepInEx.Paths.ConfigPath, "InterestingLevels.tuning.old.jsonl");

    /// <summary>
    /// Checked when a record opens and again in Close, so switching logging off mid-round drops
    /// that round's line.
    /// </summary>
    internal static bool On => Cfg.TuningLog.Value && Cfg.Enabled.Value;

    /// Called after a game level has been built, before anything reads the layout.
    internal static void LevelReady(LevelGenerator lg)
    {
        Close();  // a round never reaches "finished" when an elevator is abandoned
        if (!On || lg == null) return;

        // Example: with _lastLevel 3, n = 4 keeps the run ID, while n = 3 or n = 1 starts a new
        // one stamped with the local time to the second.
        int n = Crazy.Level(out int chapter, out _);
        // New round when it restarts or counts back: the same level again, an abandoned
        // round, or the jump back to level 1 after a finished run.
        if (_runId == null || n <= 1 || n <= _lastLevel)
            _runId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        _lastLevel = n;

        // The plan is used only when MapState reports it for this generator; otherwise Rooms falls
        // back to the module count and Shape reads "Game".
        Plan plan = MapState.IsCurrent(lg) ? MapState.Plan : null;
        var r = new Record
        {
            RunId = _runId,
            LevelNumber = n,
            Chapter = chapter,
            Level = MapState.LevelName,
            Shape = MapState.FromLayout && plan != null ? plan.Shape.ToString() : "Game",
            Modifiers = MapState.ModifierName,
            Rooms = plan != null ? plan.RoomCount
                                 : (Acc.ModuleAmount != null ? Acc.ModuleAmount(lg) : 0),
            StartedAt = Time.realtimeSinceStartup,
        };
        // The player list may throw or be null this early, which leaves zero; Tick later raises
        // the count with Math.Max.
        try { r.Players = SemiFunc.PlayerGetList()?.Count ?? 0; } catch { }

        if (plan != null)
        {
            // What this level offered, beyond where it sits in the table.
            foreach (var kv in plan.TaggedRooms) r.Features.Add(kv.Key.ToString());
            // Each non-None theme is added once. The Contains check runs against the whole list,
            // so a theme whose name matches a tagged room is not repeated.
            foreach (var kv in ThemedRooms.All)
                if (kv.Value != LootTheme.None && !r.Features.Contains(kv.Value.ToString()))
                    r.Features.Add(kv.Value.ToString());
            if (plan.Centerpiece.HasValue) r.Features.Add("Centerpiece");
            if (plan.ShortcutCells.Count > 0)
                r.Features.Add(plan.MiniShortcut ? "SmallShortcut" : "Shortcut");
            if (plan.Shape == Shape.Spiral)
                r.Features.Add(plan.MiniSpiral ? "SmallSpiral" : "Spiral");
            // Featured rooms that were placed.
            foreach (CrazyRoom kind in CrazyGame.PlacedKinds()) r.Features.Add(kind.ToString());
        }
        if (MapState.Wildcard) r.Features.Add("Wildcard");
        if (MapState.Stranded) r.Features.Add("Stranded");
        if (MapState.Escalating) r.Features.Add("Escalating");

        // Baseline now; updated on change.
        r.Count = LootBudget.Count;
        // Seeded here so a round whose valued count never grows still logs its starting figures.
        r.Total = LootBudget.Total;
        r.Average = LootBudget.AverageValue;
        DeadNow.Clear();
        _open = r;
    }

    /// Called periodically while a round runs: only watches, never collects.
    internal static void Tick()
    {
        if (_open == null) return;
        bool inLevel;
        try { inLevel = SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena(); }
        catch { inLevel = false; }
        // Leaving the level or entering the arena ends the round and writes its line.
        if (!inLevel) { Close(); return; }
        // Only the authoritative side watches for progress.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { _open = null; return; }
        Record r = _open;

        if (LootBudget.Count > r.Count)   // the valued count only grows during a round
        {
            r.Count = LootBudget.Count;
            r.Total = LootBudget.Total;
            r.Average = LootBudget.AverageValue;
        }
        // Budget figures are copied whole on every tick while a plan exists, so the line holds the
        // last tick's values.
        LootPlan p = LootBudget.Plan;
        if (p != null)
        {
            LootLedger l = LootBudget.Ledger;
            r.VanillaCount = p.VanillaCount;
            r.VanillaValueK = p.VanillaValueK;
            r.VanillaBudgetK = p.VanillaBudget;
            r.VanillaLimit = p.VanillaTotal;
            r.Cap = p.Cap;
            r.Floor = p.Floor;
            r.BudgetK = l.Budget;
            r.Raised = l.Raised;
            r.Lowered = l.Lowered;
            r.FloorKept = l.FloorKept;
            r.CapStop = l.CapStops > 0;
            var g = new List<string>();
            // Grants that asked for nothing are left out. Example: a grant named X that asked 3
            // and got 2 is written "X:2/3", and entries are joined with commas.
            foreach (LootGrant grant in p.Grants)
                if (grant.Asked != 0) g.Add($"{grant.Name}:{grant.Granted}/{grant.Asked}");
            if (p.GoldRush) g.Add("gold rush:x0.7");
            r.Grants = string.Join(",", g);
        }
        RoundDirector rd = RoundDirector.instance;
        if (rd != null)
        {
            // Only a positive goal replaces the stored one, so a later zero read keeps the earlier
            // goal. Completed never goes back to false once set.
            if (Acc.HaulGoal != null) { int h = Acc.HaulGoal(rd); if (h > 0) r.Goal = h; }
            if (Points != null) r.Points = Points(rd);
            if (PointsDone != null) r.PointsDone = PointsDone(rd);
            if (TotalHaul != null) r.Haul = TotalHaul(rd);
            if (AllDone != null && AllDone(rd)) r.Completed = true;
        }
        if (DeadSet != null)
        {
            List<PlayerAvatar> players = null;
            try { players = SemiFunc.PlayerGetList(); } catch { }
            if (players != null)
            {
                // Keeps the largest count seen, so a player leaving mid-round does not lower it.
                r.Players = Math.Max(r.Players, players.Count);
                foreach (PlayerAvatar player in players)
                {
                    if (player == null) continue;
                    int id = player.GetInstanceID();
                    bool dead = DeadSet(player);
                    // Example: dead on tick 1 counts 1; still dead on tick 2, Add returns false
                    // and nothing is counted; alive on tick 3, the ID is removed; dead again on
                    // tick 4 counts 2.
                    if (dead && DeadNow.Add(id)) r.Deaths++;
                    else if (!dead) DeadNow.Remove(id);
                }
            }
        }
    }

    internal static void Close()
    {
        // Cleared first, so a repeated Close or a later Tick cannot write the same round twice.
        Record r = _open;
        _open = null;
        if (r == null || !On) return;
        // The line is built on the calling thread, so the worker touches neither the Record nor
        // Unity's Time.
        string line = Json(r, Time.realtimeSinceStartup - r.StartedAt);
        // At least 32 KB. Example: a setting of 10 gives 32768 bytes, and 100 gives 102400.
        long cap = Math.Max(32, Cfg.TuningLogMaxKB.Value) * 1024L;
        string path = PathNow, old = PathOld;
        // Off the game thread: level handoffs can be frame-sensitive.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Serializes queued writes, so a rotation and an append from two closes cannot
                // interleave.
                lock (FileLock)
                {
                    var fi = new FileInfo(path);
                    // Rotation is checked before the append, so the current file can exceed the
                    // cap by one line. The old copy is replaced each time, so at most two files
                    // exist.
                    if (fi.Exists && fi.Length > cap)
                    {
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    // UTF-8 without a byte-order mark, so the file's first line also parses as
                    // plain JSON.
                    File.AppendAllText(path, line + "\n",
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo("[tuning] couldn't write the tuning log: " + e.Message); }
        });
    }

    /// <summary>
    /// Builds the object by hand in a fixed key order and formats the rounded doubles with the
    /// invariant culture. Chapter is written only when it is above zero; every other key is always
    /// present.
    /// </summary>
    private static string Json(Record r, float seconds)
    {
        var sb = new StringBuilder(320);
        var C = CultureInfo.InvariantCulture;
        sb.Append('{');
        Str(sb, "run", r.RunId); sb.Append(',');
        sb.Append("\"level\":").Append(r.LevelNumber).Append(',');
        if (r.Chapter > 0) sb.Append("\"chapter\":").Append(r.Chapter).Append(',');
        Str(sb, "type", r.Level); sb.Append(',');
        sb.Append("\"rooms\":").Append(r.Rooms).Append(',');
        sb.Append("\"players\":").Append(r.Players).Append(',');
        Str(sb, "shape", r.Shape); sb.Append(',');
        sb.Append("\"features\":[");
        for (int i = 0; i < r.Features.Count; i++)
        {
            if (i > 0) sb.Append(',');
            Quote(sb, r.Features[i]);
        }
        sb.Append("],");
        sb.Append("\"modifiers\":[");
        if (!string.IsNullOrEmpty(r.Modifiers) && r.Modifiers != "None")
        {
            // "A+B" becomes ["A","B"], while an empty string or "None" gives [].
            string[] ms = r.Modifiers.Split('+');       // stored "A+B"
            for (int i = 0; i < ms.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Quote(sb, ms[i].Trim());
            }
        }
        sb.Append("],");
        sb.Append("\"valuables\":").Append(r.Count).Append(',');
        sb.Append("\"valueTotal\":").Append(Math.Round(r.Total).ToString(C)).Append(',');
        sb.Append("\"valueAverage\":").Append(Math.Round(r.Average).ToString(C)).Append(',');
        // The valuable budget: how far off the granter is, and what it did.
        sb.Append("\"vanillaValuables\":").Append(Math.Round(r.VanillaCount, 1).ToString(C)).Append(',');
        // Example: 12.3456 thousand becomes 12346.
        sb.Append("\"vanillaValue\":").Append(Math.Round(r.VanillaValueK * 1000).ToString(C)).Append(',');
        // What vanilla matched those stats with: the loot curve's budget for this position.
        sb.Append("\"vanillaBudget\":")
            .Append(Math.Round(r.VanillaBudgetK * 1000).ToString(C)).Append(',');
        sb.Append("\"vanillaLimit\":").Append(r.VanillaLimit).Append(',');
        // Example: 30 valuables against a vanilla count of 25 gives 1.2, and zero is written when
        // there is no vanilla count. valueRatio scales Total to thousands first: a Total of 15000
        // against 12 gives 1.25.
        sb.Append("\"countRatio\":")
            .Append((r.VanillaCount > 0 ? Math.Round(r.Count / r.VanillaCount, 2) : 0d).ToString(C)).Append(',');
        sb.Append("\"valueRatio\":")
            .Append((r.VanillaValueK > 0 ? Math.Round(r.Total * 0.001 / r.VanillaValueK, 2) : 0d).ToString(C)).Append(',');
        sb.Append("\"budget\":").Append(Math.Round(r.BudgetK * 1000).ToString(C)).Append(',');
        sb.Append("\"budgetRaised\":").Append(Math.Round(r.Raised * 1000).ToString(C)).Append(',');
        sb.Append("\"budgetLowered\":").Append(Math.Round(r.Lowered * 1000).ToString(C)).Append(',');
        sb.Append("\"cap\":").Append(r.Cap).Append(',');
        sb.Append("\"capReached\":").Append(r.CapStop ? "true" : "false").Append(',');
        sb.Append("\"floor\":").Append(r.Floor).Append(',');
        sb.Append("\"floorKept\":").Append(r.FloorKept).Append(',');
        Str(sb, "lootFeatures", r.Grants); sb.Append(',');
        sb.Append("\"haulGoal\":").Append(r.Goal).Append(',');
        sb.Append("\"hauled\":").Append(r.Haul).Append(',');
        sb.Append("\"extractions\":").Append(r.Points).Append(',');
        sb.Append("\"extractionsDone\":").Append(r.PointsDone).Append(',');
        sb.Append("\"completed\":").Append(r.Completed ? "true" : "false").Append(',');
        sb.Append("\"deaths\":").Append(r.Deaths).Append(',');
        // Real time since the record opened, which Time.timeScale does not affect.
        sb.Append("\"seconds\":").Append(Mathf.RoundToInt(seconds)).Append(',');
        Str(sb, "version", Plugin.Version);
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Writes "key":"value", with a null value written as an empty string.
    /// </summary>
    private static void Str(StringBuilder sb, string key, string value)
    {
        Quote(sb, key); sb.Append(':'); Quote(sb, value ?? "");
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        string v = s ?? "";
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                         else sb.Append(c); break;
            }
        }
        sb.Append('"');
    }
}
