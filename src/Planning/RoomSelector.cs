/*
 * Places extraction, special and dead-end rooms on the plan's attach spots, choosing extractions
 * by one of several patterns. Place takes the attach spots and may drop those hanging off the
 * shortcut loop. It then fills extractions, specials and dead ends in that order. Each placement
 * removes the chosen spot and its four neighbours from the list, so later placements never touch
 * earlier ones. The helpers rank spots by SpotDist, which is the parent room's walk distance plus
 * one, and by spacing from placed extractions, using distance maps built from those extractions'
 * parents. Distances and the loop count are recomputed on the plan at the end.
 */
using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    public static class RoomSelector
    {
        /// <summary>
        /// Each placement loop stops as soon as spots run out, so fewer rooms than requested can be
        /// placed; extractions get first choice, specials take random leftovers and dead ends get
        /// what remains.
        /// </summary>
        public static void Place(Plan p, int extractions, int specials, int deadEnds, Rng rng,
            ExtractionPattern pattern = ExtractionPattern.Spread)
        {
            List<Cell> spots = Planner.AttachSpots(p);
            // SpotDist and the ranking helpers read p.Dist, so distances are refreshed before any
            // spot is ranked.
            p.RecomputeDistances();

            // Spots hanging off the shortcut loop are dropped when enough others remain.
            if (p.ShortcutCells.Count > 0)
            {
                // A spot counts as on the loop when its parent room is a shortcut cell.
                List<Cell> loop = spots.FindAll(c => { Cell? par = p.ParentOf(c); return par.HasValue && p.InShortcut(par.Value); });
                if (loop.Count > 0)
                {
                    List<Cell> other = spots.FindAll(c => !loop.Contains(c));
                    // The loop spots are dropped only if enough non-touching spots remain for
                    // every extraction and special plus half the dead ends, rounded up; e.g. 2
                    // extractions, 1 special and 3 dead ends need CountFree >= 2 + 1 + 2 = 5.
                    if (CountFree(other) >= extractions + specials + (deadEnds + 1) / 2) spots = other;
                }
            }

            // Only the extractions chosen in this call; the helpers use it to keep each new
            // extraction away from earlier ones.
            List<Cell> chosenExtractions = new List<Cell>();
            for (int i = 0; i < extractions && spots.Count > 0; i++)
            {
                Cell best;
                switch (pattern)
                {
                    case ExtractionPattern.DeepFirst:
                        // The first extraction targets 100% of the longest spot distance; later
                        // ones favour spots far from those already placed.
                        best = i == 0 ? AtDepth(p, spots, chosenExtractions, 1.0, rng) : FarthestSpot(p, spots, chosenExtractions, rng);
                        break;
                    case ExtractionPattern.Ladder:
                        // Targets climb evenly from 30% to 100% of the longest spot distance; with
                        // 3 extractions, i = 0, 1, 2 give 0.3, 0.65 and 1.0, while a single
                        // extraction aims at 0.7.
                        best = AtDepth(p, spots, chosenExtractions, extractions > 1 ? 0.3 + 0.7 * i / (extractions - 1) : 0.7, rng);
                        break;
                    case ExtractionPattern.AllDeep:
                    {
                        int maxSpot = 1;
                        foreach (Cell sp in spots) maxSpot = Math.Max(maxSpot, SpotDist(p, sp));
                        // Deep means at least two thirds of the longest spot distance, and never
                        // below 2; with a longest distance of 9 the bar is 6.03, so spots at 7 and
                        // up qualify. With no deep spot, the pick falls back to the deepest
                        // target.
                        List<Cell> deep = spots.FindAll(sp => SpotDist(p, sp) >= Math.Max(2, maxSpot * 0.67));
                        best = deep.Count > 0 ? FarthestSpot(p, deep, chosenExtractions, rng) : AtDepth(p, spots, chosenExtractions, 1.0, rng);
                        break;
                    }
                    case ExtractionPattern.Sides:
                        best = i == 0 ? FirstExtraction(p, spots, rng) : SideSpot(p, spots, chosenExtractions, i, rng);
                        break;
                    case ExtractionPattern.Stranded:
                    {
                        // Only spots whose parent has a depth fraction of 0.35 or more are used,
                        // unless none qualify, in which case every spot is a candidate.
                        List<Cell> deep = spots.FindAll(sp => SpotDepth(p, sp) >= 0.35);
                        if (deep.Count == 0) deep = spots;
                        int maxSpot = 1;
                        foreach (Cell sp in deep) maxSpot = Math.Max(maxSpot, SpotDist(p, sp));
                        if (i == 0)
                        {
                            // The first extraction sits roughly halfway, between 45% and 65% of
                            // the longest distance, with floors of 2 and 3; with a longest
                            // distance of 10, spots at distance 5 and 6 qualify.
                            List<Cell> halfway = deep.FindAll(sp => SpotDist(p, sp) >= Math.Max(2, maxSpot * 0.45)
                                && SpotDist(p, sp) <= Math.Max(3, maxSpot * 0.65));
                            best = halfway.Count > 0 ? AtDepth(p, halfway, chosenExtractions, 0.55, rng) : AtDepth(p, deep, chosenExtractions, 1.0, rng);
                        }
                        else
                        {
                            // Later extractions need at least 60% of the longest distance and at
                            // least 3, and are then pushed away from earlier extractions.
                            List<Cell> onFoot = deep.FindAll(sp => SpotDist(p, sp) >= Math.Max(3, maxSpot * 0.6));
                            best = onFoot.Count > 0 ? FarthestSpot(p, onFoot, chosenExtractions, rng) : AtDepth(p, deep, chosenExtractions, 1.0, rng);
                        }
                        break;
                    }
                    case ExtractionPattern.Outer:
                        {
                            // A spot is kept if its distance is 2 or more and its parent is either
                            // off SpiralPath or in the first 55% of it; with a 20-cell path, that
                            // means parents at indexes 0 to 10.
                            List<Cell> outer = spots.FindAll(sp => { Cell? par = p.ParentOf(sp); if (!par.HasValue) return false;
                                int idx = p.SpiralPath.IndexOf(par.Value);
                                return SpotDist(p, sp) >= 2 && (idx < 0 || idx < p.SpiralPath.Count * 0.55); });
                            best = outer.Count > 0 ? FarthestSpot(p, outer, chosenExtractions, rng) : FarthestSpot(p, spots, chosenExtractions, rng);
                        }
                        break;
                    default:
                        // Spread, the default: the first extraction lands at a random 60-85% of
                        // the depth, and later ones spread out from it.
                        best = i == 0 ? FirstExtraction(p, spots, rng) : FarthestSpot(p, spots, chosenExtractions, rng);
                        break;
                }
                // Put marks the cell and removes it and its neighbours from spots; the cell is
                // recorded both locally and on p.Extractions.
                Put(p, spots, best, CellKind.Extraction);
                chosenExtractions.Add(best);
                p.Extractions.Add(best);
            }

            for (int i = 0; i < specials && spots.Count > 0; i++)
            {
                // Specials are drawn uniformly from the remaining spots, with no preference for
                // depth.
                Cell c = spots[rng.Range(0, spots.Count)];
                Put(p, spots, c, CellKind.Special);
                p.Specials.Add(c);
            }

            // Dead ends: weighted toward deep rooms, most of all toward the long branch's tip,
            // then branch tips, then branch cells.
            List<double> w = new List<double>();
            for (int i = 0; i < deadEnds && spots.Count > 0; i++)
            {
                w.Clear();
                foreach (Cell c in spots)
                {
                    Cell? par = p.ParentOf(c);
                    double d = 0.4;                                          // shallow floor
                    if (par.HasValue)
                    {
                        // Example: a parent at depth 0.6 gives a weight of 1.0, which becomes 40
                        // at the long branch tip, 4 at another branch tip and 2 on other branch
                        // cells; a spot with no parent keeps the 0.4 floor.
                        d += p.Depth01(par.Value.X, par.Value.Y);
                        if (p.LongBranchTip.HasValue && p.LongBranchTip.Value.Equals(par.Value)) d *= 40;
                        else if (p.BranchTips.Contains(par.Value)) d *= 4;
                        else if (p.BranchCells.Contains(par.Value)) d *= 2;
                    }
                    w.Add(d);
                }
                // Weights are rebuilt on every pass because Put shrinks spots; a negative index
                // ends dead-end placement early.
                int idx = rng.PickWeighted(w);
                if (idx < 0) break;
                Cell c2 = spots[idx];
                Put(p, spots, c2, CellKind.DeadEnd);
                p.DeadEnds.Add(c2);
            }

            // Distances are recomputed now that extractions, specials and dead ends are set, and
            // the loop count is read only after that.
            p.RecomputeDistances();
            p.Loops = p.CycleRank();
        }

        // --- helpers ---

        // Counts spots that can all be used at once: none beside another counted one.
        private static int CountFree(List<Cell> spots)
        {
            // The count is greedy in list order: a spot is counted only if none of its four
            // neighbours was counted before it. For example, spots at (0,0), (1,0) and (2,0) count
            // 2.
            HashSet<Cell> rooms = new HashSet<Cell>();
            int n = 0;
            foreach (Cell s in spots)
            {
                bool touching = false;
                for (int i = 0; i < 4; i++)
                {
                    if (rooms.Contains(new Cell(s.X + Plan.DX[i], s.Y + Plan.DY[i]))) { touching = true; break; }
                }
                if (!touching) { rooms.Add(s); n++; }
            }
            return n;
        }

        /// <summary>
        /// Removing the four neighbours keeps later placements from touching this one; List.Remove
        /// on a cell that is not present does nothing.
        /// </summary>
        private static void Put(Plan p, List<Cell> spots, Cell c, CellKind kind)
        {
            p.Cells[c.X, c.Y] = kind;
            spots.Remove(c);
            for (int i = 0; i < 4; i++) spots.Remove(new Cell(c.X + Plan.DX[i], c.Y + Plan.DY[i]));
        }

        /// <summary>
        /// Depth fraction of the spot's parent room, or 0 for a spot without a parent; the Stranded
        /// pattern filters on it.
        /// </summary>
        public static double SpotDepth(Plan p, Cell spot)
        {
            Cell? par = p.ParentOf(spot);
            return par.HasValue ? p.Depth01(par.Value.X, par.Value.Y) : 0.0;
        }

        // Distance of the room a spot hangs off, plus one.
        private static int SpotDist(Plan p, Cell spot)
        {
            // A spot without a parent scores 0, so it ranks as the shallowest.
            Cell? par = p.ParentOf(spot);
            return par.HasValue ? p.Dist[par.Value.X, par.Value.Y] + 1 : 0;
        }

        // One of the three spots closest to a random 60-85% of the longest spot distance.
        private static Cell FirstExtraction(Plan p, List<Cell> spots, Rng rng)
        {
            // maxDist starts at 1, so the target stays at least 2 even if no spot has a parent.
            int maxDist = 1;
            foreach (Cell c in spots) maxDist = Math.Max(maxDist, SpotDist(p, c));
            // E.g. a longest distance of 10 and a draw of 0.4 give a target of max(2, 10 × 0.7) =
            // 7, and spots are ranked by how far their distance lies from 7.
            double target = Math.Max(2.0, maxDist * (0.6 + rng.Next01() * 0.25));
            List<(Cell cell, double delta)> ranked = new List<(Cell cell, double delta)>();
            foreach (Cell c in spots) ranked.Add((c, Math.Abs(SpotDist(p, c) - target)));
            ranked.Sort((a, b) => a.delta.CompareTo(b.delta));
            // One of the top three ranked spots is picked at random, or fewer if the list is
            // shorter.
            return ranked[rng.Range(0, Math.Min(3, ranked.Count))].cell;
        }

        // A spot near a target depth fraction, but not hugging an already-placed extraction.
        private static Cell AtDepth(Plan p, List<Cell> spots, List<Cell> placed, double depth01, Rng rng)
        {
            int maxDist = 1;
            foreach (Cell c in spots) maxDist = Math.Max(maxDist, SpotDist(p, c));
            // Target distance is depth01 of the longest spot distance, floored at 2.
            double target = Math.Max(2.0, maxDist * depth01);
            List<int[,]> maps = DistanceMaps(p, placed);
            List<(Cell cell, double delta)> ranked = new List<(Cell cell, double delta)>();
            foreach (Cell c in spots)
            {
                // A spot qualifies when Spacing is 3 or more, meaning its parent is at least one
                // step from every placed extraction's parent, or when 3 or fewer spots remain.
                // With nothing placed, Spacing is int.MaxValue and every spot with a parent
                // qualifies.
                if (Spacing(p, c, maps) >= 3 || spots.Count <= 3)
                    ranked.Add((c, Math.Abs(SpotDist(p, c) - target)));
            }
            // If spacing rules out every spot, the choice falls back to FarthestSpot over the
            // whole list.
            if (ranked.Count == 0) return FarthestSpot(p, spots, placed, rng);
            ranked.Sort((a, b) => a.delta.CompareTo(b.delta));
            // One of the two closest matches is chosen at random.
            return ranked[rng.Range(0, Math.Min(2, ranked.Count))].cell;
        }

        // Odd rungs go left of the start, even ones right.
        private static Cell SideSpot(Plan p, List<Cell> spots, List<Cell> placed, int i, Rng rng)
        {
            // Rungs i = 1, 3, … use cells with X below StartX, and rungs 2, 4, … use cells with X
            // above it; spots in the start column belong to neither side.
            bool left = i % 2 == 1;
            List<Cell> side = spots.FindAll(s => left ? s.X < p.StartX : s.X > p.StartX);
            // If the wanted side is empty, any spot may be used.
            if (side.Count == 0) return FarthestSpot(p, spots, placed, rng);
            return FarthestSpot(p, side, placed, rng);
        }

        /// <summary>
        /// Builds one distance map per placed cell that has a parent, each measured from that
        /// parent.
        /// </summary>
        private static List<int[,]> DistanceMaps(Plan p, List<Cell> placed)
        {
            List<int[,]> maps = new List<int[,]>();
            foreach (Cell c in placed)
            {
                Cell? par = p.ParentOf(c);
                if (par.HasValue) maps.Add(p.DistancesFrom(par.Value.X, par.Value.Y));
            }
            return maps;
        }

        // Distance from one attach point to the nearest of a set of maps.
        private static int Spacing(Plan p, Cell s, List<int[,]> maps)
        {
            Cell? par = p.ParentOf(s);
            if (!par.HasValue) return 0;
            int best = int.MaxValue;
            foreach (int[,] m in maps)
            {
                int d = m[par.Value.X, par.Value.Y];
                // Adding 2 accounts for each spot sitting one step off its parent, and negative
                // entries are skipped. With no usable map the result stays int.MaxValue.
                if (d >= 0) best = Math.Min(best, d + 2);
            }
            return best;
        }

        // A spot whose own distance, capped by the nearest placed spot, is close to the best.
        private static Cell FarthestSpot(Plan p, List<Cell> spots, List<Cell> placed, Rng rng)
        {
            // These maps are built the same way as in DistanceMaps.
            List<int[,]> maps = new List<int[,]>();
            foreach (Cell c in placed)
            {
                Cell? par = p.ParentOf(c);
                if (par.HasValue) maps.Add(p.DistancesFrom(par.Value.X, par.Value.Y));
            }
            List<(Cell cell, int dist)> ranked = new List<(Cell cell, int dist)>();
            int best = -1;
            foreach (Cell c in spots)
            {
                Cell? par = p.ParentOf(c);
                if (!par.HasValue) continue;
                int d = SpotDist(p, c);
                foreach (int[,] m in maps)
                {
                    int md = m[par.Value.X, par.Value.Y];
                    // A spot's score is its own distance capped by its distance to the nearest
                    // placed spot, so a deep spot right beside an extraction scores low.
                    if (md >= 0) d = Math.Min(d, md + 2);
                }
                ranked.Add((c, d));
                if (d > best) best = d;
            }
            // Reached only when no spot in the list has a parent.
            if (ranked.Count == 0) return spots[0];
            // Spots scoring within 85% of the best are kept; with a best of 10, spots scoring 9
            // and 10 remain, and one is picked uniformly.
            List<(Cell cell, int dist)> top = ranked.FindAll(t => t.dist >= best * 0.85);
            return top[rng.Range(0, top.Count)].cell;
        }

        // Minimum pairwise walk distance between extractions.
        public static int MinExtractionSpacing(Plan p)
        {
            // Distances here are measured between the extraction cells themselves rather than
            // their parents; the result is 0 when there are fewer than two extractions.
            int min = int.MaxValue;
            for (int i = 0; i < p.Extractions.Count; i++)
            {
                int[,] d = p.DistancesFrom(p.Extractions[i].X, p.Extractions[i].Y);
                for (int j = i + 1; j < p.Extractions.Count; j++)
                    min = Math.Min(min, d[p.Extractions[j].X, p.Extractions[j].Y]);
            }
            return min == int.MaxValue ? 0 : min;
        }
    }
}
