/*
 * Tags some of the plan's rooms as vault, hidden, hazard or quiet. Tag clears all tags and marks
 * every shortcut cell as a hazard. It then goes through the tags, vault first and the other three
 * in shuffled order, rolling each tag's scaled chance unless the tag is forced and choosing a room
 * with a tag-specific picker while the budget lasts. MainPath traces start-to-extraction routes
 * for the vault, hidden and quiet pickers, and Free keeps pickers off tagged, centerpiece and
 * shortcut cells. TaggedRooms holds one cell per tag and is read by PickQuiet and IsAttachParent,
 * so the pick order shapes later choices.
 */
using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    // Settings for tagging special rooms.
    public sealed class SpecialRoomSettings
    {
        /// <summary>
        /// When false, only forced vault or hidden tags are placed; shortcut hazards are set either
        /// way.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// A forced tag skips its chance roll and the Exclude set and works with Enabled off, but
        /// it still needs a free candidate room and a free budget slot.
        /// </summary>
        public bool ForceVault, ForceHidden;
        /// <summary>
        /// Per-call probability of trying each tag, before ChanceScale is applied.
        /// </summary>
        public double VaultChance = 0.30;
        public double HiddenChance = 0.40;
        public double HazardChance = 0.30;
        public double QuietChance = 0.50;
        /// <summary>
        /// Tag budget, raised to the number of forced tags if that is larger, plus one slot when
        /// shortcut hazards exist.
        /// </summary>
        public int MaxPerMap = 3;
        /// <summary>
        /// Ignored for forced tags.
        /// </summary>
        public HashSet<RoomTag> Exclude = new HashSet<RoomTag>();
        // Multiplier applied to a tag's chance.
        public Dictionary<RoomTag, double> ChanceScale = new Dictionary<RoomTag, double>();
    }

    public static class SpecialRooms
    {
        // Tags the map's special rooms; shortcut rooms are always hazards.
        public static void Tag(Plan p, SpecialRoomSettings s, Rng rng)
        {
            // Tags are reset on every call, so Tag can be rerun on the same plan.
            for (int x = 0; x < p.Width; x++)
                for (int y = 0; y < p.Height; y++) p.Tags[x, y] = RoomTag.None;
            p.TaggedRooms.Clear();

            foreach (Cell c in p.ShortcutCells) p.Tags[c.X, c.Y] = RoomTag.Hazard;
            // Only the first shortcut cell is recorded in TaggedRooms, so the hazard tag uses one
            // budget slot and the hazard picker is skipped later.
            if (p.ShortcutCells.Count > 0) p.TaggedRooms[RoomTag.Hazard] = p.ShortcutCells[0];

            // Without settings, or with everything off and nothing forced, only the shortcut
            // hazards remain.
            if (s == null || (!s.Enabled && !s.ForceVault && !s.ForceHidden)) return;

            p.RecomputeDistances();
            HashSet<Cell> main = MainPath(p);
            // Shuffle candidate order, then put vault first.
            List<RoomTag> order = new List<RoomTag> { RoomTag.Hidden, RoomTag.Hazard, RoomTag.Quiet };
            rng.Shuffle(order);
            // The vault goes first, so it has first claim on dead ends and budget.
            order.Insert(0, RoomTag.Vault);

            // E.g. MaxPerMap 3 with shortcuts gives 4 slots, one already taken by the shortcut
            // hazard; MaxPerMap 0 with only ForceVault gives 1.
            int budget = Math.Max((s.ForceVault ? 1 : 0) + (s.ForceHidden ? 1 : 0), s.MaxPerMap)
                       + (p.ShortcutCells.Count > 0 ? 1 : 0);   // shortcut hazard is never capped
            foreach (RoomTag tag in order)
            {
                if (p.TaggedRooms.Count >= budget) break;
                if (p.TaggedRooms.ContainsKey(tag)) continue;
                bool forced = (tag == RoomTag.Vault && s.ForceVault) || (tag == RoomTag.Hidden && s.ForceHidden);
                if (!forced && !s.Enabled) continue;
                if (!forced && s.Exclude != null && s.Exclude.Contains(tag)) continue;
                double chance;
                switch (tag)
                {
                    case RoomTag.Vault: chance = s.VaultChance; break;
                    case RoomTag.Hidden: chance = s.HiddenChance; break;
                    case RoomTag.Hazard: chance = s.HazardChance; break;
                    default: chance = s.QuietChance; break;
                }
                double scale;
                // The scale multiplies the chance; e.g. a VaultChance of 0.3 with scale 2 gives
                // 0.6.
                if (s.ChanceScale != null && s.ChanceScale.TryGetValue(tag, out scale)) chance *= scale;
                if (!forced && !rng.Chance(chance)) continue;

                Cell? pick = null;
                switch (tag)
                {
                    case RoomTag.Vault: pick = PickVault(p, main, rng); break;
                    case RoomTag.Hidden: pick = PickHidden(p, main, rng); break;
                    case RoomTag.Hazard: pick = PickHazard(p, rng); break;
                    case RoomTag.Quiet: pick = PickQuiet(p, main, rng); break;
                }
                // A tag whose picker finds nothing is skipped and uses no budget.
                if (pick.HasValue)
                {
                    p.Tags[pick.Value.X, pick.Value.Y] = tag;
                    p.TaggedRooms[tag] = pick.Value;
                }
            }
        }

        // Rooms along the shortest route from the start to each extraction.
        public static HashSet<Cell> MainPath(Plan p)
        {
            HashSet<Cell> main = new HashSet<Cell>();
            foreach (Cell ex in p.Extractions)
            {
                // Distances are taken from the extraction and then walked downhill from the start
                // cell (StartX, 0), adding each cell passed.
                int[,] d = p.DistancesFrom(ex.X, ex.Y);
                int x = p.StartX, y = 0;
                // Extractions unreachable from the start add nothing.
                if (d[x, y] < 0) continue;
                main.Add(new Cell(x, y));
                int guard = 0;
                // guard caps the walk at 1000 steps. At each step the first neighbour in DX/DY
                // order whose distance is one lower is taken, so ties resolve by direction order.
                while (d[x, y] > 0 && guard++ < 1000)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = x + Plan.DX[i], ny = y + Plan.DY[i];
                        if (p.InBounds(nx, ny) && d[nx, ny] >= 0 && d[nx, ny] == d[x, y] - 1) { x = nx; y = ny; break; }
                    }
                    main.Add(new Cell(x, y));
                }
            }
            return main;
        }

        private static bool Free(Plan p, Cell c)
        {
            return p.Tags[c.X, c.Y] == RoomTag.None && !p.InCenterpiece(c.X, c.Y) && !p.InShortcut(c);
        }

        private static int RoomDegree(Plan p, Cell c)
        {
            // Counts active orthogonal neighbours, from 0 to 4.
            int n = 0;
            for (int i = 0; i < 4; i++) if (p.Active(c.X + Plan.DX[i], c.Y + Plan.DY[i])) n++;
            return n;
        }

        private static Cell? PickVault(Plan p, HashSet<Cell> main, Rng rng)
        {
            // A free dead end hanging off the long branch's tip wins outright.
            if (p.LongBranchTip.HasValue)
                foreach (Cell d in p.DeadEnds)
                    if (Free(p, d)) { Cell? par = p.ParentOf(d); if (par.HasValue && par.Value.Equals(p.LongBranchTip.Value)) return d; }

            // The deepest free dead ends, with a bonus for hanging off the main path or off a branch tip.
            List<(Cell cell, double score)> ranked = new List<(Cell cell, double score)>();
            foreach (Cell d in p.DeadEnds)
            {
                if (!Free(p, d)) continue;
                // This ranking uses the dead end's own depth fraction, and only dead ends at 0.5
                // or deeper enter the first pass.
                double depth = p.Depth01(d.X, d.Y);
                if (depth < 0.5) continue;
                Cell? par = p.ParentOf(d);
                double score = depth;
                // The bonus applies to a parent off the main path, with another 0.3 for a parent
                // at a branch tip; e.g. depth 0.7 off the main path at a tip scores 1.3.
                if (par.HasValue && !main.Contains(par.Value)) score += 0.3;
                if (par.HasValue && p.BranchTips.Contains(par.Value)) score += 0.3;
                ranked.Add((d, score));
            }
            // If no free dead end reaches 0.5, every free dead end is ranked by depth alone.
            if (ranked.Count == 0)
                foreach (Cell d in p.DeadEnds)
                    if (Free(p, d)) ranked.Add((d, p.Depth01(d.X, d.Y)));
            if (ranked.Count == 0) return null;
            ranked.Sort((a, b) => b.score.CompareTo(a.score));
            // One of the two best-scoring dead ends is chosen.
            return ranked[rng.Range(0, Math.Min(2, ranked.Count))].cell;
        }

        private static Cell? PickHidden(Plan p, HashSet<Cell> main, Rng rng)
        {
            List<Cell> good = new List<Cell>();
            foreach (Cell d in p.DeadEnds)
            {
                if (!Free(p, d)) continue;
                Cell? par = p.ParentOf(d);
                // The parent must be off the main path with at most three active neighbours; the
                // dead end is then picked uniformly among those that qualify.
                if (par.HasValue && !main.Contains(par.Value) && RoomDegree(p, par.Value) <= 3) good.Add(d);
            }
            return good.Count > 0 ? rng.Pick(good) : (Cell?)null;
        }

        private static Cell? PickHazard(Plan p, Rng rng)
        {
            List<Cell> good = new List<Cell>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 2; y < p.Height; y++)
                {
                    Cell c = new Cell(x, y);
                    // Only plain rooms at depth 0.6 or more are kept, and rows 0 and 1 are never
                    // scanned.
                    if (p.Cells[x, y] != CellKind.Room || !Free(p, c) || p.Depth01(x, y) < 0.6) continue;
                    // A room that is the parent of an already tagged room is not used as a hazard.
                    if (IsAttachParent(p, c)) continue;
                    good.Add(c);
                }
            return good.Count > 0 ? rng.Pick(good) : (Cell?)null;
        }

        private static Cell? PickQuiet(Plan p, HashSet<Cell> main, Rng rng)
        {
            List<Cell> good = new List<Cell>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 2; y < p.Height; y++)
                {
                    Cell c = new Cell(x, y);
                    if (p.Cells[x, y] != CellKind.Room || !Free(p, c)) continue;
                    double dep = p.Depth01(x, y);
                    // Quiet rooms come from the mid-depth band of 0.25 to 0.6 and need at least
                    // two active neighbours.
                    if (dep < 0.25 || dep > 0.6) continue;
                    if (RoomDegree(p, c) < 2) continue;
                    Cell hz;
                    // Skips the hazard room itself and any cell orthogonally beside it (Manhattan
                    // distance 1 or less).
                    if (p.TaggedRooms.TryGetValue(RoomTag.Hazard, out hz) && Math.Abs(hz.X - x) + Math.Abs(hz.Y - y) <= 1) continue;
                    good.Add(c);
                }
            if (good.Count == 0) return null;
            // Preference order: detour cells first, then main path cells, then any candidate.
            List<Cell> loops = good.FindAll(c => p.DetourCells.Contains(c));
            if (loops.Count > 0) return rng.Pick(loops);
            List<Cell> onMain = good.FindAll(c => main.Contains(c));
            return rng.Pick(onMain.Count > 0 ? onMain : good);
        }

        private static bool IsAttachParent(Plan p, Cell room)
        {
            // Checks every tagged room, including the recorded shortcut hazard, for whether room
            // is its parent.
            foreach (KeyValuePair<RoomTag, Cell> kvp in p.TaggedRooms)
            {
                Cell? par = p.ParentOf(kvp.Value);
                if (par.HasValue && par.Value.Equals(room)) return true;
            }
            return false;
        }
    }
}
