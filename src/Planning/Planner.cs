/*
 * Builds a random level plan on a cell grid and reports why when it cannot. Row 0 holds only the
 * start, and the cell above it is the first room. A core shape is laid first: a classic random
 * walk, winding corridors, a hub with spokes, compact growth or a square spiral. A centre piece,
 * dead-end branches, a shortcut, extra loops and a final fill then bring the room count up to the
 * target. Every stage writes into the shared Plan's Cells grid and bookkeeping lists and returns
 * the rooms it added, and Build keeps the running count, refreshes distances between stages and
 * ends with Validate.
 */
using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    /// <summary>Lays out the room grid of a level plan.</summary>
    public static class Planner
    {
        /// <summary>
        /// RingLength and RingWidth are AddRing's default L and W. RingCost is the size of that
        /// ring, 2·2 + 2·2 + 1 = 9 cells. MiniRingCost is the size of the L=1, W=2 ring, 2 + 4 + 1
        /// = 7. Build uses these as the room budget it sets aside for a shortcut.
        /// </summary>
        public const int RingLength = 2, RingWidth = 2, RingCost = 9, MiniRingCost = 7;

        /// <summary>
        /// Returns the finished plan, or null with error set; error stays null on success. Targets
        /// come from PlanSettings, and every random choice is drawn from rng.
        /// </summary>
        public static Plan Build(int width, int height, int startX, PlanSettings s, Rng rng, out string error)
        {
            error = null;
            // The smallest grid accepted is 3x3, because the start row plus at least two rows of
            // rooms are needed.
            if (width < 3 || height < 3) { error = "grid too small (" + width + "x" + height + ")"; return null; }
            if (startX < 0 || startX >= width) { error = "start outside grid"; return null; }
            // Row 0 is excluded because only the start may sit there. A 10x8 grid gives 10·7 = 70
            // cells, so at most 42 rooms (60%) are accepted. Any shape but Classic is only kept up
            // to 31 rooms (45%).
            int maxRooms = width * (height - 1);
            int targetRooms = s.Rooms;
            if (targetRooms < 3) { error = "too few rooms (" + targetRooms + ")"; return null; }
            if (targetRooms > maxRooms * 0.6) { error = "too many rooms (" + targetRooms + ") for a " + width + "x" + height + " grid"; return null; }
            var p = new Plan(width, height, startX);

            Shape shape = s.Shape;
            if (shape != Shape.Classic && targetRooms > maxRooms * 0.45) shape = Shape.Classic; // crowded grids fall back to the classic walk
            // Both sides must be at least 5 for a hub; narrower or shorter grids use Compact
            // growth instead.
            if (shape == Shape.Hub && (height < 5 || width < 5)) shape = Shape.Compact;         // hub needs a wide frame around the hub
            p.Shape = shape;

            // count includes the start cell itself, so after these two cells it is 2.
            p.Cells[startX, 0] = CellKind.Start;
            p.Cells[startX, 1] = CellKind.Room;
            int count = 2; // start + mandatory exit

            if (shape == Shape.Spiral)
            {
                // The spiral stage has no extras stage after it, so it only counts as a success
                // when it lands exactly on the target. For example, target 20 takes 18 path cells,
                // 17 of them new, plus one bridge: 2 + 17 + 1 = 20.
                int spiralCount = Spiral(p, rng, count, targetRooms, s.MiniSpiral);
                if (spiralCount == targetRooms)
                {
                    p.RecomputeDistances();
                    p.Loops = p.CycleRank();
                    return Validate(p, targetRooms, s.AttachNeeded, out error) ? p : null;
                }
                // A fresh Plan throws away anything the spiral attempt left behind before the
                // winding fallback starts. Spiral returns 2 unchanged when no path fits, and that
                // never equals a target of 3 or more.
                p = new Plan(width, height, startX);
                shape = Shape.Winding;              // no fitting square: fall back
                p.Shape = shape;
                p.Cells[startX, 0] = CellKind.Start;
                p.Cells[startX, 1] = CellKind.Room;
                count = 2;
            }

            // extras: sized to leave room for filling
            int loopRings = s.Labyrinth ? 2 + rng.Range(0, 2) : rng.Round(Clamp01(s.LoopFrequency) * 2.2);
            // Branch rounds scale with BranchFrequency, clamped to 0..1. Labyrinth plans get a
            // larger factor (3 instead of 2.2), and labyrinth loops are 2 plus a random offset
            // instead of a frequency-based count.
            int branchRounds = rng.Round(Clamp01(s.BranchFrequency) * (s.Labyrinth ? 3 : 2.2));
            int longBranch = Math.Max(0, s.LongBranch);
            int shortcutSize = s.Shortcut ? RingCost : 0;
            int centre = s.Centerpiece ? 1 : 0;
            // The extras are an estimate of the rooms the later stages will use: one per loop, two
            // per branch round, the long branch's length, a full ring for the shortcut and one for
            // the centre piece.
            int extras = loopRings + branchRounds * 2 + longBranch + shortcutSize + centre;
            // trim the extras until enough rooms are left for the core shape; the shortcut shrinks last
            for (int keep = Math.Max(0, targetRooms - Math.Max(4, (int)Math.Ceiling(targetRooms * (shortcutSize + centre > 0 ? 0.5 : 0.6))));
                 extras > keep && (loopRings > 0 || branchRounds > 0 || longBranch > 0 || shortcutSize > 0 || centre > 0);
                 extras = loopRings + branchRounds * 2 + longBranch + shortcutSize + centre)
            {
                // Trimming happens in this order: branch rounds while they outweigh the loops,
                // then loops, then the long branch, then the centre piece, then the shortcut
                // (ring, then mini ring, then a single cell, then none). Example with target 20, 2
                // loops, 2 rounds, a shortcut and a centre piece: keep = 20 − ceil(20·0.5) = 10.
                // The extras fall from 16 to 14 and 12 (rounds), then to 11 and 10 (loops), and
                // trimming stops there.
                if (branchRounds > 0 && branchRounds * 2 >= loopRings) branchRounds--;
                else if (loopRings > 0) loopRings--;
                else if (longBranch > 0) longBranch--;
                else if (centre > 0) centre = 0;
                else if (shortcutSize > MiniRingCost) shortcutSize = MiniRingCost;
                else if (shortcutSize > 1) shortcutSize = 1;
                else shortcutSize = 0;
            }
            // The core shape gets what the extras leave. With the example above that is 20 − 10 =
            // 10 rooms. A shape may stop short, and Fill makes up any shortfall at the end.
            int coreTarget = targetRooms - extras;

            switch (shape)
            {
                // Each shape receives the current count and returns the new count, not the number
                // of rooms it added.
                case Shape.Winding: count = Winding(p, rng, count, coreTarget, s.StartDirection); break;
                case Shape.Hub: count = Hub(p, rng, count, coreTarget, s.StartDirection, s.GrandHub); break;
                case Shape.Compact: count = Compact(p, rng, count, coreTarget, s.StartDirection); break;
                default: count = ClassicWalk(p, rng, count, coreTarget, s.StartDirection); break;
            }
            // Distances are refreshed after every stage that adds rooms, because the following
            // stages pick their candidates by Depth01 and distance.
            p.RecomputeDistances();

            // the centre piece first, so later growth cannot hide it away in a wall
            if (centre > 0) { count += ReserveCenterpiece(p, rng, targetRooms - count); p.RecomputeDistances(); }

            // one long offshoot first, while there is room for it
            if (longBranch >= 2 && count < targetRooms)
            {
                // exactLength asks AddBranch for the full length. The branch can still end sooner
                // if it runs out of free cells.
                int added = AddBranch(p, rng, Math.Min(longBranch, targetRooms - count), true);
                // AddBranch appends its tip only when it placed rooms, so on success the last
                // entry is this branch's tip.
                if (added > 0) { count += added; p.Branches++; p.LongBranchTip = p.BranchTips[p.BranchTips.Count - 1]; p.RecomputeDistances(); }
            }

            // branch rounds next, while space is plentiful
            for (int i = 0; i < branchRounds && count < targetRooms; i++)
            {
                // Each round adds a dead end of one to three rooms, capped by what is left of the
                // target.
                int added = AddBranch(p, rng, Math.Min(3, targetRooms - count), false);
                if (added > 0) { count += added; p.Branches++; p.RecomputeDistances(); }
            }

            // shortcut: a ring is preferred, falling back to a chord, then to the mini versions.
            if (shortcutSize > 0 && targetRooms - count >= 1)
            {
                // The fallbacks run in this order. A full ring (9 rooms) and a chord of two to
                // four rooms are tried only if the trimmed shortcut budget still allows a full
                // ring. Then comes a mini ring (7 rooms), and finally a one-cell chord. Only the
                // mini versions set MiniShortcut. The mini ring and one-cell chord are tried with
                // whatever budget remains, even when shortcutSize was trimmed to 1.
                int budget = targetRooms - count;
                int added = shortcutSize >= RingCost ? AddRing(p, rng, budget) : 0;
                if (added == 0 && shortcutSize >= RingCost && budget >= 2) added = AddShortcut(p, rng, Math.Min(4, budget));
                if (added == 0) { added = AddRing(p, rng, budget, 1, 2); if (added > 0) p.MiniShortcut = true; }
                if (added == 0) { added = AddShortcut(p, rng, 1, 1); if (added > 0) p.MiniShortcut = true; }
                if (added > 0) { count += added; p.RecomputeDistances(); }
            }

            // Labyrinth plans accept shorter loops, at 3 steps between the joined rooms instead of
            // 4.
            int minLoop = s.Labyrinth ? 3 : 4;
            for (int i = 0; i < loopRings && count < targetRooms; i++)
            {
                // AddLoop adds one or two rooms, or none when no suitable spot is left. A failed
                // attempt still uses up one of the loop rounds.
                int added = AddLoop(p, rng, minLoop, targetRooms - count);
                if (added > 0) { count += added; p.RecomputeDistances(); }
            }

            // fill the rest
            if (count < targetRooms) count = Fill(p, rng, count, targetRooms);

            // The final distance refresh comes before the cycle rank is stored in Loops and before
            // Validate reads the plan.
            p.RecomputeDistances();
            p.Loops = p.CycleRank();
            return Validate(p, targetRooms, s.AttachNeeded, out error) ? p : null;
        }

        /// <summary>
        /// Checks are made in this order: exact room count, start cell on row 0, a room-like cell
        /// above it, nothing else on row 0, every active cell connected, and enough attach spots.
        /// The first failure sets error and returns false.
        /// </summary>
        public static bool Validate(Plan p, int rooms, int attachNeeded, out string error)
        {
            error = null;
            if (p.RoomCount != rooms) { error = "room count " + p.RoomCount + " != " + rooms; return false; }
            if (p.Cells[p.StartX, 0] != CellKind.Start) { error = "start missing"; return false; }
            if (!p.IsRoomLike(p.StartX, 1)) { error = "no room above the start"; return false; }
            for (int x = 0; x < p.Width; x++)
                if (x != p.StartX && p.Cells[x, 0] != CellKind.Empty) { error = "room on the start row"; return false; }
            if (!p.AllConnected()) { error = "not connected"; return false; }
            // attachNeeded of 0 or less skips the attach-spot check.
            if (attachNeeded > 0 && CountAttachSpots(p) < attachNeeded) { error = "not enough spots for extractions/dead ends"; return false; }
            return true;
        }

        /// <summary>Empty cells touching exactly one active room that has a parent.</summary>
        public static List<Cell> AttachSpots(Plan p)
        {
            // Rows start at 1, so cells on the start row are never offered as spots.
            var spots = new List<Cell>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                    if (p.Cells[x, y] == CellKind.Empty && p.ActiveNeighbors(x, y) == 1 && p.ParentOf(new Cell(x, y)).HasValue)
                        spots.Add(new Cell(x, y));
            return spots;
        }

        /// <summary>Attach spots that can be used together: no two of them side by side.</summary>
        public static int CountAttachSpots(Plan p)
        {
            // This is a greedy pick in scan order: a spot is kept unless it sits beside one
            // already kept. The result depends on that order and may be smaller than the largest
            // possible set.
            var spots = AttachSpots(p);
            var taken = new HashSet<Cell>();
            int count = 0;
            foreach (var c in spots)
            {
                bool nextToTaken = false;
                for (int d = 0; d < 4; d++)
                    if (taken.Contains(new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]))) { nextToTaken = true; break; }
                if (nextToTaken) continue;
                taken.Add(c);
                count++;
            }
            return count;
        }

        // ----------------------------------------------------------------- shapes

        // A random walk from the cell above the start that claims every empty cell it
        // steps on. Favours the start's own direction for the first steps.

        private static int ClassicWalk(Plan p, Rng rng, int count, int target, int startDir)
        {
            // The walk may step back onto rooms it already placed. count only grows when it lands
            // on an empty cell.
            int x = p.StartX; int y = 1; // current end of the walk
            int guard = 0; int favouredUntil = count + 2;
            // The guard caps the walk at 40000 steps, so on a crowded grid the result can stay
            // below the target.
            while (count < target && guard++ < 40000)
            {
                // pick a direction: sometimes the requested one
                int d = rng.Range(0, y == 1 ? 3 : 4); // no direction back towards the start row
                // For the first two new rooms the requested start direction wins 70% of the time.
                if (startDir >= 0 && count < favouredUntil && rng.Chance(0.7)) d = startDir;
                int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                // Moves that leave the grid or reach row 0 are dropped, and the walk stays where
                // it was.
                if (p.InBounds(nx, ny) && ny >= 1)
                {
                    x = nx; y = ny;
                    if (p.Cells[x, y] == CellKind.Empty) { p.Cells[x, y] = CellKind.Room; count++; }
                }
            }
            return count;
        }

        /// <summary>Corridors that keep going straight or turn: long winding runs.</summary>
        private static int Winding(Plan p, Rng rng, int count, int target, int startDir)
        {
            // Without a start direction the corridor starts in direction 2, the direction Compact
            // treats as away from the start row.
            int x = p.StartX, y = 1, dir = startDir >= 0 ? startDir : 2;
            int guard = 0; var order = new List<int>(4);
            while (count < target && guard++ < 4000)
            {
                order.Clear();
                int left = TurnLeft(dir), right = TurnRight(dir);
                // Going straight is tried first 60% of the time. Otherwise both turns come first
                // in random order, and going straight is the last option.
                if (rng.Chance(0.6)) order.Add(dir); // continue more often than not
                if (rng.Chance(0.5)) { order.Add(left); order.Add(right); } else { order.Add(right); order.Add(left); }
                if (!order.Contains(dir)) order.Add(dir);
                bool placed = false;
                // A new cell normally may touch only the corridor cell it grows from, which keeps
                // runs from brushing each other. In about 12% of steps it may touch two cells,
                // which can close a small loop.
                int maxNeighbors = rng.Chance(0.12) ? 2 : 1; // the occasional second neighbour
                foreach (int d in order)
                {
                    int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                    if (p.Usable(nx, ny) && p.ActiveNeighbors(nx, ny) <= maxNeighbors)
                    {
                        p.Cells[nx, ny] = CellKind.Room; count++;
                        x = nx; y = ny; dir = d; placed = true;
                        break;
                    }
                }
                // When no direction fits, the corridor jumps to a random room that has a free
                // side. The strict one-neighbour rule is tried before the looser two-neighbour
                // rule. If neither finds a place, Winding stops short of the target.
                if (!placed && !Restart(p, rng, ref x, ref y, ref dir, 1) && !Restart(p, rng, ref x, ref y, ref dir, 2)) break;
            }
            return count;
        }

        /// <summary>
        /// Collects every (room, direction) pair whose neighbour cell passes the same usable and
        /// neighbour-count test the corridor uses. One pair is picked at random, and x, y and dir
        /// are reset to it. Returns false and leaves x, y and dir unchanged when there is no such
        /// pair.
        /// </summary>
        private static bool Restart(Plan p, Rng rng, ref int x, ref int y, ref int dir, int maxNeighbors)
        {
            var frontier = new List<(int x, int y, int d)>();
            for (int cx = 0; cx < p.Width; cx++)
                for (int cy = 1; cy < p.Height; cy++)
                    if (p.Cells[cx, cy] == CellKind.Room)
                        for (int d = 0; d < 4; d++)
                        {
                            int nx = cx + Plan.DX[d], ny = cy + Plan.DY[d];
                            if (p.Usable(nx, ny) && p.ActiveNeighbors(nx, ny) <= maxNeighbors)
                                frontier.Add((cx, cy, d));
                        }
            if (frontier.Count == 0) return false;
            var (cx2, cy2, d2) = rng.Pick(frontier);
            x = cx2; y = cy2; dir = d2;
            return true;
        }

        /// <summary>A round hub with spokes; a grand hub takes more of the rooms and has fewer spokes.</summary>
        private static int Hub(Plan p, Rng rng, int count, int target, int startDir, bool grand)
        {
            // Stem length is 30% of the rows above the start, capped at a quarter of the rooms
            // left. Example with 8 rows and 18 rooms left: round(2.1) = 2 against 18/4 = 4, so the
            // stem is 2.
            int remaining = target - count;
            int stem = Math.Min(Math.Max(1, (int)Math.Round((p.Height - 1) * 0.3)), Math.Max(1, remaining / 4));
            // Start direction 0 turns the stem's side run to lower x, 1 turns it to higher x, and
            // anything else leaves no side run.
            int sideDir = startDir == 0 ? -1 : startDir == 1 ? 1 : 0;
            int side = sideDir == 0 ? 0 : Math.Min(Math.Max(1, (int)Math.Round(p.Width * 0.2)), Math.Max(0, remaining / 4));
            int cx = p.StartX, cy = 1;
            for (int i = 0; i < stem && count < target; i++)
            {
                if (!p.Usable(cx, cy + 1)) break;
                cy++; p.Cells[cx, cy] = CellKind.Room; count++;
            }
            for (int i = 0; i < side && count < target; i++)
            {
                // Each side cell must touch only the previous cell, so the side run does not rub
                // against other rooms.
                if (!p.Usable(cx + sideDir, cy) || p.ActiveNeighbors(cx + sideDir, cy) != 1) break;
                cx += sideDir; p.Cells[cx, cy] = CellKind.Room; count++;
            }

            // The hub takes 60% of the remaining rooms, or 85% for a grand hub. Example: at count
            // 6 with target 20, round(14·0.6) = 8 gives hubTarget 14.
            int hubTarget = count + (int)Math.Round((target - count) * (grand ? 0.85 : 0.6));
            // The radius grows with the hub's size. In the example, sqrt(14 − 6 + 1)·0.8 = 2.4,
            // which is above the 1.5 floor.
            double radius = Math.Max(1.5, Math.Sqrt(hubTarget - count + 1) * 0.8);
            var hub = new HashSet<Cell> { new Cell(cx, cy) };
            count = Grow(p, rng, count, hubTarget, c =>
            {
                // The lambda captures Hub's own count, which does not change until Grow returns.
                // Subtracting hub.Count − 1 (the cells added so far) gives the hub cells still to
                // place. Row 1 stays off limits until only two of them remain.
                if (c.Y < 2 && hubTarget - count - (hub.Count - 1) > 2) return 0; // keep the hub off the exit row
                int touching = 0;
                for (int d = 0; d < 4; d++) if (hub.Contains(new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]))) touching++;
                if (touching == 0) return 0;
                double r = Math.Sqrt((c.X - cx) * (c.X - cx) + (c.Y - cy) * (c.Y - cy));
                // Cells touching more hub cells and lying nearer the hub's first cell weigh more.
                // Touching 2 at distance equal to the radius gives 5·e⁻¹ ≈ 1.84, while touching 1
                // at the same distance gives about 0.74.
                return (1 + touching * touching) * Math.Exp(-r / radius);
            }, c => hub.Add(c));

            // A grand hub gets one or two spokes and an ordinary hub two to four. Either way the
            // count is limited to half the rooms left, with a minimum of one.
            int spokes = Math.Min(grand ? rng.Range(1, 3) : rng.Range(2, 5), Math.Max(1, (target - count) / 2));
            for (int i = 0; i < spokes && count < target; i++)
            {
                // The remaining rooms are shared among the spokes still to build. For example, 6
                // rooms left and 3 spokes gives this spoke length 2. A spoke that stops early
                // leaves more for the next one.
                int len = Math.Max(1, (target - count) / Math.Max(1, spokes - i));
                count += Spoke(p, rng, hub, len);
            }
            return count;
        }

        /// <summary>One straight run out of the hub, starting from a hub cell next to a free cell.</summary>
        private static int Spoke(Plan p, Rng rng, HashSet<Cell> hub, int len)
        {
            // Only directions 0 to 2 are used, so a spoke never heads back towards the start row.
            var starts = new List<(Cell cell, int dir)>();
            foreach (var h in hub)
                for (int d = 0; d < 3; d++) // not backwards towards the start
                {
                    int nx = h.X + Plan.DX[d], ny = h.Y + Plan.DY[d];
                    // The first cell must touch only the hub cell it leaves from.
                    if (p.Usable(nx, ny) && p.ActiveNeighbors(nx, ny) == 1) starts.Add((h, d));
                }
            if (starts.Count == 0) return 0;
            var (from, dir) = rng.Pick(starts);
            int x = from.X, y = from.Y, added = 0;
            for (int i = 0; i < len; i++)
            {
                int nx = x + Plan.DX[dir], ny = y + Plan.DY[dir];
                // The run stops at the first cell that is unusable or touches anything besides the
                // previous spoke cell. It can therefore return fewer than len rooms, including 0.
                if (!p.Usable(nx, ny) || p.ActiveNeighbors(nx, ny) != 1) break;
                p.Cells[nx, ny] = CellKind.Room; added++; x = nx; y = ny;
            }
            return added;
        }

        /// <summary>Dense growth that favours infilling and the start's own direction.</summary>
        private static int Compact(Plan p, Rng rng, int count, int target, int startDir)
        {
            return Grow(p, rng, count, target, c =>
            {
                // With touching counts of 1, 2 and 3 the weight is 5, 17 and 37, so filling
                // pockets beside several rooms dominates.
                int touching = p.ActiveNeighbors(c.X, c.Y);
                if (touching == 0) return 0;
                double w = 1 + 4.0 * touching * touching; // strongly favour infilling
                // The start direction adds a bias: ×1.8 for cells on that side of the start column
                // (directions 0 and 1), or ×1.4 for rows above 2 (direction 2).
                if (startDir == 0 && c.X < p.StartX) w *= 1.8;
                else if (startDir == 1 && c.X > p.StartX) w *= 1.8;
                else if (startDir == 2 && c.Y > 2) w *= 1.4;
                return w;
            }, null);
        }

        /// <summary>Grows by picking a weighted candidate until the target, refusing cells outside the grid. onAdd (optional) sees each added cell.</summary>
        private static int Grow(Plan p, Rng rng, int count, int target, Func<Cell, double> weight, Action<Cell> onAdd)
        {
            // Every round rescans the whole grid. The candidate lists are reused and cleared each
            // time, and the guard stops growth after 2000 rounds.
            var candidates = new List<Cell>();
            var weights = new List<double>();
            int guard = 0;
            while (count < target && guard++ < 2000)
            {
                candidates.Clear();
                weights.Clear();
                for (int x = 0; x < p.Width; x++)
                    for (int y = 1; y < p.Height; y++)
                    {
                        // Only usable cells next to at least one active cell are offered to the
                        // weight function, so growth always stays attached to the plan.
                        if (!p.Usable(x, y) || p.ActiveNeighbors(x, y) == 0) continue;
                        var c = new Cell(x, y);
                        double w = weight(c);
                        if (w <= 0) continue;
                        candidates.Add(c); weights.Add(w);
                    }
                // stay off the shortcut and its detour while anything else can grow
                if (p.ShortcutCells.Count > 0)
                {
                    // Cells beside the shortcut or its detour get weight 0 only while some other
                    // candidate exists. Once nothing else remains, they can still be grown into.
                    bool untouched = false;
                    for (int i = 0; i < candidates.Count && !untouched; i++) if (!TouchesShortcut(p, candidates[i])) untouched = true;
                    if (untouched) for (int i = 0; i < candidates.Count; i++) if (TouchesShortcut(p, candidates[i])) weights[i] = 0;
                }
                // A negative pick ends growth early, and the count reached so far is returned.
                int pick = rng.PickWeighted(weights);
                if (pick < 0) break;
                Cell c2 = candidates[pick];
                p.Cells[c2.X, c2.Y] = CellKind.Room; count++;
                if (onAdd != null) onAdd(c2);
            }
            return count;
        }

        /// <summary>Final fill: prefers cells touching exactly one active room; cells
        /// touching more close a loop and are discouraged.</summary>
        private static int Fill(Plan p, Rng rng, int count, int target)
        {
            // Cells that touch one room weigh 1.0 and extend the plan as a dead end. Cells
            // touching two or more weigh 0.35 and close a loop, so they are chosen less often.
            return Grow(p, rng, count, target, c =>
            {
                switch (p.ActiveNeighbors(c.X, c.Y))
                {
                    case 1: return 1.0;
                    case 0: return 0;
                    default: return 0.35; // closes a loop: allowed but discouraged
                }
            }, null);
        }

        // ----------------------------------------------------------------- loops / branches

        /// <summary>A dead-end branch off the walk. exactLength is for the long offshoot.</summary>
        private static int AddBranch(Plan p, Rng rng, int maxLen, bool exactLength)
        {
            // Returns the number of rooms placed. A branch can be shorter than asked when it runs
            // into other rooms or the edge.
            if (maxLen <= 0) return 0;
            var starts = new List<(Cell cell, int dir)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    if (p.Cells[x, y] != CellKind.Room) continue;
                    // Branch roots are limited to rooms whose Depth01 lies between 0.25 and 0.9.
                    double depth = p.Depth01(x, y);
                    if (depth < 0.25 || depth > 0.9) continue; // not right at the exit or deep in the end game
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                        // The first cell must touch only the root room, so the branch leaves from
                        // one point.
                        if (p.Usable(nx, ny) && p.ActiveNeighbors(nx, ny) == 1) starts.Add((new Cell(x, y), d));
                    }
                }
            if (starts.Count == 0) return 0;
            var (from, firstDir) = rng.Pick(starts);
            // The long offshoot asks for maxLen. An ordinary branch draws a random length from 1
            // up to maxLen.
            int wantLen = exactLength ? maxLen : rng.Range(1, maxLen + 1);
            int cx = from.X, cy = from.Y, dir = firstDir, added = 0;
            var placed = new List<Cell>();
            for (int i = 0; i < wantLen; i++)
            {
                // straight ahead first; now and then try the turns before going straight
                int[] options = i > 0 && rng.Chance(0.3) ? new[] { TurnLeft(dir), TurnRight(dir), dir } : new[] { dir, TurnLeft(dir), TurnRight(dir) };
                // Every step goes straight ahead first. From the second cell on, about 30% of
                // steps try both turns before going straight.
                bool moved = false;
                foreach (int d in options)
                {
                    int nx = cx + Plan.DX[d], ny = cy + Plan.DY[d];
                    // Each new cell may touch only the previous branch cell, which keeps the
                    // branch a dead end with no loops.
                    if (p.Usable(nx, ny) && p.ActiveNeighbors(nx, ny) == 1)
                    {
                        p.Cells[nx, ny] = CellKind.Room; added++;
                        cx = nx; cy = ny; dir = d; moved = true;
                        placed.Add(new Cell(nx, ny));
                        break;
                    }
                }
                if (!moved) break;
            }
            // BranchCells and BranchTips are only updated when at least one room was placed.
            if (added > 0)
            {
                foreach (var c in placed) p.BranchCells.Add(c);
                p.BranchTips.Add(new Cell(cx, cy));
            }
            return added;
        }

        /// <summary>Closes a loop: a single cell joining two rooms far apart on the walk,
        /// or else two side-by-side cells each touching one room.</summary>
        private static int AddLoop(Plan p, Rng rng, int minLoop, int budget)
        {
            // A single cell is the first choice. It must be usable, stay clear of the shortcut and
            // detour, and touch two or more rooms whose largest path distance is at least minLoop.
            var singles = new List<(Cell cell, int length)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    if (!p.Usable(x, y) || TouchesShortcut(p, new Cell(x, y))) continue;
                    var rooms = RoomNeighbors(p, x, y);
                    if (rooms.Count < 2) continue;
                    // Unreachable pairs return a negative distance, and MaxPairDistance ignores
                    // them, so they never qualify.
                    int length = MaxPairDistance(p, rooms);
                    if (length >= minLoop) singles.Add((new Cell(x, y), length));
                }
            if (singles.Count > 0)
            {
                // Candidates are sorted by distance, longest first, and one of the top three is
                // chosen. This favours loops that join rooms far apart on the walk.
                singles.Sort((u, v) => v.length.CompareTo(u.length));
                var cell = singles[rng.Range(0, Math.Min(3, singles.Count))].cell;
                p.Cells[cell.X, cell.Y] = CellKind.Room;
                return 1;
            }
            // The two-cell link costs two rooms, so it is skipped when the budget is below 2.
            if (budget < 2) return 0;

            var pairs = new List<(Cell first, Cell second, int length)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    if (!p.Usable(x, y) || TouchesShortcut(p, new Cell(x, y))) continue;
                    var rooms = RoomNeighbors(p, x, y);
                    // Each of the two cells must touch exactly one room, and the two rooms must
                    // differ. This way the pair forms a new link between two existing rooms.
                    if (rooms.Count != 1) continue;
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                        if (!p.Usable(nx, ny) || TouchesShortcut(p, new Cell(nx, ny))) continue;
                        var otherRooms = RoomNeighbors(p, nx, ny);
                        if (otherRooms.Count != 1 || otherRooms[0].Equals(rooms[0])) continue;
                        // The distance is measured between the two joined rooms, and it must be at
                        // least minLoop + 1. An unreachable pair gives a negative value and fails
                        // this test.
                        int length = p.DistancesFrom(rooms[0].X, rooms[0].Y)[otherRooms[0].X, otherRooms[0].Y];
                        if (length >= minLoop + 1) pairs.Add((new Cell(x, y), new Cell(nx, ny), length));
                    }
                }
            if (pairs.Count == 0) return 0;
            pairs.Sort((u, v) => v.length.CompareTo(u.length));
            var pick = pairs[rng.Range(0, Math.Min(3, pairs.Count))];
            p.Cells[pick.first.X, pick.first.Y] = CellKind.Room;
            p.Cells[pick.second.X, pick.second.Y] = CellKind.Room;
            return 2;
        }

        /// <summary>
        /// Collects the room-like cells among the four neighbours, as decided by IsRoomLike.
        /// </summary>
        private static List<Cell> RoomNeighbors(Plan p, int x, int y)
        {
            var rooms = new List<Cell>(4);
            for (int d = 0; d < 4; d++)
            {
                int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                if (p.IsRoomLike(nx, ny)) rooms.Add(new Cell(nx, ny));
            }
            return rooms;
        }

        /// <summary>
        /// Runs one distance search per cell and keeps the largest reachable distance. It returns 0
        /// for fewer than two cells or when no pair is connected.
        /// </summary>
        private static int MaxPairDistance(Plan p, List<Cell> cells)
        {
            int max = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                int[,] dist = p.DistancesFrom(cells[i].X, cells[i].Y);
                for (int j = i + 1; j < cells.Count; j++)
                {
                    int d = dist[cells[j].X, cells[j].Y];
                    if (d > max) max = d;
                }
            }
            return max;
        }

        // ----------------------------------------------------------------- spiral

        /// <summary>A square spiral from the cell above the start, walking inwards: to the
        /// left edge, away from the start, to the right edge, back; each lap two cells
        /// tighter. Cut off where it would repeat or touch an earlier part of itself.</summary>
        public static List<Cell> SpiralCells(Plan p, int left, int right, int top)
        {
            // Example: start column 2 with left 0, right 4 and top 5. The path goes left along row
            // 1 to x=0, up to row 5, right to x=4 and down to row 3. The second lap goes left to
            // x=2 and stops when it cannot climb, giving 15 cells. Every lap starts 2 cells
            // further in on each side, so one empty row or column always separates neighbouring
            // laps.
            var path = new List<Cell>();
            int x = p.StartX, y = 1;
            path.Add(new Cell(x, y));
            int minX = left, maxX = right, minY = 1, maxY = top;
            bool firstLap = true;
            // At most 64 laps are traced. In practice the break conditions end the path much
            // sooner.
            for (int lap = 0; lap < 64; lap++)
            {
                if (!firstLap) minX += 2;
                // On the first lap the walk may already be at the left edge. Later laps need at
                // least one cell of progress.
                if (x - minX < (firstLap ? 0 : 1)) break;
                while (x > minX) { x--; path.Add(new Cell(x, y)); }
                if (!firstLap) maxY -= 2;
                if (maxY - y < 1) break;
                while (y < maxY) { y++; path.Add(new Cell(x, y)); }
                if (!firstLap) maxX -= 2;
                if (maxX - x < 1) break;
                while (x < maxX) { x++; path.Add(new Cell(x, y)); }
                // Each lap turns back down two rows above the previous floor. The first floor is
                // row 3.
                int floor = minY + 2;
                if (y - floor < 1) break;
                while (y > floor) { y--; path.Add(new Cell(x, y)); }
                minY = floor;
                firstLap = false;
            }

            // The traced path is cut at the first cell that repeats. It is also cut at the first
            // cell that touches a kept cell other than its own predecessor, so the result is a
            // simple path that never touches itself sideways.
            var kept = new List<Cell>(path.Count);
            var index = new Dictionary<Cell, int>();
            foreach (var c in path)
            {
                if (index.ContainsKey(c)) break;
                bool touches = false;
                for (int d = 0; d < 4 && !touches; d++)
                    if (index.TryGetValue(new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]), out int at) && at != kept.Count - 1) touches = true;
                if (touches) break;
                index[c] = kept.Count;
                kept.Add(c);
            }
            return kept;
        }

        /// <summary>Lays a spiral of about the target size plus one bridge cell that links two laps.</summary>
        private static int Spiral(Plan p, Rng rng, int count, int target, bool mini = false)
        {
            // The path takes want − 1 cells, which includes the room above the start. Adding the
            // bridge cell brings the total to the target.
            int want = target - 1;
            // A mini spiral needs a path of at least 7 cells, a width of 2 and a top row of 3, and
            // accepts bridges with a gain of 5. A normal spiral needs 12 cells, a width of 4, a
            // top row of 4 and a gain of 6.
            int minLength = mini ? 7 : 12;
            int minGain = mini ? 5 : 6;
            int minWidth = mini ? 2 : 4;
            int minTop = mini ? 3 : 4;
            var paths = new List<List<Cell>>();
            // Only left and right edges that enclose the start column are tried, so the path
            // always begins at the cell above the start.
            for (int left = 0; left <= p.StartX; left++)
                for (int right = p.StartX; right < p.Width; right++)
                {
                    if (right - left < minWidth) continue;
                    for (int top = minTop; top < p.Height; top++)
                    {
                        var cells = SpiralCells(p, left, right, top);
                        // A path qualifies if it has between want − 1 and want + 10 cells and is
                        // not shorter than the minimum. Longer ones are cut to size below.
                        if (cells.Count >= want - 1 && cells.Count <= want + 10 && cells.Count >= minLength) paths.Add(cells);
                    }
                }
            if (paths.Count == 0) return count;
            // Paths are sorted by length. A random one of the three shortest is tried first, and
            // then the others follow in ascending order.
            paths.Sort((u, v) => u.Count.CompareTo(v.Count));
            int first = rng.Range(0, Math.Min(3, paths.Count));
            var order = new List<int> { first };
            for (int i = 0; i < paths.Count; i++) if (i != first) order.Add(i);

            foreach (int i in order)
            {
                // Every qualifying path has at least want − 1 cells, so take is always want − 1.
                int take = Math.Min(paths[i].Count, want - 1);
                var path = paths[i].GetRange(0, take);
                var bridges = Bridges(p, path, minGain);
                if (bridges.Count == 0) continue;
                foreach (var c in path)
                {
                    // Only empty cells raise count. The first path cell is the room placed by
                    // Build and is already counted.
                    if (p.Cells[c.X, c.Y] == CellKind.Empty) { p.Cells[c.X, c.Y] = CellKind.Room; count++; }
                    p.SpiralPath.Add(c);
                }
                // SpiralHeart is the last path cell, at the inner end of the spiral.
                p.SpiralHeart = p.SpiralPath[p.SpiralPath.Count - 1];
                bridges.Sort((u, v) => v.gain.CompareTo(u.gain));
                // One of the three bridges with the largest gain is chosen, so the bridge tends to
                // link laps far apart along the path.
                var bridge = bridges[rng.Range(0, Math.Min(3, bridges.Count))].cell;
                p.Cells[bridge.X, bridge.Y] = CellKind.Room;
                p.SpiralBridge = bridge;
                p.MiniSpiral = mini;
                // The +1 accounts for the bridge room.
                return count + 1;
            }
            return count;
        }

        /// <summary>Free cells touching exactly two cells of the path and no other active cell,
        /// with how far apart those two are along the path.</summary>
        private static List<(Cell cell, int gain)> Bridges(Plan p, List<Cell> path, int minGain)
        {
            // Maps each path cell to its position along the path, so the gain of a bridge is a
            // difference of positions.
            var index = new Dictionary<Cell, int>();
            for (int i = 0; i < path.Count; i++) index[path[i]] = i;
            var bridges = new List<(Cell cell, int gain)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    if (!p.Usable(x, y) || index.ContainsKey(new Cell(x, y))) continue;
                    var touched = new List<int>();
                    bool blocked = false;
                    for (int d = 0; d < 4; d++)
                    {
                        var n = new Cell(x + Plan.DX[d], y + Plan.DY[d]);
                        // A neighbour that is active but not on the path blocks the cell. This
                        // keeps the bridge joining only the two path cells.
                        if (index.TryGetValue(n, out int at)) touched.Add(at);
                        else if (p.Active(n.X, n.Y)) { blocked = true; break; }
                    }
                    if (blocked || touched.Count != 2) continue;
                    // In the SpiralCells example, cell (2,4) touches positions 8 and 14, which
                    // gives a gain of 6.
                    int gain = Math.Abs(touched[0] - touched[1]);
                    if (gain >= minGain) bridges.Add((new Cell(x, y), gain));
                }
            return bridges;
        }

        // ----------------------------------------------------------------- centre piece

        /// <summary>Claims a block for the centre piece around the middle of the level.
        /// Returns the number of rooms it added.</summary>
        public static int ReserveCenterpiece(Plan p, Rng rng, int budget)
        {
            // Anchors never sit on row 0 or 1, and never in the last column. Each anchor's block
            // is taken from Plan.BlockOf.
            var options = new List<(Cell anchor, double score, int added)>();
            for (int x = 0; x + 1 < p.Width; x++)
                for (int y = 2; y < p.Height; y++)
                {
                    var anchor = new Cell(x, y);
                    var block = Plan.BlockOf(anchor);
                    int rooms = 0, free = 0;
                    bool fits = true;
                    double depth = 0;
                    foreach (var c in block)
                    {
                        // The block must not cover the room above the start. Every other cell in
                        // it must be either a room or usable.
                        if (c.X == p.StartX && c.Y == 1) { fits = false; break; }
                        if (p.Cells[c.X, c.Y] == CellKind.Room) { rooms++; depth += p.Depth01(c.X, c.Y); }
                        else if (p.Usable(c.X, c.Y)) free++;
                        else { fits = false; break; }
                    }
                    // At least two rooms must already be in the block. The free cells it would
                    // turn into rooms must also fit the budget.
                    if (!fits || rooms < 2 || free > budget) continue;
                    depth /= rooms;
                    // The average Depth01 of the block's rooms must lie between 0.2 and 0.85, so
                    // the block stays away from both ends of the level.
                    if (depth < 0.2 || depth > 0.85) continue;
                    int exits = 0;
                    var seen = new HashSet<Cell>();
                    foreach (var c in block)
                        for (int d = 0; d < 4; d++)
                        {
                            var n = new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]);
                            // Exits are distinct active cells next to the block but outside its
                            // centre piece. At least two are needed, so the piece lies on a
                            // through route.
                            if (p.InCenterpieceOf(anchor, n) || seen.Contains(n)) continue;
                            seen.Add(n);
                            if (p.Active(n.X, n.Y)) exits++;
                        }
                    if (exits < 2) continue;
                    // The score adds the exit count, up to 3 for average depth near 0.5, and rooms
                    // already inside the block (×1.2 in hub plans, ×0.7 otherwise). Example: 3
                    // exits, depth 0.5 and 2 rooms in a non-hub plan give 3 + 3 + 1.4 = 7.4.
                    double score = exits * 1.0 + 3.0 * (1.0 - Math.Abs(depth - 0.5) * 2.0) + rooms * (p.Shape == Shape.Hub ? 1.2 : 0.7);
                    options.Add((anchor, score, free));
                }
            if (options.Count == 0) return 0;
            options.Sort((u, v) => v.score.CompareTo(u.score));
            var pick = options[rng.Range(0, Math.Min(3, options.Count))];
            foreach (var c in Plan.BlockOf(pick.anchor))
                if (p.Cells[c.X, c.Y] == CellKind.Empty) p.Cells[c.X, c.Y] = CellKind.Room;
            p.Centerpiece = pick.anchor;
            // Returns the free-cell count of the chosen block, which Build adds to its room count.
            return pick.added;
        }

        // ----------------------------------------------------------------- shortcuts

        /// <summary>A ring off a room: a straight run of L rooms to a far room, plus the
        /// way round it, W wide. The straight run is the shortcut, the way round the detour.</summary>
        public static int AddRing(Plan p, Rng rng, int budget, int L = RingLength, int W = RingWidth)
        {
            // The cost covers L chain cells, the far room, and 2W + L detour cells. The default
            // 2x2 ring costs 9 and the 1x2 mini ring costs 7. The fast route from a takes L + 1
            // steps and the detour 2W + L + 1, for example 3 against 7.
            int cost = 2 * L + 2 * W + 1;
            // W must be at least 2 so that the detour's parallel leg is not next to the chain.
            // Widths below 2 are rejected.
            if (L < 1 || W < 2 || budget < cost) return 0;
            p.RecomputeDistances();
            var options = new List<(Cell a, List<Cell> chain, Cell d, List<Cell> round, double score)>();
            // The chain can run in any direction except towards the start row.
            var dirs = new (int x, int y)[] { (0, 1), (-1, 0), (1, 0) };

            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    if (p.Cells[x, y] != CellKind.Room || p.InCenterpiece(x, y) || (x == p.StartX && y == 1)) continue;
                    double depth = p.Depth01(x, y);
                    if (depth < 0.2 || depth > 0.8) continue; // away from start and end
                    var a = new Cell(x, y);
                    foreach (var (ax, ay) in dirs)
                        foreach (int side in new[] { -1, 1 })
                        {
                            // The detour goes sideways from a, perpendicular to the chain: to one
                            // side or the other depending on side.
                            int sx = ay != 0 ? side : 0, sy = ax != 0 ? side : 0;
                            var chain = new List<Cell>();
                            // The chain runs straight from a. The far room d comes after it. The
                            // detour steps W cells sideways, runs L + 1 cells parallel, then steps
                            // W − 1 cells back in beside d.
                            for (int i = 1; i <= L; i++) chain.Add(new Cell(x + ax * i, y + ay * i));
                            var dCell = new Cell(x + ax * (L + 1), y + ay * (L + 1));
                            var round = new List<Cell>();
                            for (int j = 1; j <= W; j++) round.Add(new Cell(x + sx * j, y + sy * j));
                            for (int i = 1; i <= L + 1; i++) round.Add(new Cell(x + sx * W + ax * i, y + sy * W + ay * i));
                            for (int j = W - 1; j >= 1; j--) round.Add(new Cell(x + sx * j + ax * (L + 1), y + sy * j + ay * (L + 1)));
                            if (!RingFits(p, a, chain, dCell, round, cost)) continue;
                            // Rings running in direction (0,1) get 1.0 against 0.5 for sideways
                            // rings. A root depth near 0.45 adds up to 1, and a random term of up
                            // to 0.3 breaks ties.
                            double score = (ay == 1 ? 1.0 : 0.5) + (1 - Math.Abs(depth - 0.45)) + rng.Next01() * 0.3;
                            options.Add((a, chain, dCell, round, score));
                        }
                }

            if (options.Count == 0) return 0;
            options.Sort((u, v) => v.score.CompareTo(u.score));
            var pick = options[rng.Range(0, Math.Min(3, options.Count))];
            // Only the chain goes into ShortcutCells. The detour cells go into DetourCells, which
            // Grow and AddLoop then avoid.
            foreach (var c in pick.chain) p.Cells[c.X, c.Y] = CellKind.Room;
            p.Cells[pick.d.X, pick.d.Y] = CellKind.Room;
            foreach (var c in pick.round) p.Cells[c.X, c.Y] = CellKind.Room;
            p.ShortcutCells.AddRange(pick.chain);
            foreach (var c in pick.round) p.DetourCells.Add(c);
            p.ShortcutFrom = pick.a; p.ShortcutTo = pick.d;
            return cost;
        }

        private static bool RingFits(Plan p, Cell a, List<Cell> chain, Cell d, List<Cell> round, int cost)
        {
            // The cell count must equal cost. A smaller set means the pieces overlapped.
            var ring = new HashSet<Cell>(chain); ring.Add(d);
            foreach (var c in round) ring.Add(c);
            if (ring.Count != cost) return false;
            foreach (var c in ring) if (!p.Usable(c.X, c.Y)) return false;
            foreach (var c in ring)
                for (int d2 = 0; d2 < 4; d2++)
                {
                    var c2 = new Cell(c.X + Plan.DX[d2], c.Y + Plan.DY[d2]);
                    // Apart from the root room a, no ring cell may touch an active cell outside
                    // the ring. This way the ring adds exactly one new connection.
                    if (!ring.Contains(c2) && !c2.Equals(a) && p.Active(c2.X, c2.Y)) return false; // no extra connections
                }
            // No chain cell may touch a detour cell. Otherwise the detour could be cut short.
            foreach (var c in chain)
                for (int d2 = 0; d2 < 4; d2++)
                    if (round.Contains(new Cell(c.X + Plan.DX[d2], c.Y + Plan.DY[d2]))) return false;
            return true;
        }

        /// <summary>A chord: a short run of new rooms linking a room to a deeper one that is
        /// far away along the existing path. The old path becomes the detour.</summary>
        public static int AddShortcut(Plan p, Rng rng, int maxLen, int minLen = 2)
        {
            // Chords are one to maxLen new cells long. Build asks for two to four, and the last
            // fallback for exactly one.
            minLen = Math.Max(1, minLen);
            if (maxLen < minLen) return 0;
            p.RecomputeDistances();
            var options = new List<(Cell from, Cell to, List<Cell> chain, int gain)>();
            for (int x = 0; x < p.Width; x++)
                for (int y = 1; y < p.Height; y++)
                {
                    // Chord starts are rooms with Depth01 of at most 0.6, outside any centre
                    // piece.
                    if (p.Cells[x, y] != CellKind.Room || p.InCenterpiece(x, y) || p.Depth01(x, y) > 0.6) continue;
                    var a = new Cell(x, y);
                    var fromA = p.DistancesFrom(x, y);
                    for (int d = 0; d < 4; d++)
                    {
                        var first = new Cell(x + Plan.DX[d], y + Plan.DY[d]);
                        if (!p.Usable(first.X, first.Y)) continue;
                        // A chord of two or more cells must begin with a cell that touches only
                        // its start room.
                        if (minLen > 1 && p.ActiveNeighbors(first.X, first.Y) != 1) continue; // a longer chord starts next to its start room only
                        var chain = new List<Cell> { first };
                        // Extend searches every chain shape from this first cell and adds each one
                        // that closes on a valid end to options.
                        Extend(p, a, chain, maxLen, minLen, fromA, options);
                    }
                }
            if (options.Count == 0) return 0;
            // Candidates are ordered by the largest saving first and the shorter chord on ties.
            // One of the top three is chosen.
            options.Sort((u, v) =>
            {
                if (v.gain != u.gain) return v.gain.CompareTo(u.gain);
                return u.chain.Count.CompareTo(v.chain.Count); // ties: the shorter chord
            });
            var pick = options[rng.Range(0, Math.Min(3, options.Count))];
            // The old shortest route between the endpoints is read before the chord cells are
            // marked. It becomes the detour once its endpoints are left out.
            var detour = PathBetween(p, pick.from, pick.to);
            foreach (var c in pick.chain) p.Cells[c.X, c.Y] = CellKind.Room;
            p.ShortcutCells.AddRange(pick.chain);
            foreach (var c in detour)
                if (!c.Equals(pick.from) && !c.Equals(pick.to)) p.DetourCells.Add(c); // the slow way round
            p.ShortcutFrom = pick.from; p.ShortcutTo = pick.to;
            return pick.chain.Count;
        }

        private static void Extend(Plan p, Cell a, List<Cell> chain, int maxLen, int minLen, int[,] fromA, List<(Cell from, Cell to, List<Cell> chain, int gain)> options)
        {
            var last = chain[chain.Count - 1];
            // A chain can close only once it has at least minLen cells. It then closes onto any
            // neighbouring room that is deeper than the start, at Depth01 0.5 or more, and outside
            // a centre piece.
            if (chain.Count >= minLen)
            {
                // try to close the chord at `last`
                for (int d = 0; d < 4; d++)
                {
                    var end = new Cell(last.X + Plan.DX[d], last.Y + Plan.DY[d]);
                    if (end.Equals(a) || chain.Contains(end) || !p.InBounds(end.X, end.Y)) continue;
                    if (p.Cells[end.X, end.Y] != CellKind.Room || p.Depth01(end.X, end.Y) < 0.5 || p.Depth01(end.X, end.Y) <= p.Depth01(a.X, a.Y) || p.InCenterpiece(end.X, end.Y)) continue;
                    int detour = fromA[end.X, end.Y];
                    int linkCost = chain.Count + 1;
                    // linkCost counts the steps through the chord. Example: a 2-cell chain costs 3
                    // steps. The old route must be at least 7 steps, and a 10-step route gives a
                    // gain of 7. Unreachable ends give a negative distance and are skipped.
                    if (detour < 0 || detour < linkCost + 4) continue; // not worth it
                    if (!ValidChain(p, chain, a, end)) continue;
                    // The chain is copied because the same list keeps changing as the search
                    // backtracks.
                    options.Add((a, end, new List<Cell>(chain), detour - linkCost));
                }
            }
            // Once the chain has reached maxLen it is only tested for closing, and not grown
            // further.
            if (chain.Count >= maxLen) return;
            for (int d = 0; d < 4; d++)
            {
                var n = new Cell(last.X + Plan.DX[d], last.Y + Plan.DY[d]);
                if (!p.Usable(n.X, n.Y) || chain.Contains(n)) continue;
                // may touch, besides the chain's end, at most one deep room other than the start room
                bool clean = true; int clipped = 0;
                for (int d2 = 0; d2 < 4; d2++)
                {
                    var c2 = new Cell(n.X + Plan.DX[d2], n.Y + Plan.DY[d2]);
                    if (c2.Equals(last) || !p.Active(c2.X, c2.Y)) continue;
                    // A cell next to the start room, or next to any non-room active cell, is
                    // rejected.
                    if (p.Cells[c2.X, c2.Y] == CellKind.Room && p.Depth01(c2.X, c2.Y) >= 0.5 && !c2.Equals(a)) clipped++; else { clean = false; break; }
                }
                if (!clean || clipped > 1) continue;
                // This is a depth-first search: the cell is added, deeper chains are explored, and
                // then the cell is removed so the next direction starts from the same chain.
                chain.Add(n);
                Extend(p, a, chain, maxLen, minLen, fromA, options);
                chain.RemoveAt(chain.Count - 1);
            }
        }

        /// <summary>
        /// Returns true only if the chain is a simple path. Each cell may touch only its immediate
        /// chain neighbours, the first cell may also touch a, and the last may also touch b.
        /// </summary>
        private static bool ValidChain(Plan p, List<Cell> chain, Cell a, Cell b)
        {
            // chain cells may only touch their neighbours (and the endpoints); keep it a clean path
            for (int i = 0; i < chain.Count; i++)
            {
                var c = chain[i];
                for (int d = 0; d < 4; d++)
                {
                    var n = new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]);
                    int j = chain.IndexOf(n);
                    // A chain cell beside a non-consecutive chain cell would create a bend that
                    // touches itself, so it fails the check.
                    if (j >= 0) { if (Math.Abs(j - i) != 1) return false; continue; } // inside the chain is fine
                    if (!p.Active(n.X, n.Y)) continue;
                    if (i == 0 && n.Equals(a)) continue;
                    if (i == chain.Count - 1 && n.Equals(b)) continue;
                    return false;
                }
            }
            return true;
        }

        /// <summary>A shortest path of active cells from one cell to another, both included;
        /// empty when they are not connected.</summary>
        public static List<Cell> PathBetween(Plan p, Cell from, Cell to)
        {
            // Distances are measured from to. The walk then starts at from and steps to any
            // neighbour one step closer, which gives a shortest path.
            var path = new List<Cell>();
            int[,] dist = p.DistancesFrom(to.X, to.Y);
            // A negative distance at from means it cannot reach to, and the empty list is
            // returned.
            if (dist[from.X, from.Y] < 0) return path;
            int x = from.X, y = from.Y, guard = 0;
            path.Add(from);
            // The guard limits the walk to 2000 steps.
            while (dist[x, y] > 0 && guard++ < 2000)
            {
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + Plan.DX[d], ny = y + Plan.DY[d];
                    if (p.InBounds(nx, ny) && dist[nx, ny] >= 0 && dist[nx, ny] == dist[x, y] - 1) { x = nx; y = ny; break; }
                }
                path.Add(new Cell(x, y));
            }
            return path;
        }

        // ---------------------------------------------------------------- acceptance tests

        public static bool ShortcutHolds(Plan plan, out string why)
        {
            // The shortcut cells are emptied temporarily to measure the detour and check that
            // nothing depends on them. The detour must be at least 3 steps longer than the
            // shortcut. With the default ring, 7 against 3, the check passes.
            why = null;
            if (plan.ShortcutCells.Count == 0 || !plan.ShortcutFrom.HasValue || !plan.ShortcutTo.HasValue) { why = "no shortcut"; return false; }
            var saved = new List<(Cell cell, CellKind kind)>();
            foreach (var c in plan.ShortcutCells) { saved.Add((c, plan.Cells[c.X, c.Y])); plan.Cells[c.X, c.Y] = CellKind.Empty; }
            bool connected = plan.AllConnected();
            var a = plan.ShortcutFrom.Value; var b = plan.ShortcutTo.Value;
            int detour = plan.DistancesFrom(a.X, a.Y)[b.X, b.Y];
            // The original cell kinds are restored before either failure returns, so the plan is
            // left as it was.
            foreach (var (cell, kind) in saved) plan.Cells[cell.X, cell.Y] = kind;
            int fast = plan.DistancesFrom(a.X, a.Y)[b.X, b.Y];
            if (!connected) { why = "something only reachable through the shortcut"; return false; }
            if (detour < 0 || fast < 0 || detour < fast + 3) { why = $"detour {detour} vs shortcut {fast}"; return false; }
            return true;
        }

        // ---------------------------------------------------------------- helpers

        private static bool TouchesShortcut(Plan p, Cell c)
        {
            // Only the four neighbours are tested, not the cell itself.
            if (p.ShortcutCells.Count == 0) return false;
            for (int d = 0; d < 4; d++)
            {
                var n = new Cell(c.X + Plan.DX[d], c.Y + Plan.DY[d]);
                if (p.ShortcutCells.Contains(n) || p.DetourCells.Contains(n)) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps 2→0, 0→3, 3→1 and 1→2. Any other value also returns 2.
        /// </summary>
        private static int TurnLeft(int d)
        {
            switch (d)
            {
                case 2: return 0;
                case 0: return 3;
                case 3: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Maps 2→1, 1→3, 3→0 and 0→2. It undoes TurnLeft for direction codes 0 to 3.
        /// </summary>
        private static int TurnRight(int d)
        {
            switch (d)
            {
                case 2: return 1;
                case 1: return 3;
                case 3: return 0;
                default: return 2;
            }
        }

        /// <summary>
        /// Values below 0 become 0 and values above 1 become 1. NaN fails both tests and is
        /// returned as it is.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }
    }
}
