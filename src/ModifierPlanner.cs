/*
 * Holds the per-level planning state for the generator and hooks several game methods to act on
 * it. MapState.Begin resets everything and derives the level seed. Ensure then builds a Plan from
 * the game's tile grid and tags special and themed rooms, unless a layout was already installed
 * through SetFromLayout. When the game plans each module, PlanModulePatch prepares the level once,
 * temporarily rewrites the three module rarity weights from the plan, and restores them
 * afterwards. After enemy amounts are set up, CrowdedPatch adds monsters, while CenterpieceLuck
 * biases the mega-room roll and Announce puts modifier text on the truck screen.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using InterestingLevels.Planning;

namespace InterestingLevels
{
    /// <summary>
    /// Static, so one level's plan and choices are shared by every patch here; LevelId ties the
    /// state to a single LevelGenerator instance, and Begin must run before a level's values are
    /// trusted.
    /// </summary>
    internal static class MapState
    {
        internal static Plan Plan;
        /// <summary>
        /// Instance id of the generator the state belongs to, 0 when Begin got null; IsCurrent and
        /// PlanModulePatch compare against it to spot a new level.
        /// </summary>
        internal static int LevelId;
        /// <summary>
        /// True only after SetFromLayout installed the plan; Begin and Ensure set it back to false,
        /// and Describe uses it to choose between the shape name and "game layout".
        /// </summary>
        internal static bool FromLayout;
        internal static int Seed;
        /// <summary>
        /// Set by PlanModulePatch.PrepareLevel so the per-level preparation runs once; Begin clears
        /// it, and the finalizer skips its per-module work while it is false.
        /// </summary>
        internal static bool ModulesPrepared;
        internal static Fingerprint Fingerprint;
        internal static bool CenterpieceKept;
        internal static bool Stranded, Escalating;
        internal static Shape Shape = Shape.Classic;
        internal static Modifier Modifier = Modifier.None;
        internal static Modifier Modifier2 = Modifier.None;
        internal static float SprawlFactor = 1f;
        internal static Rng Rng = new Rng(1);
        internal static string LevelName = "";
        internal static Surprise Surprise = Surprise.None;
        /// <summary>
        /// Negative means no similarity was computed; Describe prints it only when it is zero or
        /// more.
        /// </summary>
        internal static double Similarity = -1;
        internal static string MakeNotes = "";
        internal static ExtractionPattern Pattern = ExtractionPattern.Spread;
        /// <summary>
        /// None never counts as present, even though both slots hold None by default; the second
        /// slot is checked the same way as the first.
        /// </summary>
        internal static bool Has(Modifier m) => m != Modifier.None && (Modifier == m || Modifier2 == m);
        internal static bool Wildcard => Modifier2 != Modifier.None;
        /// <summary>
        /// For example, Crowded with GoldRush as the second gives "Crowded + GoldRush".
        /// </summary>
        internal static string ModifierName => Modifier2 == Modifier.None ? Modifier.ToString() : Modifier + " + " + Modifier2;

        /// <summary>
        /// Resets every field to its default and calls each subsystem's level start, so nothing
        /// from the last level leaks. The order matters near the end: the seed is derived only
        /// after the reset, then the shared Rng and the valuable balancer are both seeded from it.
        /// Calling CenterpieceLuck.Settle here undoes the bad-luck counter armed for the previous
        /// level.
        /// </summary>
        internal static void Begin(LevelGenerator lg)
        {
            Health.Run(Feature.Valuables, () => Tuning.Close());
            Plan = null;
            LevelId = lg != null ? lg.GetInstanceID() : 0;
            FromLayout = false;
            Shape = Shape.Classic; Modifier = Modifier.None; SprawlFactor = 1f; ModulesPrepared = false;
            Surprise = Surprise.None; Fingerprint = null; Similarity = -1; MakeNotes = ""; Pattern = ExtractionPattern.Spread;
            CenterpieceKept = false;
            Modifier2 = Modifier.None; Stranded = Escalating = false; StartRoomPatch.Chosen = "";
            CrazyGame.BeginLevel();
            Escalation.BeginLevel();
            NestKeeper.BeginLevel();
            CenterpieceLuck.Settle();
            ThemedRooms.BeginLevel();
            Pacing.BeginLevel();
            Announce.BeginLevel();
            Health.BeginLevel();
            Clutter.BeginLevel();
            LevelName = lg != null && lg.Level != null ? lg.Level.name : "";
            int done = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            // With a fixed seed the value depends on the seed and on levels completed, so each
            // level of a run differs but a replay repeats. For fixed seed 3 after 2 levels it is
            // 3*7919 + 2*104729 = 233215. A fixed seed of 0 means a random seed.
            Seed = Cfg.FixedSeed.Value != 0 ? Cfg.FixedSeed.Value * 7919 + done * 104729 : UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            Rng = new Rng(Seed);
            ValuableBalancer.BeginLevel(Seed);
        }

        /// <summary>
        /// Current means a plan exists and was made for this exact generator instance; a null
        /// generator is never current.
        /// </summary>
        internal static bool IsCurrent(LevelGenerator lg)
        {
            return lg != null && Plan != null && LevelId == lg.GetInstanceID();
        }

        /// <summary>
        /// Installs a plan built elsewhere and marks it as a layout, so with a non-null plan Ensure
        /// returns early for this generator instead of rebuilding from the grid.
        /// </summary>
        internal static void SetFromLayout(LevelGenerator lg, Plan plan, Shape shape, Modifier modifier, float sprawl)
        {
            Plan = plan; LevelId = lg.GetInstanceID(); FromLayout = true;
            Shape = shape; Modifier = modifier; SprawlFactor = sprawl;
        }

        /// <summary>
        /// Returns at once when a plan is current. Otherwise it resets state only when the
        /// generator is new, so a same-level rebuild keeps the seed and Rng. It then rebuilds the
        /// plan from the game's grid and tags special rooms and themes with the shared Rng.
        /// </summary>
        internal static void Ensure(LevelGenerator lg)
        {
            if (IsCurrent(lg)) return;
            if (LevelId != lg.GetInstanceID()) Begin(lg);
            Plan = FromGrid(lg);
            FromLayout = false;
            if (Plan != null && Cfg.SpecialRooms.Value)
                SpecialRooms.Tag(Plan, SpecialSettings(false), Rng);
            if (Plan != null && Cfg.ThemedRooms.Value && Health.On(Feature.Themes))
            {
                Plan p = Plan; ThemeSettings themes = HistoryStore.MakeConfig(false, 0).Themes;
                // Small maps get at most one themed slot.
                if (Crazy.EaseIn().IsSmall(p.RoomCount)) themes.Max = 1;
                // The configured freshness strength is passed only while the freshness feature is
                // on; otherwise 0 is used.
                Health.Run(Feature.Themes, () => ThemePlanner.Assign(p, themes, HistoryStore.H,
                    Health.On(Feature.Freshness) ? Cfg.FreshnessStrength.Value : 0f, Rng));
            }
        }

        /// <summary>
        /// Copies the current config into a fresh settings object; forceVault is the only value the
        /// caller chooses.
        /// </summary>
        internal static SpecialRoomSettings SpecialSettings(bool forceVault)
        {
            return new SpecialRoomSettings
            {
                Enabled = Cfg.SpecialRooms.Value,
                VaultChance = Cfg.VaultChance.Value,
                HiddenChance = Cfg.HiddenChance.Value,
                HazardChance = Cfg.HazardChance.Value,
                QuietChance = Cfg.QuietChance.Value,
                MaxPerMap = Cfg.MaxSpecialRooms.Value,
                ForceVault = forceVault,
            };
        }

        /// <summary>
        /// Converts the game's tile grid into a Plan, or returns null when the grid can't be read.
        /// The start column is the first column, scanning x upward, that holds a tile flagged
        /// first; inactive or null tiles stay Empty. After the cells are filled, distances and the
        /// loop count are computed from the finished grid.
        /// </summary>
        internal static Plan FromGrid(LevelGenerator lg)
        {
            LevelGenerator.Tile[,] grid = Acc.LevelGrid?.Invoke(lg);
            if (grid == null) return null;
            int gW = grid.GetLength(0), gD = grid.GetLength(1);
            int sx = -1;
            // The outer loop stops once sx is set; the break only leaves the inner loop.
            for (int x = 0; x < gW && sx < 0; x++)
                for (int y = 0; y < gD; y++)
                {
                    var t = grid[x, y];
                    if (t != null && t.first) { sx = x; break; }
                }
            // With no first tile the middle column is used: a grid 9 wide gives column 4.
            if (sx < 0) sx = gW / 2;
            var p = new Plan(gW, gD, sx);
            for (int x = 0; x < gW; x++)
                for (int y = 0; y < gD; y++)
                {
                    var t = grid[x, y];
                    if (t == null || !t.active) continue;
                    CellKind k;
                    // The first flag wins over the tile's own type, so the starting tile is always
                    // Start.
                    if (t.first) k = CellKind.Start;
                    else switch (t.type)
                        {
                            case Module.Type.Extraction: k = CellKind.Extraction; break;
                            case Module.Type.DeadEnd: k = CellKind.DeadEnd; break;
                            case Module.Type.Special: k = CellKind.Special; break;
                            case Module.Type.Start: k = CellKind.Start; break;
                            default: k = CellKind.Room; break;
                        }
                    p.Cells[x, y] = k;
                    if (k == CellKind.Extraction) p.Extractions.Add(new Cell(x, y));
                    else if (k == CellKind.DeadEnd) p.DeadEnds.Add(new Cell(x, y));
                    else if (k == CellKind.Special) p.Specials.Add(new Cell(x, y));
                }
            // Guarantees a Start cell at (sx, 0) even when that tile was missing or inactive in
            // the grid.
            if (p.Cells[sx, 0] == CellKind.Empty) p.Cells[sx, 0] = CellKind.Start;
            p.RecomputeDistances();
            p.Loops = p.CycleRank();
            return p;
        }

        /// <summary>
        /// 0.5 is the neutral depth: in PlanModulePatch.Weigh it maps to a gradient of zero and
        /// leaves the rarities unchanged.
        /// </summary>
        internal static double DepthAt(int x, int y) { return Plan != null ? Plan.Depth01(x, y) : 0.5; }
        internal static RoomTag TagAt(int x, int y) { return Plan != null && Plan.InBounds(x, y) ? Plan.Tags[x, y] : RoomTag.None; }
        internal static bool ShortcutAt(int x, int y) { return Plan != null && Plan.InShortcut(new Cell(x, y)); }
        internal static bool DetourAt(int x, int y) { return Plan != null && Plan.DetourCells.Contains(new Cell(x, y)); }
        internal static bool ShortcutOf(Module m) { int x, y; return ModuleCell(m, out x, out y) && ShortcutAt(x, y); }

        /// <summary>
        /// Reads a module's grid coordinates and returns true only when a plan exists and they lie
        /// inside it. x and y are -1 when the module or the accessors are missing, but they keep
        /// the read values when only the bounds check fails.
        /// </summary>
        internal static bool ModuleCell(Module m, out int x, out int y)
        {
            x = y = -1;
            if (m == null || Acc.GridX == null || Acc.GridY == null) return false;
            x = Acc.GridX(m);
            y = Acc.GridY(m);
            return Plan != null && Plan.InBounds(x, y);
        }

        internal static double DepthOf(Module m)
        {
            int x, y;
            return ModuleCell(m, out x, out y) ? DepthAt(x, y) : 0.5;
        }

        internal static RoomTag TagOf(Module m)
        {
            int x, y;
            return ModuleCell(m, out x, out y) ? TagAt(x, y) : RoomTag.None;
        }

        /// <summary>
        /// Lists each crazy feature with its first cell when it has one, plus the spiral shape and
        /// the flags, or returns "none" when nothing applies.
        /// </summary>
        internal static string CrazyDescribe()
        {
            var bits = new List<string>();
            if (Plan != null) foreach (var s in Plan.Crazy) bits.Add(s.Kind + (s.Cells.Count > 0 ? " " + s.Cells[0] : ""));
            if (Plan != null && Plan.Shape == Shape.Spiral) bits.Add("Spiral");
            if (Wildcard) bits.Add("Wildcard");
            if (Stranded) bits.Add("Stranded");
            if (Escalating) bits.Add("Escalating");
            return bits.Count > 0 ? string.Join(", ", bits) : "none";
        }

        /// <summary>
        /// Builds a one-line summary of the current map, modifiers, special rooms, shortcut,
        /// themes, seed and notes. Tagged rooms are joined as "key value" pairs, and trailing
        /// spaces and semicolons are stripped from the notes before they are put in parentheses.
        /// </summary>
        internal static string Describe()
        {
            if (Plan == null) return "no map";
            string tags = "";
            foreach (var kv in Plan.TaggedRooms)
                tags += (tags.Length > 0 ? ", " : "") + kv.Key + " " + kv.Value;
            return (FromLayout ? Shape.ToString().ToLowerInvariant() + " layout" : "game layout")
                + $", {Plan.RoomCount} rooms, {Plan.Loops} loop(s), {Plan.Branches} branch(es), "
                + $"{Plan.Extractions.Count} extraction(s) (min spacing {RoomSelector.MinExtractionSpacing(Plan)}), {Plan.DeadEnds.Count} dead end(s), "
                + $"depth {Plan.MaxDist}, modifier {ModifierName}, surprise {Surprise}, extraction pattern {Pattern}, "
                + $"special rooms: {(tags.Length > 0 ? tags : "none")}, "
                + $"centerpiece " + (Plan.Centerpiece.HasValue ? Plan.Centerpiece.Value.ToString() : "none")
                + $", shortcut " + (Plan.ShortcutCells.Count > 0 ? Plan.ShortcutCells.Count + " hazard rooms, detour " + Plan.DetourCells.Count : "none")
                + $", themed slots " + (Plan.Themes.Count > 0 ? string.Join("/", Plan.Themes.ConvertAll(t => t.Theme.ToString()).ToArray()) : "none")
                + $", " + $"crazy: {CrazyDescribe()}, seed {Seed}"
                + (Similarity >= 0 ? $", similarity to recent maps {Similarity:0.00}" : "")
                + (MakeNotes.Length > 0 ? " (" + MakeNotes.TrimEnd(' ', ';') + ")" : "");
        }
    }

    /// <summary>
    /// Runs after EnemyDirector.AmountSetup and adds monsters on top of the game's count for the
    /// Crowded modifier, a monster nest and held-back escalation monsters.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class CrowdedPatch
    {
        /// <summary>
        /// The patch is applied only when the modifier effects feature can be patched.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() { return Health.Patchable(Feature.ModifierEffects); }

        /// <summary>
        /// Field accessors for the director's two difficulty pools, their per-curve counters and
        /// the total; AddMonsters writes through them.
        /// </summary>
        static readonly AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> Diff1 =
            Acc.Ref<EnemyDirector, List<EnemySetup>>("enemiesDifficulty1");
        static readonly AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> Diff2 =
            Acc.Ref<EnemyDirector, List<EnemySetup>>("enemiesDifficulty2");
        static readonly AccessTools.FieldRef<EnemyDirector, int> Curve1 =
            Acc.Ref<EnemyDirector, int>("amountCurve1Value");
        static readonly AccessTools.FieldRef<EnemyDirector, int> Curve2 =
            Acc.Ref<EnemyDirector, int>("amountCurve2Value");
        static readonly AccessTools.FieldRef<EnemyDirector, int> Total =
            Acc.Ref<EnemyDirector, int>("totalAmount");
        /// <summary>
        /// PickEnemies is not public, so it is invoked by reflection with one pool as its argument.
        /// </summary>
        static readonly System.Reflection.MethodInfo PickEnemies =
            AccessTools.Method(typeof(EnemyDirector), "PickEnemies");

        /// <summary>
        /// Low priority puts this postfix after normal-priority postfixes on the same method, so it
        /// adds onto their count.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void Postfix(EnemyDirector __instance)
        {
            try
            {
                // Only the host or a single player changes enemy counts, and only in a real level,
                // not the arena.
                if (!Cfg.Enabled.Value || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || SemiFunc.RunIsArena())
                    return;
                // Skips levels whose plan was not built for the current generator, since the
                // modifier flags would belong to another level.
                if (!MapState.IsCurrent(LevelGenerator.Instance)) return;
                // Diff2 and Curve2 may be null; AddMonsters then uses only the first pool.
                if (PickEnemies == null || Diff1 == null || Total == null || Curve1 == null) return;

                EnemyDirector ed = __instance;
                if (MapState.Has(Modifier.Crowded))
                {
                    Health.Run(Feature.ModifierEffects, () =>
                    {
                        // About 35% more, held between 1 and 3: a total of 2 gives 1, a total of 5
                        // gives 2, and a total of 10 gives 3.
                        int extra = Mathf.Clamp(Mathf.RoundToInt(Total(ed) * 0.35f), 1, 3);
                        AddMonsters(ed, extra, "crowded");
                    });
                }
                // Each source is handled on its own, and the number actually added, which can be
                // fewer than requested, is stored back for its subsystem.
                int nest = CrazyGame.NestMonstersWanted();
                if (nest > 0)
                {
                    Health.Run(Feature.Nest, () => { CrazyGame.NestAdded = AddMonsters(ed, nest, "monster nest"); });
                }
                int held = Escalation.MonstersWanted();
                if (held > 0)
                {
                    Health.Run(Feature.Escalating, () => { Escalation.Added = AddMonsters(ed, held, "escalating (held back)"); });
                }
            }
            catch (Exception e) { Health.Fail(Feature.ModifierEffects, e); }
        }

        /// <summary>
        /// Alternates pools: even steps use difficulty 1, and odd steps use difficulty 2 when that
        /// pool exists and is non-empty. Each success raises the matching curve counter. For
        /// example, extra 3 with both pools uses pools 1, 2, 1, so Curve1 rises by 2 and Curve2 by
        /// 1. Empty pools are skipped without counting, and the total becomes the old total plus
        /// what was added.
        /// </summary>
        static int AddMonsters(EnemyDirector ed, int extra, string why)
        {
            int before = Total(ed);
            List<EnemySetup> list1 = Diff1(ed), list2 = Diff2 != null ? Diff2(ed) : null;
            int added = 0;
            for (int i = 0; i < extra; i++)
            {
                bool second = (i % 2 == 1) && list2 != null && list2.Count > 0 && Curve2 != null;
                List<EnemySetup> pool = second ? list2 : list1;
                if (pool == null || pool.Count == 0) continue;
                PickEnemies.Invoke(ed, new object[] { pool });
                if (second) Curve2(ed) += 1; else Curve1(ed) += 1;
                added++;
            }
            // When nothing was added, the total and the log are left untouched.
            if (added == 0) return 0;
            Total(ed) = before + added;
            Plugin.Log.LogInfo($"[{why}] monsters {before} -> {before + added}.");
            return added;
        }
    }

    /// <summary>
    /// Nudges the game's mega-room roll toward placing a centerpiece by raising the run's bad-luck
    /// counter for one level, then puts the counter back when the next level begins.
    /// </summary>
    internal static class CenterpieceLuck
    {
        static readonly AccessTools.FieldRef<RunManager, int> BadLuck =
            Acc.Ref<RunManager, int>("megaModuleBadLuckCount");
        static readonly AccessTools.FieldRef<RunManager, int> Cooldown =
            Acc.Ref<RunManager, int>("megaModuleCooldownCount");

        /// <summary>
        /// Set by Arm and cleared by Settle; _original holds the counter value from before Arm
        /// raised it.
        /// </summary>
        static bool _armed;
        static int _original;

        /// <summary>
        /// Returns a sentence describing what will happen. When the guarantee is on and the
        /// cooldown counter is zero, the bad-luck counter is raised to at least 10: 4 becomes 10,
        /// and 12 stays 12.
        /// </summary>
        internal static string Arm()
        {
            if (!Cfg.CenterpieceGuarantee.Value) return "the game rolls its usual chance";
            RunManager rm = RunManager.instance;
            if (rm == null || BadLuck == null || Cooldown == null) return "the game rolls its usual chance";
            // While the cooldown counter is positive, the bad-luck counter is left alone.
            if (Cooldown(rm) > 0) return "the game's wait between mega rooms is on for this level, so the space stays four rooms";
            _original = BadLuck(rm);
            BadLuck(rm) = Math.Max(_original, 10);
            _armed = true;
            return "the game will place a mega room there";
        }

        /// <summary>
        /// Called from MapState.Begin. A counter that is now zero is left as the game set it. Any
        /// other value is replaced by the pre-arm value plus one, so the forced raise does not
        /// carry over. Errors are swallowed here.
        /// </summary>
        internal static void Settle()
        {
            if (!_armed) return;
            _armed = false;
            try
            {
                RunManager rm = RunManager.instance;
                if (rm == null || BadLuck == null) return;
                if (BadLuck(rm) != 0) BadLuck(rm) = _original + 1;
            }
            catch { }
        }

        /// <summary>
        /// True when the game put a mega module on the plan's centerpiece cell. A missing plan,
        /// centerpiece or grid, or a cell outside the grid, gives false.
        /// </summary>
        internal static bool Placed(LevelGenerator lg)
        {
            Plan p = MapState.Plan;
            LevelGenerator.Tile[,] grid = Acc.LevelGrid?.Invoke(lg);
            if (p == null || !p.Centerpiece.HasValue || grid == null) return false;
            Cell c = p.Centerpiece.Value;
            if (c.X < 0 || c.Y < 0 || c.X >= grid.GetLength(0) || c.Y >= grid.GetLength(1)) return false;
            LevelGenerator.Tile t = grid[c.X, c.Y];
            return t != null && t.type == Module.Type.Mega;
        }
    }

    /// <summary>
    /// Shows modifier text on the truck screen, either at once through Now or later through Queue
    /// and Tick. One message waits at a time, and a newer one replaces it.
    /// </summary>
    internal static class Announce
    {
        static readonly AccessTools.FieldRef<TruckScreenText, bool> IsTyping =
            Acc.Ref<TruckScreenText, bool>("isTyping");

        static string _pending;
        static float _queuedAt;

        /// <summary>
        /// Drops any message left over from the previous level.
        /// </summary>
        internal static void BeginLevel() { _pending = null; }

        internal static void Queue(string text)
        {
            if (!Cfg.TruckScreenModifier.Value || string.IsNullOrEmpty(text) || !Health.On(Feature.ModifierEffects)) return;
            _pending = text;
            _queuedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// A queued message waits at least 5 seconds and is dropped after 90. It is sent only by
        /// the host or single player during a level, and only while the screen is not typing. It is
        /// cleared before sending so it goes out once.
        /// </summary>
        internal static void Tick()
        {
            if (_pending == null) return;
            float now = Time.realtimeSinceStartup;
            if (now - _queuedAt > 90f) { _pending = null; return; }
            if (now - _queuedAt < 5f) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            TruckScreenText ts = TruckScreenText.instance;
            if (ts == null || (IsTyping != null && IsTyping(ts))) return;
            string text = _pending; _pending = null;
            Health.Run(Feature.ModifierEffects, () => ts.MessageSendCustom("", text, 0));
        }

        /// <summary>
        /// Returns the banner line for a single modifier, or null for None and any modifier without
        /// text.
        /// </summary>
        internal static string Text(Modifier m)
        {
            switch (m)
            {
                case Modifier.Sprawling: return "SPRAWLING: a bigger map with more loot";
                case Modifier.Labyrinth: return "LABYRINTH: more loops and turns";
                case Modifier.TreasurePocket: return "TREASURE POCKET: there's a vault somewhere";
                case Modifier.GoldRush: return "GOLD RUSH: fewer valuables, all of them pricey";
                case Modifier.LongHaul: return "LONG HAUL: every extraction point is deep in";
                case Modifier.Crowded: return "CROWDED: more monsters, more loot";
                case Modifier.ScavengerHunt: return "SCAVENGER HUNT: tiny valuables tucked away everywhere";
                default: return null;
            }
        }

        /// <summary>
        /// Joins one line per active item with newlines, or returns null when nothing applies; a
        /// wildcard shows both modifiers in short form instead of one modifier's full text.
        /// </summary>
        internal static string LevelText()
        {
            var bits = new List<string>();
            if (MapState.Wildcard) bits.Add("WILDCARD: " + Short(MapState.Modifier) + " + " + Short(MapState.Modifier2) + ", with bonus loot");
            else if (MapState.Modifier != Modifier.None) bits.Add(Text(MapState.Modifier));
            if (MapState.Plan != null && MapState.Plan.Shape == Shape.Spiral) bits.Add("SPIRAL: the best loot is in the middle");
            if (MapState.Stranded) bits.Add("STRANDED: every extraction point is far from the truck");
            if (MapState.Escalating) bits.Add("ESCALATING: every extraction wakes something up");
            return bits.Count > 0 ? string.Join("\n", bits.ToArray()) : null;
        }

        /// <summary>
        /// Multi-word modifiers get spaced names; the rest are just upper-cased.
        /// </summary>
        static string Short(Modifier m)
        {
            switch (m)
            {
                case Modifier.ScavengerHunt: return "SCAVENGER HUNT";
                case Modifier.LongHaul: return "LONG HAUL";
                case Modifier.GoldRush: return "GOLD RUSH";
                case Modifier.TreasurePocket: return "TREASURE POCKET";
                default: return m.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Sends immediately when the screen is free. Otherwise the text becomes the pending
        /// message with its queue time backdated by 5 seconds, so Tick sends it as soon as the
        /// screen frees, without the usual wait.
        /// </summary>
        internal static void Now(string text)
        {
            if (!Cfg.TruckScreenModifier.Value || string.IsNullOrEmpty(text)) return;
            TruckScreenText ts = TruckScreenText.instance;
            if (ts == null || (IsTyping != null && IsTyping(ts)))
            {
                _pending = text; _queuedAt = Time.realtimeSinceStartup - 5f;
                return;
            }
            Health.Run(Feature.ModifierEffects, () => ts.MessageSendCustom("", text, 0));
        }
    }

    /// <summary>
    /// Around each LevelGenerator.PlanModule call, temporarily replaces the three rarity weights
    /// with values shaped by the plan for that cell, and restores them when the call ends.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "PlanModule")]
    internal static class PlanModulePatch
    {
        [HarmonyPrepare]
        static bool Prepare() { return Health.Patchable(Feature.ModuleTiers); }

        /// <summary>
        /// Saves the original rarities in __state for the finalizer; __state stays null when
        /// nothing changed, so nothing is restored. The first call for a new generator, or any call
        /// before preparation, runs PrepareLevel.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(LevelGenerator __instance, int _x, int _y, Module.Type _type, out float[] __state)
        {
            __state = null;
            try
            {
                if (!Cfg.Enabled.Value || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || SemiFunc.RunIsArena())
                    return;
                if (MapState.LevelId != __instance.GetInstanceID() || !MapState.ModulesPrepared)
                    PrepareLevel(__instance);
                __state = Health.Run(Feature.ModuleTiers, () => Weigh(__instance, _x, _y, _type), null);
            }
            catch (Exception e) { __state = null; Health.Fail(Feature.ModuleTiers, e); }
        }

        /// <summary>
        /// Returns the original weights when it changed them, or null to leave them alone. It notes
        /// which tiers exist in the module list so forced weights land on one that exists. A hazard
        /// tag pushes to the highest tier above 1, a quiet tag forces tier 1, a detour favours easy
        /// tiers, and other cells follow the depth gradient.
        /// </summary>
        static float[] Weigh(LevelGenerator lg, int x, int y, Module.Type type)
        {
            string list = ListName(type);
            // Only Normal, Passage, DeadEnd and Mega modules are reweighted.
            if (list == null) return null;
            float r1 = Acc.Rarity1(lg), r2 = Acc.Rarity2(lg), r3 = Acc.Rarity3(lg), total = r1 + r2 + r3;
            if (total <= 0f) return null;
            bool has1 = Has(lg, list, 1), has2 = Has(lg, list, 2), has3 = Has(lg, list, 3);
            float n1 = r1, n2 = r2, n3 = r3;
            bool onShortcut = Health.On(Feature.Shortcuts) && MapState.ShortcutAt(x, y);
            bool onDetour = Health.On(Feature.Shortcuts) && MapState.DetourAt(x, y);
            RoomTag tag = (Health.On(Feature.SpecialRooms) || onShortcut) ? MapState.TagAt(x, y) : RoomTag.None;
            if (!Health.On(Feature.SpecialRooms) && !onShortcut) tag = RoomTag.None;
            // If tiers 2 and 3 are both present, the weights become 0, 0, 1; with only tier 2
            // present they become 0, 1, 0.
            if (tag == RoomTag.Hazard && (has2 || has3))
            {
                n1 = 0f; n2 = has3 ? 0f : 1f; n3 = has3 ? 1f : 0f;
            }
            else if (tag == RoomTag.Quiet && has1)
            {
                n1 = 1f; n2 = 0f; n3 = 0f;
            }
            else if (onDetour && (has1 || has2))
            {
                // With weights 1, 1, 1 and every tier present, tier 1 becomes max(1, 0.6*3) = 1.8,
                // tier 2 stays 1 and tier 3 is 0. When tier 1 is absent, tier 2 gets at least 1 so
                // some weight remains.
                n1 = has1 ? Mathf.Max(r1, total * 0.6f) : 0f;
                n2 = has2 ? Mathf.Max(r2, has1 ? 0f : 1f) : 0f;
                n3 = 0f;
            }
            else
            {
                float p = Cfg.DepthGradient.Value;   // strength of the easy core / valuable rim
                if (p <= 0f) return null;
                // Maps depth 0..1 to -1..1, so the middle is 0. With strength 1, the deepest cell
                // scales tier 1 by 0.2 and tier 3 by 1.8, and the shallowest does the reverse;
                // tier 2 keeps its weight.
                float depth = (float)(MapState.DepthAt(x, y) - 0.5) * 2f;
                n1 = Mathf.Max(0f, r1 * (1f - 0.8f * p * depth));
                n3 = Mathf.Max(0f, r3 * (1f + 0.8f * p * depth));
                if (depth > 0f)
                {
                    // Deep cells can get a tier the game weights at zero. For example, weights 1,
                    // 1, 0 with tier 3 present, strength 1 and depth 1 give tier 3 a weight of 2 *
                    // 0.12 = 0.24.
                    if ((r3 <= 0f && r2 > 0f) && has3) n3 += total * 0.12f * p * depth;
                    else if ((r2 <= 0f && r1 > 0f) && has2) n2 += total * 0.15f * p * depth;
                }
            }
            // If no present tier keeps a positive weight, the game's weights are left as they were
            // rather than leaving nothing to choose.
            if (!((n1 > 0f && has1) || (n2 > 0f && has2) || (n3 > 0f && has3))) return null;
            float[] restore = new float[] { r1, r2, r3 };
            Acc.Rarity1(lg) = n1; Acc.Rarity2(lg) = n2; Acc.Rarity3(lg) = n3;
            return restore;
        }

        /// <summary>
        /// A Harmony finalizer runs even when PlanModule throws, so the weights are always put
        /// back. The freshness rotation and verticality record then run only once the level is
        /// prepared, and only on the host or single player.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer(LevelGenerator __instance, float[] __state, int _x, int _y, Module.Type _type)
        {
            if (__state != null)
                try { Acc.Rarity1(__instance) = __state[0]; Acc.Rarity2(__instance) = __state[1]; Acc.Rarity3(__instance) = __state[2]; }
                catch { }
            if (!MapState.ModulesPrepared || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            Health.Run(Feature.Freshness, () => Freshness.VaryRotation(__instance, _type, _x, _y));
            Health.Run(Feature.Verticality, () => Verticality.RecordPlanned(__instance, _x, _y));
        }

        /// <summary>
        /// Runs once per level, on the first planned module. It builds the plan if needed and marks
        /// the level prepared, then resets and runs freshness demotion and verticality promotion,
        /// telling the latter whether the LongDrop surprise is active.
        /// </summary>
        static void PrepareLevel(LevelGenerator lg)
        {
            MapState.Ensure(lg);
            MapState.ModulesPrepared = true;
            Verticality.BeginLevel();
            Freshness.BeginLevel();
            Health.Run(Feature.Freshness, () => Freshness.DemoteRecentModules(lg));
            Health.Run(Feature.Verticality, () => Verticality.Promote(lg, MapState.Surprise == Surprise.LongDrop));
        }

        static string ListName(Module.Type t)
        {
            switch (t)
            {
                case Module.Type.Normal: return "Normal";
                case Module.Type.Passage: return "Passage";
                case Module.Type.DeadEnd: return "DeadEnd";
                case Module.Type.Mega: return "Mega";
                default: return null;
            }
        }

        /// <summary>
        /// A tier counts as present when the generator's shuffled list for that module kind and
        /// tier is non-empty.
        /// </summary>
        static bool Has(LevelGenerator lg, string list, int tier)
        {
            List<PrefabRef> l = Acc.ShuffledList(lg, list, tier);
            return l != null && l.Count > 0;
        }
    }
}
