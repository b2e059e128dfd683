using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InterestingLevels
{
    // The tile layout.
    //
    // The decision stays with `LevelGenerator.GenerateGrid`. Intercepting higher up ("let vanilla
    // decide, then patch") would put all of that decision logic back here, so this keeps the
    // game's grid when planning isn't available and otherwise runs the game's own generation and
    // stops at its hand-off point: the grid exists, the module pools are filled, nothing visible
    // has been built. The plan's grid and module amounts are written there and then the game
    // builds the level, so turning this off restores the game's behaviour exactly.
    //
    // The snapshot and restore here are defensive: they only come into play if something between
    // the hand-off and the build throws, so the game at least keeps its own layout instead of a
    // half-written one.
    internal static class Layout
    {
        // Whole mods shipping their own tile layouts would fight with this one, so they are
        // looked for once, on first use, not at plugin start.
        private static bool _foreignChecked;
        private static bool _foreign;

        /// <summary>
        /// Each step of the game's generation is yielded through unchanged, so its coroutine timing
        /// stays the same. Apply runs only once the game's enumerator has finished; if that
        /// enumerator throws, Apply never runs.
        /// </summary>
        internal static System.Collections.IEnumerator Wrap(
            LevelGenerator lg, System.Collections.IEnumerator vanilla)
        {
            // Run the game's own generation to its hand-off point (the grid exists and the module
            // pools are filled, nothing visible has been built yet)...
            while (vanilla.MoveNext())
            {
                yield return vanilla.Current;
            }

            Apply(lg);
        }

        private static void Apply(LevelGenerator lg)
        {
            // One reason wherever a message is wanted, then one decision point; the mod's global
            // off switches and the leave-alone list are in there too.
            string why = null;
            // A false result with a null reason means stay silent. Any reason given is logged
            // once, below.
            if (!ShouldRun(lg, out why))
            {
                // The common "nothing to say" is the layout plugin being turned off; the message
                // is for the decisions someone made on purpose.
                if (why != null)
                {
                    Plugin.Log.LogInfo("[layout] game layout for this level: " + why);
                }

                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Everything planning might write is remembered first, so a throw anywhere between
            // here and the build puts the game's own layout back instead of leaving a half-written
            // one.
            Layout.Snapshot snap = default(Layout.Snapshot);
            // If Take throws, snap stays at its default with Taken false, so the Restore below
            // does nothing.
            bool ok = false;
            try
            {
                snap = Layout.Snapshot.Take(lg);

                // A legitimate "keep the game's layout" (too big for the time budget) is not a
                // failure to report, only a throw is: Run() logs and records that one, and the
                // snapshot restores the game's layout.
                bool built = false;
                string reason = null;
                // Success needs both: Run must report no throw, and TryBuild must have built. A
                // clean run that chose to keep the game's layout still counts as not ok.
                ok = Health.Run(Feature.Layout, () =>
                {
                    built = TryBuild(lg, sw, out reason);
                }) && built;
                // On success the reason is null, so why is only read on the failure path.
                why = reason;
            }
            catch (Exception e)
            {
                ok = false;
                why = e.Message;
            }

            sw.Stop();

            if (!ok)
            {
                // Nothing planned survives, so the fields describe the game's level, not a plan
                // that was never built.
                snap.Restore(lg);
                // The plan state is cleared so that reports and loot for this level describe the
                // game's level.
                MapState.Plan = null;
                MapState.FromLayout = false;
                Plugin.Log.LogInfo(string.Format(
                    "[layout] kept the game's layout for this level ({0}, {1:0.0} ms).",
                    why ?? "see above", sw.Elapsed.TotalMilliseconds));
                return;
            }

            Plugin.Log.LogInfo(string.Format(
                "[layout] {0}: {1} ({2:0.0} ms)",
                lg.Level.name, MapState.Describe(), sw.Elapsed.TotalMilliseconds));
            if (Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "[layout] map (S start, # room, E extraction, d dead end, * special module, V vault, H hidden, X hazard, Q quiet):\n" +
                    MapState.Plan.ToAscii());
            }
        }

        internal static bool ShouldRun(LevelGenerator lg, out string why)
        {
            why = null;
            // The health switch comes first, so a feature turned off after a failure never logs a
            // reason.
            if (!Health.On(Feature.Layout))
            {
                return false; // silent, especially after a failure
            }

            if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsArena())
            {
                return false;
            }

            if (!Cfg.LayoutVariety.Value)
            {
                return false;
            }

            // The result is kept for the rest of the session. Mods that start patching later are
            // not seen.
            if (!_foreignChecked)
            {
                _foreignChecked = true;
                _foreign = Compat.OtherModsPatchTileLayout();
            }

            if (_foreign && Cfg.StandDownForOtherLayoutMods.Value)
            {
                why = "another mod also changes the tile layout";
                return false;
            }

            if (DebugFlags(lg))
            {
                why = "the game's debug layout options are on";
                return false;
            }

            Level level = lg.Level;
            if (level == null)
            {
                return false;
            }

            // The generator names its lists after module types: all three base types listed is
            // what a normal level looks like. Mega and the utility types are left out of the
            // rule on purpose - a level that uses some of them isn't unusual.
            if (!HasModules(level, "Normal") ||
                !HasModules(level, "DeadEnd") ||
                !HasModules(level, "Extraction"))
            {
                why = "level '" + level.name + "' doesn't have the usual module types, its design is left as is";
                return false;
            }

            if (Denylisted(level))
            {
                why = "level '" + level.name + "' is on the leave-alone list";
                return false;
            }

            return true;
        }

        // The game has options that shape a generation run (single-type debug levels, forced
        // amounts, a single forced module); planning those away wouldn't even be what was asked.
        private static bool DebugFlags(LevelGenerator lg)
        {
            // A debug field the accessor could not find counts as off.
            bool Get(AccessTools.FieldRef<LevelGenerator, bool> f) { return f != null && f(lg); }
            if (Get(Acc.DebugNormal) || Get(Acc.DebugPassage) || Get(Acc.DebugDeadEnd) ||
                Get(Acc.DebugExtraction) || Get(Acc.DebugMega))
            {
                return true;
            }

            // Any forced amount above zero counts, even a single module.
            if (Acc.DebugAmount != null && Acc.DebugAmount(lg) > 0)
            {
                return true;
            }

            if (Acc.DebugModule != null)
            {
                PrefabRef dm = Acc.DebugModule(lg);
                if (dm != null && dm.IsValid())
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasModules(Level lv, string type)
        {
            // Only lists 1 to 3 are looked at. One non-empty list among them is enough.
            for (int i = 1; i <= 3; i++)
            {
                List<PrefabRef> l = Acc.LevelList(lv, type, i);
                if (l != null && l.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Denylisted(Level lv)
        {
            string list = Cfg.LevelDenylist.Value;
            if (string.IsNullOrWhiteSpace(list))
            {
                return false;
            }

            // Entries are comma separated, trimmed and compared case-insensitively. Each one may
            // match either the asset name or the narrative name. Empty entries, as in "a,,b", are
            // skipped.
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string want = parts[i].Trim();
                if (want.Length == 0)
                {
                    continue;
                }

                if (string.Equals(want, lv.name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(want, lv.NarrativeName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryBuild(LevelGenerator lg, System.Diagnostics.Stopwatch sw, out string why)
        {
            why = null;
            Level lv = lg.Level;
            LevelGenerator.Tile[,] orig = Acc.LevelGrid(lg);
            if (orig == null)
            {
                why = "the game made no grid";
                return false;
            }

            int w = orig.GetLength(0);
            int h = orig.GetLength(1);

            // Where the corridor runs helps the start-side choice and keeps the plan on the grid.
            int startX = -1;
            // The start is looked for only in row 0. The lowest column marked first wins.
            for (int x = 0; x < w && startX < 0; x++)
            {
                if (orig[x, 0] != null && orig[x, 0].first)
                {
                    startX = x;
                }
            }

            if (startX < 0)
            {
                why = "no start tile in the game's grid";
                return false;
            }

            int rooms = Acc.ModuleAmount(lg);
            int deadEnds = Acc.DeadEndAmount(lg);
            int extractions = Acc.ExtractionAmount(lg);
            int specials = Acc.SpecialAmount(lg);
            // The cut-off is inclusive: 4 rooms keeps the game's layout, and 5 is planned.
            if (rooms <= 4)
            {
                // A level that small is all doorway between two walls; planning it adds nothing.
                why = "very small level";
                return false;
            }

            var req = new Planning.MakeRequest
            {
                Level = lv.name,
                Width = w,
                Height = h,
                StartX = startX,
                Rooms = rooms,
                Extractions = extractions,
                Specials = specials,
                DeadEnds = deadEnds,
                Seed = MapState.Seed,
            };
            req.LevelNumber = Crazy.Level(out req.Chapter, out req.StartChapter);

            // The history's config first, then this level's switches on top of it.
            Planning.MakeConfig cfg = HistoryStore.MakeConfig(
                Health.On(Feature.Verticality) && Verticality.AnyMultiLevelKnown(),
                Cfg.PlanBudgetMs.Value);
            cfg.ModifiersAllowed = Health.On(Feature.Modifiers);
            cfg.SimilarityAllowed = Health.On(Feature.Similarity);
            cfg.FreshnessAllowed = Health.On(Feature.Freshness);
            cfg.SpecialAllowed = Health.On(Feature.SpecialRooms) && Cfg.SpecialRooms.Value;
            cfg.CenterpieceAllowed = Health.On(Feature.Centerpiece) && Cfg.Centerpieces.Value &&
                                     Acc.MegaTiles != null && HasModules(lv, "Mega");
            cfg.ShortcutAllowed = Health.On(Feature.Shortcuts) && Cfg.Shortcuts.Value;
            cfg.ThemesAllowed = Health.On(Feature.Themes) && Cfg.ThemedRooms.Value;
            cfg.Crazy = Crazy.Settings();
            cfg.EaseIn = Crazy.EaseIn();
            // The planner reports step names. Only names that parse, case-sensitively, as a
            // Feature can be made to fail; any other name is ignored.
            cfg.Probe = (step) =>
            {
                Feature f;
                if (Enum.TryParse(step, out f))
                {
                    Debugging.MaybeFail(f);
                }
            };

            if (Debugging.SlowLayout)
            {
                // Debug: burn the whole budget, so the giving-up path runs here and now instead
                // of on a run that happened to be slow.
                while (sw.ElapsedMilliseconds <= Cfg.PlanBudgetMs.Value)
                {
                }
            }

            // The stopwatch started in Apply, after the game's generation. So this budget covers
            // only the snapshot and setup, not the game's own work.
            if (sw.ElapsedMilliseconds > Cfg.PlanBudgetMs.Value)
            {
                why = string.Format("took longer than {0} ms", Cfg.PlanBudgetMs.Value);
                return false;
            }

            // The planner gets the live clock, so it can see how much budget is left.
            Planning.MakeResult result = Planning.MapMaker.Make(
                req, cfg, HistoryStore.H, () => sw.ElapsedMilliseconds);

            // Steps that failed inside the planner are recorded against their own features.
            foreach ((string step, Exception e) in result.StepFailures)
            {
                Feature f;
                if (Enum.TryParse(step, out f))
                {
                    Health.Fail(f, e);
                }
            }

            if (result.Plan == null)
            {
                why = result.Error ?? "no plan";
                return false;
            }

            // A plan this late wasn't delivered in time to be applied safely.
            if (sw.ElapsedMilliseconds > Cfg.PlanBudgetMs.Value * 2)
            {
                why = string.Format("took longer than {0} ms", Cfg.PlanBudgetMs.Value * 2);
                return false;
            }

            Planning.Plan plan = result.Plan;

            string err;
            if (!Planning.Planner.Validate(plan, result.Rooms, 0, out err))
            {
                why = "plan check: " + err;
                return false;
            }

            // Extra extraction points are allowed. Fewer than the game asked for are not.
            if (plan.Extractions.Count < extractions)
            {
                why = "plan check: missing extraction points";
                return false;
            }

            // The corridor into the level meets row 0 at startX, so the plan must keep that column
            // and the game's grid size.
            if (plan.StartX != startX || plan.Width != w || plan.Height != h)
            {
                why = "plan check: grid mismatch";
                return false;
            }

            // Tiles: every cell gets one; cells the plan doesn't use stay inactive.
            LevelGenerator.Tile[,] grid = new LevelGenerator.Tile[w, h];
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    var t = new LevelGenerator.Tile { x = x, y = y, active = false };
                    grid[x, y] = t;
                    Planning.CellKind kind = plan.Cells[x, y];
                    if (kind == Planning.CellKind.Empty)
                    {
                        continue;
                    }

                    t.active = true;
                    switch (kind)
                    {
                        // The start tile is built as a normal module; only first marks it.
                        case Planning.CellKind.Start:
                            t.first = true;
                            t.type = Module.Type.Normal;
                            break;
                        case Planning.CellKind.Extraction:
                            t.type = Module.Type.Extraction;
                            break;
                        case Planning.CellKind.DeadEnd:
                            t.type = Module.Type.DeadEnd;
                            break;
                        // Special cells reach the game as Passage tiles.
                        case Planning.CellKind.Special:
                            t.type = Module.Type.Passage;
                            break;
                        default:
                            t.type = Module.Type.Normal;
                            break;
                    }
                }
            }

            // Mega blocks: every active normal tile whose neighbours above, right and above-right
            // are normal too starts a 2x2 block.
            var mega = new List<LevelGenerator.MegaTile>();
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    LevelGenerator.Tile t0 = grid[x, y];
                    if (!t0.active || t0.type != Module.Type.Normal)
                    {
                        continue;
                    }

                    LevelGenerator.Tile t1 = Tile(grid, w, h, x, y - 1);
                    LevelGenerator.Tile t2 = Tile(grid, w, h, x + 1, y);
                    LevelGenerator.Tile t3 = Tile(grid, w, h, x + 1, y - 1);
                    if (Normal(t1) && Normal(t2) && Normal(t3))
                    {
                        mega.Add(new LevelGenerator.MegaTile { tiles = new[] { t0, t1, t2, t3 } });
                    }
                }
            }

            bool cp = false;
            if (plan.Centerpiece != null)
            {
                Planning.Cell c = plan.Centerpiece.Value;
                // If the lookup throws, the fallback null is used, so it counts as no match.
                LevelGenerator.MegaTile m = Health.Run<LevelGenerator.MegaTile>(
                    Feature.Centerpiece,
                    () => mega.Find((mm) => mm.tiles[0].x == c.X && mm.tiles[0].y == c.Y),
                    null);
                // A block whose left column holds the start tile is refused.
                if (m != null && !m.tiles[0].first && !m.tiles[1].first)
                {
                    // A kept centerpiece replaces every other candidate, so it is the only mega
                    // block. Without one, all candidates stay.
                    mega.Clear();
                    mega.Add(m);
                    cp = true;
                }
                else
                {
                    // Clearing the centerpiece here keeps the plan from claiming a block the grid
                    // never got.
                    plan.Centerpiece = null;
                    result.Notes += "centerpiece block didn't match the grid; ";
                }
            }

            // Everything the game builds from now on sees the plan.
            Acc.LevelGrid(lg) = grid;
            // An existing list is refilled in place, so anything already holding it sees the plan.
            // A new list is assigned only when the field is null.
            List<LevelGenerator.MegaTile> megaList = Acc.MegaTiles(lg);
            if (megaList != null)
            {
                megaList.Clear();
                megaList.AddRange(mega);
            }
            else
            {
                Acc.MegaTiles(lg) = mega;
            }

            // Only the room and dead-end amounts change. The extraction and special amounts stay
            // as the game set them.
            Acc.ModuleAmount(lg) = result.Rooms;
            Acc.DeadEndAmount(lg) = result.DeadEnds;

            MapState.SetFromLayout(lg, plan, plan.Shape, result.Modifier, result.Sprawl);
            MapState.Surprise = result.Surprise;
            MapState.Fingerprint = result.Fingerprint;
            MapState.Similarity = result.Similarity;
            // The try count is noted only when the plan needed more than one try.
            MapState.MakeNotes = result.Notes +
                (result.Tries > 1 ? result.Tries.ToString() + " tries; " : "");
            // Easing in is not a failure - say so rather than letting a later plan look
            // disappointing for no visible reason.
            if (result.CrazyFactor < 0.999)
            {
                MapState.MakeNotes += string.Format(
                    "easing in (level {0}{1}): crazy features at {2:0}%; ",
                    req.LevelNumber,
                    req.Chapter > 0 ? ", chapter " + req.Chapter : "",
                    result.CrazyFactor * 100.0);
            }

            if (result.SmallMap)
            {
                MapState.MakeNotes += "small map: one themed or crazy room at most; ";
            }

            // A small shortcut or spiral is said so rather than showing the smaller type by its
            // bigger name alone.
            if (plan.MiniShortcut)
            {
                MapState.MakeNotes += "small shortcut; ";
            }

            if (plan.MiniSpiral)
            {
                MapState.MakeNotes += "small spiral; ";
            }

            MapState.Pattern = result.Pattern;
            MapState.CenterpieceKept = cp;
            // With the wildcard feature off, the plan's second modifier is dropped, even if one
            // was chosen.
            MapState.Modifier2 = Health.On(Feature.Wildcard)
                ? result.Modifier2
                : Planning.Modifier.None;
            MapState.Stranded = result.Stranded;
            MapState.Escalating = result.Escalating && Health.On(Feature.Escalating);
            if (cp)
            {
                // The centerpiece's chance is armed; the note says how it went.
                string luck = Health.Run(Feature.Centerpiece, CenterpieceLuck.Arm, "the game rolls its usual chance");
                MapState.MakeNotes += "centerpiece: " + luck + "; ";
            }

            return true;
        }

        private static LevelGenerator.Tile Tile(LevelGenerator.Tile[,] g, int w, int h, int x, int y)
        {
            if (x < 0 || y < 0 || x >= w || y >= h)
            {
                return null;
            }

            return g[x, y];
        }

        private static bool Normal(LevelGenerator.Tile t)
        {
            return t != null && t.active && t.type == Module.Type.Normal;
        }

        // Everything the interception can change, remembered per tile and module list. Used only
        // when the handover throws or planning can't deliver: memory is small (the grid is a few
        // hundred references).
        private struct Snapshot
        {
            public bool Taken;
            public int ModuleAmount;
            public int DeadEnd;
            public int Extraction;
            public int Special;
            public LevelGenerator.Tile[,] Grid;
            public List<LevelGenerator.MegaTile> Mega;

            public static Snapshot Take(LevelGenerator lg)
            {
                return new Snapshot
                {
                    Taken = true,
                    ModuleAmount = Acc.ModuleAmount(lg),
                    DeadEnd = Acc.DeadEndAmount(lg),
                    Extraction = Acc.ExtractionAmount(lg),
                    Special = Acc.SpecialAmount(lg),
                    Grid = Acc.LevelGrid(lg),
                    Mega = Acc.MegaTiles(lg) != null
                        ? new List<LevelGenerator.MegaTile>(Acc.MegaTiles(lg))
                        : null,
                };
            }

            public void Restore(LevelGenerator lg)
            {
                // A default snapshot, left when Take threw, restores nothing.
                if (!Taken)
                {
                    return;
                }

                // Restoring is best effort, but a failure here means the half-built plan may
                // stick, so it's logged rather than silently swallowed.
                try
                {
                    Acc.ModuleAmount(lg) = ModuleAmount;
                    Acc.DeadEndAmount(lg) = DeadEnd;
                    Acc.ExtractionAmount(lg) = Extraction;
                    Acc.SpecialAmount(lg) = Special;
                    Acc.LevelGrid(lg) = Grid;
                    List<LevelGenerator.MegaTile> m = Acc.MegaTiles(lg);
                    // The mega list is refilled when both the live list and the saved copy exist; a
                    // list the plan assigned where the game had none is taken away again.
                    if (m != null && Mega != null)
                    {
                        m.Clear();
                        m.AddRange(Mega);
                    }
                    else if (Mega == null)
                    {
                        Acc.MegaTiles(lg) = null;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[layout] could not restore the game's layout: " + e);
                }
            }
        }
    }
}
