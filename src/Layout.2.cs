using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using InterestingLevels.Planning;
using UnityEngine;
using Random = UnityEngine.Random;

namespace InterestingLevels
{
    // Planner runs after the wrapped generation step and replaces the game's tile layout.
    internal static class Layout
    {
        private static bool _foreignChecked;
        private static bool _foreign;

        /// <summary>
        /// Drains the game's own generation first, so the planner sees the finished grid and counts
        /// and can overwrite them in place.
        /// </summary>
        internal static IEnumerator Wrap(LevelGenerator lg, IEnumerator vanilla)
        {
            while (vanilla.MoveNext()) yield return vanilla.Current;
            Apply(lg);
        }

        /// <summary>
        /// On any failure the snapshot is restored and the plan state cleared, so the level always
        /// ends with either the full plan or the untouched game layout.
        /// </summary>
        private static void Apply(LevelGenerator lg)
        {
            string why;
            // A null reason means a silent skip (fuse off, not a level, option off); only a named
            // reason is logged.
            if (!ShouldRun(lg, out why))
            {
                if (why != null) Plugin.Log.LogInfo("[layout] game layout for this level: " + why);
                return;
            }
            var sw = Stopwatch.StartNew();
            // Stays default (Taken false) if Take throws, so Restore then does nothing.
            Snapshot backup = default(Snapshot);
            var ok = false;
            try
            {
                backup = Snapshot.Take(lg);
                bool built = false;
                string reason = null;
                // Success needs both a clean run under the fuse and TryBuild returning true; a
                // swallowed exception leaves built false.
                ok = Health.Run(Feature.Layout, delegate { built = TryBuild(lg, sw, out reason); }) && built;
                why = reason;
            }
            catch (Exception e) { ok = false; why = e.Message; }
            sw.Stop();
            if (!ok)
            {
                backup.Restore(lg);
                MapState.Plan = null;
                MapState.FromLayout = false;
                Plugin.Log.LogInfo(string.Format(
                    "[layout] kept the game's layout for this level ({0}, {1:0.0} ms).", why ?? "see above", sw.Elapsed.TotalMilliseconds));
                return;
            }
            Plugin.Log.LogInfo(string.Format(
                "[layout] {0}: {1} ({2:0.0} ms)", lg.Level.name, MapState.Describe(), sw.Elapsed.TotalMilliseconds));
            if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[layout] map (S start, # room, E extraction, d dead end, * special module, V vault, H hidden, X hazard, Q quiet):\n" + MapState.Plan.ToAscii());
        }

        internal static bool ShouldRun(LevelGenerator lg, out string why)
        {
            why = null;
            if (!Health.On(Feature.Layout)) return false;      // fuse: the game's own layout for this run
            if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()) return false;
            if (!Cfg.LayoutVariety.Value) return false;
            // The check for other layout patches is done once per session and cached.
            if (!_foreignChecked) { _foreignChecked = true; _foreign = Compat.OtherModsPatchTileLayout(); }
            if (_foreign && Cfg.StandDownForOtherLayoutMods.Value) { why = "another mod also changes the tile layout"; return false; }
            if (DebugFlags(lg)) { why = "the game's debug layout options are on"; return false; }
            var lv = lg.Level;
            if (lv == null) return false;
            if (!HasModules(lv, "Normal") || !HasModules(lv, "DeadEnd") || !HasModules(lv, "Extraction"))
            { why = "level '" + lv.name + "' doesn't have the usual module types, its design is left as is"; return false; }
            if (Denylisted(lv)) { why = "level '" + lv.name + "' is on the leave-alone list"; return false; }
            return true;
        }

        private static bool DebugFlags(LevelGenerator lg)
        {
            // A null field ref counts as off, so a missing game field never blocks the planner.
            bool Get(AccessTools.FieldRef<LevelGenerator, bool> f) { return f != null && f(lg); }
            if (Get(Acc.DebugNormal) || Get(Acc.DebugPassage) || Get(Acc.DebugDeadEnd) || Get(Acc.DebugExtraction) || Get(Acc.DebugMega)) return true;
            if (Acc.DebugAmount != null && Acc.DebugAmount(lg) > 0) return true;
            if (Acc.DebugModule != null)
            {
                var p = Acc.DebugModule(lg);
                if (p != null && p.IsValid()) return true;
            }
            return false;
        }

        private static bool HasModules(Level lv, string type)
        {
            // A module type counts as present if any of the three difficulty lists has at least
            // one entry.
            for (int d = 1; d <= 3; d++)
            {
                var l = Acc.LevelList(lv, type, d);
                if (l != null && l.Count > 0) return true;
            }
            return false;
        }

        private static bool Denylisted(Level lv)
        {
            string s = Cfg.LevelDenylist.Value;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Comma separated, blank entries skipped, matched case-insensitively against both the
            // asset name and the narrative name.
            foreach (var part in s.Split(','))
            {
                var name = part.Trim();
                if (name.Length == 0) continue;
                if (string.Equals(name, lv.name, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(name, lv.NarrativeName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool TryBuild(LevelGenerator lg, Stopwatch sw, out string why)
        {
            why = null;
            var lv = lg.Level;
            var grid = Acc.LevelGrid(lg);
            if (grid == null) { why = "the game made no grid"; return false; }
            int width = grid.GetLength(0), height = grid.GetLength(1);
            int startX = -1;
            // The start tile is looked for only on row 0, and the leftmost one wins.
            for (int x = 0; x < width && startX < 0; x++) if (grid[x, 0] != null && grid[x, 0].first) startX = x;
            if (startX < 0) { why = "no start tile in the game's grid"; return false; }
            int rooms = Acc.ModuleAmount(lg), deadEnds = Acc.DeadEndAmount(lg), extractions = Acc.ExtractionAmount(lg), specials = Acc.SpecialAmount(lg);
            // Four rooms or fewer is left to the game.
            if (rooms <= 4) { why = "very small level"; return false; }

            var req = new MakeRequest
            {
                Level = lv.name, Width = width, Height = height, StartX = startX,
                Rooms = rooms, Extractions = extractions, Specials = specials, DeadEnds = deadEnds, Seed = MapState.Seed,
                LevelNumber = Crazy.Level(out var chapter, out var start), Chapter = chapter, StartChapter = start,
            };
            // Multi-level planning is asked for only when verticality is healthy and some
            // multi-level module is known.
            var cfg = HistoryStore.MakeConfig(Health.On(Feature.Verticality) && Verticality.AnyMultiLevelKnown(), Cfg.PlanBudgetMs.Value);
            cfg.ModifiersAllowed = Health.On(Feature.Modifiers);
            cfg.SimilarityAllowed = Health.On(Feature.Similarity);
            cfg.FreshnessAllowed = Health.On(Feature.Freshness);
            cfg.SpecialAllowed = Health.On(Feature.SpecialRooms) && Cfg.SpecialRooms.Value;
            cfg.CenterpieceAllowed = Health.On(Feature.Centerpiece) && Cfg.Centerpieces.Value && Acc.MegaTiles != null && HasModules(lv, "Mega");
            cfg.ShortcutAllowed = Health.On(Feature.Shortcuts) && Cfg.Shortcuts.Value;
            cfg.ThemesAllowed = Health.On(Feature.Themes) && Cfg.ThemedRooms.Value;
            cfg.Crazy = Crazy.Settings();
            cfg.EaseIn = Crazy.EaseIn();
            // Step names that parse as a Feature can be made to fail on purpose through the debug
            // hook.
            cfg.Probe = step =>
            {
                if (Enum.TryParse(step, out Feature f)) Debugging.MaybeFail(f);
            };
            // Debug-only busy wait that uses up the whole budget, so the time-out path below can
            // be tried.
            if (Debugging.SlowLayout) while (sw.ElapsedMilliseconds <= Cfg.PlanBudgetMs.Value) ;
            // Planning starts only if time is left; an overrun after planning is allowed up to
            // twice the budget.
            if (sw.ElapsedMilliseconds > Cfg.PlanBudgetMs.Value) { why = string.Format("took longer than {0} ms", Cfg.PlanBudgetMs.Value); return false; }

            var res = MapMaker.Make(req, cfg, HistoryStore.H, () => sw.ElapsedMilliseconds);
            foreach (var (stepName, ex) in res.StepFailures)
            {
                // Each failed planner step turns its feature off, even when a plan still came
                // back.
                if (Enum.TryParse(stepName, out Feature f)) Health.Fail(f, ex);   // turn the broken feature off
            }
            if (res.Plan == null) { why = res.Error ?? "no plan"; return false; }
            if (sw.ElapsedMilliseconds > Cfg.PlanBudgetMs.Value * 2) { why = string.Format("took longer than {0} ms", Cfg.PlanBudgetMs.Value * 2); return false; }

            var plan = res.Plan;
            if (!Planner.Validate(plan, res.Rooms, 0, out var verr)) { why = "plan check: " + verr; return false; }
            // The plan may add extraction points but never drop below the game's count.
            if (plan.Extractions.Count < extractions) { why = "plan check: missing extraction points"; return false; }
            // Start column and grid size must match the game's, because the new grid replaces the
            // old one cell for cell.
            if (plan.StartX != startX || plan.Width != width || plan.Height != height) { why = "plan check: grid mismatch"; return false; }

            // A fresh grid; inactive tiles are kept at every cell so lookups by coordinate never
            // hit null.
            var ng = new LevelGenerator.Tile[width, height];
            for (int x = 0; x < width; x++) for (int y = 0; y < height; y++)
                {
                    var tile = new LevelGenerator.Tile { x = x, y = y, active = false };
                    ng[x, y] = tile;
                    var cell = plan.Cells[x, y];
                    if (cell == CellKind.Empty) continue;
                    tile.active = true;
                    switch (cell)
                    {
                        // The start cell is a Normal module marked first, as in the game's grid.
                        case CellKind.Start: tile.first = true; tile.type = Module.Type.Normal; break;
                        case CellKind.Extraction: tile.type = Module.Type.Extraction; break;
                        case CellKind.DeadEnd: tile.type = Module.Type.DeadEnd; break;
                        case CellKind.Special: tile.type = Module.Type.Special; break;
                        default: tile.type = Module.Type.Normal; break;
                    }
                }
            var mega = new List<LevelGenerator.MegaTile>();
            // Every 2x2 block of active Normal tiles becomes a mega candidate, keyed by its corner
            // at (x, y) with neighbours at y-1 and x+1; blocks may overlap.
            for (int x = 0; x < width; x++) for (int y = 0; y < height; y++)
                {
                    var bl = ng[x, y];
                    if (!bl.active || bl.type != Module.Type.Normal) continue;
                    var rt = Tile(ng, width, height, x, y - 1);
                    var lu = Tile(ng, width, height, x + 1, y);
                    var ru = Tile(ng, width, height, x + 1, y - 1);
                    if (Normal(rt) && Normal(lu) && Normal(ru))
                        mega.Add(new LevelGenerator.MegaTile { tiles = new[] { bl, rt, lu, ru } });
                }
            bool kept = false;
            if (plan.Centerpiece.HasValue)
            {
                var c = plan.Centerpiece.Value;
                var sel = Health.Run(Feature.Centerpiece, () =>
                    mega.Find(m => m.tiles[0].x == c.X && m.tiles[0].y == c.Y), null);
                // A centerpiece is kept only if its block exists and neither of its first two
                // tiles is the start; then it becomes the only mega tile.
                if (sel != null && !sel.tiles[0].first && !sel.tiles[1].first) { mega.Clear(); mega.Add(sel); kept = true; }
                else
                {
                    // A centerpiece that can't be placed is dropped from the plan and noted, and
                    // the layout still goes ahead.
                    plan.Centerpiece = null;
                    res.Notes += "centerpiece block didn't match the grid; ";
                }
            }

            // The game's state is written only after every check above, so a false return before
            // this point leaves nothing to undo.
            Acc.LevelGrid(lg) = ng;
            var megaList = Acc.MegaTiles(lg);
            // The game's list is refilled in place when there is one, so holders of that reference
            // see the new blocks.
            if (megaList != null) { megaList.Clear(); megaList.AddRange(mega); } else Acc.MegaTiles(lg) = mega;
            // The room and dead-end counts come from the plan's result, as the planner may change
            // them; extraction and special counts stay as the game set them.
            Acc.ModuleAmount(lg) = res.Rooms;
            Acc.DeadEndAmount(lg) = res.DeadEnds;

            MapState.SetFromLayout(lg, plan, plan.Shape, res.Modifier, res.Sprawl);
            MapState.Surprise = res.Surprise;
            MapState.Fingerprint = res.Fingerprint;
            MapState.Similarity = res.Similarity;
            MapState.MakeNotes = res.Notes + (res.Tries > 1 ? res.Tries + " tries; " : "");
            if (res.CrazyFactor < 0.999) MapState.MakeNotes += string.Format("easing in (level {0}{1}): crazy features at {2:0}%; ", req.LevelNumber, req.Chapter > 0 ? ", chapter " + req.Chapter : "", res.CrazyFactor * 100);
            if (res.SmallMap) MapState.MakeNotes += "small map: one themed or crazy room at most; ";
            if (plan.MiniShortcut) MapState.MakeNotes += "small shortcut; ";
            if (plan.MiniSpiral) MapState.MakeNotes += "small spiral; ";
            MapState.Pattern = res.Pattern;
            MapState.CenterpieceKept = kept;
            // The second modifier and escalation are kept only while their features are healthy.
            MapState.Modifier2 = Health.On(Feature.Wildcard) ? res.Modifier2 : Modifier.None;
            MapState.Stranded = res.Stranded;
            MapState.Escalating = res.Escalating && Health.On(Feature.Escalating);
            if (kept)
            {
                // If arming fails under the fuse, the note says the game rolls its usual chance.
                var play = Health.Run(Feature.Centerpiece, CenterpieceLuck.Arm, "the game rolls its usual chance");
                MapState.MakeNotes += "centerpiece: " + play + "; ";
            }
            return true;
        }

        private static LevelGenerator.Tile Tile(LevelGenerator.Tile[,] g, int w, int h, int x, int y)
        {
            // Out-of-grid neighbours come back null, which Normal treats as not Normal.
            if (x < 0 || y < 0 || x >= w || y >= h) return null;
            return g[x, y];
        }
        private static bool Normal(LevelGenerator.Tile t) { return t != null && t.active && t.type == Module.Type.Normal; }

        // Everything TryBuild writes into the game, so one that turns out broken can be taken back.
        private struct Snapshot
        {
            public bool Taken;
            public int ModuleAmount, DeadEnd, Extraction, Special;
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
                    Mega = Acc.MegaTiles(lg) != null ? new List<LevelGenerator.MegaTile>(Acc.MegaTiles(lg)) : null,
                };
            }
            public void Restore(LevelGenerator lg)
            {
                // A snapshot that was never taken restores nothing.
                if (!Taken) return;
                try
                {
                    Acc.ModuleAmount(lg) = ModuleAmount;
                    Acc.DeadEndAmount(lg) = DeadEnd;
                    Acc.ExtractionAmount(lg) = Extraction;
                    Acc.SpecialAmount(lg) = Special;
                    Acc.LevelGrid(lg) = Grid;
                    var mega = Acc.MegaTiles(lg);
                    // The mega list is refilled only when both the game's list and the copy exist.
                    if (mega != null && Mega != null) { mega.Clear(); mega.AddRange(Mega); }
                }
                catch (Exception ex) { Plugin.Log.LogError("[layout] could not restore the game's layout: " + ex); }
            }
        }
    }
}
