/*
 * Marks up to two groups of up to three rooms each with a loot theme. Assign rolls whether any
 * theme appears and how many, then picks distinct themes by weight, through History when one is
 * given. Candidates returns a jittered ranking of eligible rooms for a theme. Each chosen cell and
 * its four neighbours go into taken, so a later group never reuses or borders those cells.
 */
using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    // Loot-theme regions: clusters of rooms that get special valuable weighting.
    public sealed class ThemeSettings
    {
        public bool Enabled = true;
        public double Chance = 0.35;
        public int Max = 2;
        /// <summary>
        /// Indexed like Names: weight i maps to LootTheme i+1.
        /// </summary>
        public double[] Weights = { 1, 1, 1 };   // FragileGallery, HeavyStorage, JunkRoom
    }

    public static class ThemePlanner
    {
        public static readonly string[] Names = { "FragileGallery", "HeavyStorage", "JunkRoom" };

        public static void Assign(Plan p, ThemeSettings s, History history, double fresh, Rng rng)
        {
            p.Themes.Clear();
            // A single roll of Chance decides whether the map gets any theme at all.
            if (s == null || !s.Enabled || s.Max <= 0 || !rng.Chance(s.Chance)) return;
            // A second theme needs Max of 2 or more and a 35% roll; a Max above 2 still yields at
            // most two.
            int count = s.Max >= 2 && rng.Chance(0.35) ? 2 : 1;
            HashSet<Cell> main = SpecialRooms.MainPath(p);
            HashSet<Cell> taken = new HashSet<Cell>();
            HashSet<int> used = new HashSet<int>();
            for (int n = 0; n < count; n++)
            {
                List<double> w = new List<double>(s.Weights);
                // Zeroing the weight of a used theme keeps the two themes distinct.
                foreach (int i in used) w[i] = 0;
                int pick = history != null ? history.PickFresh("theme", Names, w, fresh, rng) : rng.PickWeighted(w);
                // A negative pick ends theme assignment.
                if (pick < 0) break;
                LootTheme theme = (LootTheme)(pick + 1);
                List<Cell> candidates = Candidates(p, theme, main, taken, rng);
                // A theme with no candidates is not marked used, so the next pass may draw it
                // again.
                if (candidates.Count == 0) continue;
                ThemeSlot slot = new ThemeSlot { Theme = theme };
                // The top three ranked cells form the group; they need not be adjacent.
                for (int i = 0; i < candidates.Count && i < 3; i++) slot.Cells.Add(candidates[i]);
                p.Themes.Add(slot);
                used.Add(pick);
                foreach (Cell c in slot.Cells)
                {
                    taken.Add(c);
                    for (int i = 0; i < 4; i++) taken.Add(new Cell(c.X + Plan.DX[i], c.Y + Plan.DY[i]));
                }
            }
        }

        private static List<Cell> Candidates(Plan p, LootTheme theme, HashSet<Cell> main, HashSet<Cell> taken, Rng rng)
        {
            List<(Cell cell, double score)> ranked = new List<(Cell cell, double score)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    Cell c = new Cell(x, y);
                    CellKind kind = p.Cells[x, y];
                    if (kind != CellKind.Room && kind != CellKind.DeadEnd) continue;
                    // Row 0 and the cell at (StartX, 1) are never themed.
                    if (x == p.StartX && y == 1) continue;
                    if (p.Tags[x, y] != RoomTag.None || p.InCenterpiece(x, y)
                        || p.InShortcut(c) || taken.Contains(c)) continue;
                    double depth = p.Depth01(x, y);
                    if (depth < 0.25) continue;
                    double score;
                    switch (theme)
                    {
                        case LootTheme.FragileGallery:
                            if (kind != CellKind.Room) continue;
                            // Fragile favours deep rooms with two or more active neighbours: depth
                            // 0.8 with 3 neighbours scores 1.0.
                            score = depth + (p.ActiveNeighbors(x, y) >= 2 ? 0.2 : 0);
                            break;
                        case LootTheme.HeavyStorage:
                            if (kind != CellKind.Room) continue;
                            // Heavy peaks at mid depth: depth 0.5 on the main path scores 1.4,
                            // while depth 0.9 off both the main path and detours scores 0.6.
                            score = 1.0 - Math.Abs(depth - 0.5) + (main.Contains(c) || p.DetourCells.Contains(c) ? 0.4 : 0);
                            break;
                        default:
                            // Junk favours dead ends off the main path: one at depth 0.5 scores
                            // 0.5 + 0.4 + 0.3 + 0.15 = 1.35.
                            score = 0.5 + (kind == CellKind.DeadEnd ? 0.4 : 0) + (main.Contains(c) ? 0 : 0.3) + depth * 0.3;
                            break;
                    }
                    // Up to 0.35 of random jitter can reorder cells whose scores are close.
                    ranked.Add((c, score + rng.Next01() * 0.35));        // jitter
                }
            ranked.Sort((a, b) => b.score.CompareTo(a.score));
            List<Cell> result = new List<Cell>();
            foreach (var t in ranked) result.Add(t.cell);
            return result;
        }
    }
}
