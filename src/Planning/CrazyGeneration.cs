using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning;

/// <summary>
/// Per-map chances of the crazy variants, and how many a map may have at most.
/// </summary>
public sealed class CrazySettings
{
    public double Nest = 0.12;
    public double Pantry = 0.12;
    public double Domino = 0.15;
    public double Jackpot = 0.15;
    public double Wildcard = 0.05; // two modifiers on one map
    public double Stranded = 0.08;
    public double Spiral = 0.06;
    public double Escalating = 0.08;
    public int MaxPerMap = 2;
}

/// <summary>Easing-in of crazy variants over the early levels of a run, and the small-map threshold.</summary>
public sealed class EaseInSettings
{
    public bool Enabled = true;
    public int StartLevel = 3;       // no crazies before this level of a run
    public int RampSteps = 3;        // levels (chapter-based when chapters are known)
    public int SmallMapRooms = 8;    // below this many rooms a map counts as small

    /// <summary>0..1 share of crazy chances for a run level/chapter (1-based).</summary>
    public double CrazyFactor(int level, int chapter = 0, int startChapter = 0)
    {
        // Disabled or unknown level means full chances; level 0 or below counts as unknown.
        if (!Enabled || level <= 0) return 1d;
        int step = Math.Max(1, StartLevel);
        if (level < step) return 0d;
        int ramp = Math.Max(1, RampSteps);
        // With chapters the ramp counts chapters from the start chapter; otherwise levels from
        // StartLevel, so level 3 with defaults gives 1/3.
        int n = chapter > 0 ? chapter - Math.Max(1, startChapter) + 1 : level - step + 1;
        // n is at least 1, so any level past the start already gets a nonzero share.
        return Math.Min(1d, Math.Max(1, n) / (double)ramp);
    }

    public bool IsSmall(int rooms) => Enabled && rooms > 0 && rooms < SmallMapRooms;
}

/// <summary>Modifier pairs that may be combined on one map.</summary>
public static class Wildcards
{
    /// <summary>The allowed pairs.</summary>
    public static readonly (Modifier A, Modifier B)[] Pairs =
    {
        (Modifier.Crowded, Modifier.GoldRush),
        (Modifier.LongHaul, Modifier.Labyrinth),
        (Modifier.Sprawling, Modifier.ScavengerHunt),
        (Modifier.TreasurePocket, Modifier.Crowded),
        (Modifier.GoldRush, Modifier.LongHaul),
        (Modifier.Labyrinth, Modifier.TreasurePocket),
        (Modifier.Sprawling, Modifier.Crowded),
        (Modifier.ScavengerHunt, Modifier.Labyrinth),
        (Modifier.GoldRush, Modifier.TreasurePocket),
        (Modifier.ScavengerHunt, Modifier.TreasurePocket),
    };

    public static string Name((Modifier A, Modifier B) p) => p.A + "+" + p.B;
    /// <summary>
    /// Order does not matter: a pair is allowed either way round.
    /// </summary>
    public static bool Allowed(Modifier a, Modifier b)
    {
        foreach (var p in Pairs)
            if ((p.A == a && p.B == b) || (p.A == b && p.B == a)) return true;
        return false;
    }
}

/// <summary>
/// Crazy-variant placement: each requested kind gets up to three of the best-scoring normal
/// rooms of the plan, kept apart from the slots placed before it.
/// </summary>
public static class CrazyRooms
{
    /// <summary>Places one slot per requested kind on the plan; cells of a placed slot and
    /// their neighbours are not used again.</summary>
    public static void Assign(Plan p, IList<CrazyRoom> kinds, Rng rng)
    {
        p.Crazy.Clear();
        // Slots are cleared first, so an empty request leaves the plan with no crazy slots.
        if (kinds == null || kinds.Count == 0) return;
        p.RecomputeDistances();
        var main = SpecialRooms.MainPath(p);
        var separated = new HashSet<Cell>();
        foreach (var kind in kinds)
        {
            var cand = Candidates(p, kind, main, separated, rng);
            // Candidates are already sorted best first, so the top three cells are taken.
            if (cand.Count == 0) continue;  // this kind has no room left
            var slot = new CrazySlot { Kind = kind };
            for (int i = 0; i < cand.Count && i < 3; i++) slot.Cells.Add(cand[i]);
            p.Crazy.Add(slot);
            foreach (var c in slot.Cells)
            {
                separated.Add(c);
                // Neighbours are reserved as well, so no later kind lands next to an earlier slot;
                // out of bounds cells in the set do no harm.
                for (int k = 0; k < 4; k++) separated.Add(new Cell(c.X + Plan.DX[k], c.Y + Plan.DY[k]));
            }
        }
    }

    public static bool NearTruckOrExtraction(Plan p, Cell c)
    {
        // the top rows of the start column
        if (c.X == p.StartX && c.Y <= 2) return true;
        for (int k = 0; k < 4; k++)
        {
            int nx = c.X + Plan.DX[k], ny = c.Y + Plan.DY[k];
            if (!p.InBounds(nx, ny)) continue;
            var kind = p.Cells[nx, ny];
            if (kind == CellKind.Start || kind == CellKind.Extraction) return true;
            if (nx == p.StartX && ny == 1) return true;  // next to the start column's first row
        }
        return false;
    }

    public static int RoomNeighbors(Plan p, Cell c)
    {
        int n = 0;
        for (int k = 0; k < 4; k++) if (p.IsRoomLike(c.X + Plan.DX[k], c.Y + Plan.DY[k])) n++;
        return n;
    }

    private static List<Cell> Candidates(Plan p, CrazyRoom kind, HashSet<Cell> main,
                                         HashSet<Cell> taken, Rng rng)
    {
        var scored = new List<(Cell cell, double score)>();
        for (int x = 0; x < p.Width; x++)
            for (int y = 1; y < p.Height; y++)
            {
                var c = new Cell(x, y);
                var cellKind = p.Cells[x, y];
                if (cellKind != CellKind.Room && cellKind != CellKind.DeadEnd) continue;
                if (p.Tags[x, y] != RoomTag.None) continue;
                if (p.InCenterpiece(x, y) || p.InShortcut(c) || p.InTheme(c) || taken.Contains(c)) continue;
                if (p.SpiralHeart.HasValue && p.SpiralHeart.Value.Equals(c)) continue;
                double depth = p.Depth01(x, y);
                double score;
                switch (kind)
                {
                    case CrazyRoom.Nest:   // deep room, away from truck and extraction
                        // Nest needs depth of at least 0.45 and scores up to 1.5 extra for three
                        // room neighbours.
                        if (cellKind != CellKind.Room || depth < 0.45 || NearTruckOrExtraction(p, c)) continue;
                        score = depth + 0.5 * Math.Min(3, RoomNeighbors(p, c));
                        break;
                    case CrazyRoom.Pantry: // mid-depth, away from truck and extraction
                        if (depth < 0.35 || NearTruckOrExtraction(p, c)) continue;
                        // Pantry peaks at depth 0.6 and prefers cells off the main path by 0.3.
                        score = 1.0 - Math.Abs(depth - 0.6) + (main.Contains(c) ? 0 : 0.3);
                        break;
                    case CrazyRoom.Domino:
                        if (cellKind != CellKind.Room || depth < 0.30) continue;
                        score = 1.0 - Math.Abs(depth - 0.55) + 0.2 * RoomNeighbors(p, c);
                        break;
                    default:
                        // Other kinds need depth of at least 0.6 and favour the main path or
                        // detour cells by 0.5.
                        if (cellKind != CellKind.Room || depth < 0.6) continue;
                        score = depth + (main.Contains(c) || p.DetourCells.Contains(c) ? 0.5 : 0);
                        break;
                }
                // Up to 0.3 of random jitter mixes near ties but rarely outweighs real score gaps.
                scored.Add((c, score + rng.Next01() * 0.3));
            }
        scored.Sort((a, b) => b.score.CompareTo(a.score));
        var list = new List<Cell>();
        foreach (var sc in scored) list.Add(sc.cell);
        return list;
    }
}
