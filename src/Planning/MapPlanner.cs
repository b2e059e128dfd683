using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace InterestingLevels.Planning
{
    public static class PacingMath
    {
        public static double Weight(IList<double> depths, int index, double unevenness)
        {
            var n = depths.Count;

            // count of other rooms that are shallower than this one.
            // for equal depth, earlier index ranks shallower so positions are unique.
            var shallowerCount = 0;
            // Ranks are unique even when depths tie, so the weights spread evenly over 0..n-1
            // regardless of duplicate depths.
            for (var i = 0; i < n; i++)
                if (depths[i] < depths[index] || (depths[i] == depths[index] && i < index))
                    shallowerCount++;

            // treat unevenness as 0..1
            var u = Math.Max(0, Math.Min(1, unevenness));

            // Weight rises linearly from 1 for the shallowest room to 1 + 3u for the deepest.
            // Example: 5 rooms, u = 1, this room ranked third shallowest (shallowerCount 2) gives 1 +
            // 3 * 2 / 4 = 2.5. With u = 0 every room weighs 1.
            return 1.0 + 3.0 * u * shallowerCount / Math.Max(1, n - 1);
        }

        /// <summary>
        /// Returns the room count to give the room at index, dealing out what is left of total
        /// among rooms not yet assigned. A negative entry in assigned marks a pending room, and
        /// assigned must be as long as depths. The result is always at least 1, even when total is
        /// already used up.
        /// </summary>
        public static int NextGoal(int total, IList<int> assigned, IList<double> depths, int index, double unevenness)
        {
            var n = depths.Count;
            var leftover = total;
            var pending = new List<int>();
            for (var i = 0; i < n; i++)
            {
                if (assigned[i] >= 0)
                    leftover -= assigned[i];
                else
                    pending.Add(i);
            }

            // if queried index already assigned or no rooms left
            if (!pending.Contains(index) || leftover <= 0)
                return Math.Max(1, leftover);

            // last one takes all
            if (pending.Count == 1)
                return leftover;

            // weighted share from leftover rooms
            var totalWeight = pending.Sum(i => Weight(depths, i, unevenness));
            // The weight comes from the rank among all rooms in depths, not just the pending ones,
            // so a room's weight never changes as others get assigned.
            var thisWeight = Weight(depths, index, unevenness);

            // Example: 10 rooms left, weights 1 and 3 pending, asking for the weight-3 room gives
            // round(10 * 3 / 4) = round(7.5) = 8 under banker's rounding.
            var share = (int)Math.Round(
                leftover * thisWeight / totalWeight);
            
            // but leave at least 1 room for each remaining pending
            share = Math.Max(1, share);
            // Caps the share so each other pending room can still get one room. With 10 left and 3
            // pending, at most 8 goes to this one; with fewer left than pending, it still gets 1.
            var maxGiveable = leftover - (pending.Count - 1);

            return Math.Max(1, Math.Min(share, maxGiveable));
        }
    }
    
    public sealed class CrazySlot
    {
        public CrazyRoom Kind;
        public readonly List<Cell> Cells = new List<Cell>();
    }

    public sealed class ThemeSlot
    {
        public LootTheme Theme;
        public readonly List<Cell> Cells = new List<Cell>();
    }
    
    public sealed class Rng
    {
        private ulong _s;

        public Rng(int seed)
        {
            // The seed is widened through uint, so negative seeds map to distinct large values
            // instead of sign-extending. The multiply wraps modulo 2^64.
            _s = ((uint)seed + 11400714819323198485UL) * 13787848793156543929UL;
            // Xorshift never leaves an all-zero state, so a zero state would make every output
            // zero.
            if (_s == 0) _s = 2685821657736338717UL;
            // Discards the first outputs so nearby seeds drift apart before use.
            for (var i = 0; i < 4; i++) NextU();
        }

        public ulong NextU()
        {
            // xorshift64* — deterministic, fast, fine for generation.
            _s ^= _s >> 12; _s ^= _s << 25; _s ^= _s >> 27;
            return _s * 2685821657736338717UL;
        }

        public int Range(int min, int maxExclusive)
        {
            if (maxExclusive <= min) return min;
            // The modulo gives a slight bias toward low values when the span does not divide 2^64.
            // An empty or reversed range returns min without drawing, which leaves the sequence
            // unadvanced.
            return min + (int)(NextU() % (ulong)(maxExclusive - min));
        }

        /// <summary>
        /// The top 53 bits are scaled by 2^-53 into [0, 1), matching the double mantissa.
        /// </summary>
        public double Next01() { return (NextU() >> 11) * (1.0 / 9007199254740992.0); }
        /// <summary>
        /// Draws nothing when p is zero or negative, which keeps later draws unchanged.
        /// </summary>
        public bool Chance(double p) { return p > 0 && Next01() < p; }

        // Stochastically round a positive real — so 1.75 gives 2 three times in 4 and 1 once.
        public int Round(double v)
        {
            var floor = (int)Math.Floor(v);
            // Exact for negative v too, since Floor rounds down. Example: -0.25 gives -1 three
            // times in 4 and 0 once.
            return floor + (Next01() < v - floor ? 1 : 0);
        }

        /// <summary>
        /// An empty list throws, because Range returns 0 and list[0] is out of range.
        /// </summary>
        public T Pick<T>(IList<T> list) { return list[Range(0, list.Count)]; }

        public void Shuffle<T>(IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: j includes i itself, so every permutation is equally likely.
                var j = Range(0, i + 1);
                var t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        // Pick an index proportional to weights; non-positive weights are skipped, returns -1 if none is positive.
        public int PickWeighted(IList<double> weights)
        {
            var total = 0.0;
            for (var i = 0; i < weights.Count; i++) if (weights[i] > 0) total += weights[i];
            if (total <= 0) return -1;
            var r = Next01() * total;
            for (var i = 0; i < weights.Count; i++)
            {
                if (weights[i] <= 0) continue;
                r -= weights[i];
                if (r <= 0) return i;
            }
            // A fallback for floating rounding leaving r just above zero; it returns the last
            // positive weight.
            for (var i = weights.Count - 1; i >= 0; i--) if (weights[i] > 0) return i;
            return -1;
        }
    }
    
    public readonly struct Cell : IEquatable<Cell>
    {
        public readonly int X, Y;

        public Cell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(Cell o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Cell c && Equals(c);
        /// <summary>
        /// Unchecked overflow of X * 397 just wraps, which is harmless for a hash.
        /// </summary>
        public override int GetHashCode() => X * 397 ^ Y;
        public override string ToString() => $"({X},{Y})";
    }
    
    public sealed class Plan
    {
        public int Width, Height, StartX;
        public CellKind[,] Cells; // row 0 = truck row
        public RoomTag[,] Tags;
        public int[,] Dist;       // distance from start, -1 for inactive
        public int MaxDist;

        public readonly HashSet<Cell> BranchCells = new HashSet<Cell>();
        public readonly List<Cell> BranchTips = new List<Cell>();
        public readonly List<Cell> Extractions = new List<Cell>();
        public readonly List<Cell> DeadEnds = new List<Cell>();
        public readonly List<Cell> Specials = new List<Cell>();
        public readonly Dictionary<RoomTag, Cell> TaggedRooms = new Dictionary<RoomTag, Cell>();

        public Shape Shape;
        
        public int Loops;
        public int Branches;

        // the detour bulb, if one was carved: the branch tip at its end (the room with the high-value
        // extraction + spur), null normally
        public Cell? LongBranchTip;

        public Cell? Centerpiece;

        // shortcut: cells that together provide a passable bridge from the lower main path to the upper one.
        // endpoints are the first and last cells of the shortcut path.
        public readonly List<Cell> ShortcutCells = new List<Cell>();
        public Cell? ShortcutFrom;
        public Cell? ShortcutTo;
        /// <summary>
        /// A linear scan over every slot's list; cost grows with slot count times cell count.
        /// </summary>
        public bool InCrazy(Cell c)
        {
            foreach (var r in Crazy) if (r.Cells.Contains(c)) return true;
            return false;
        }
        public bool InTheme(Cell c)
        {
            foreach (var s in Themes)
            {
                if (s.Cells.Contains(c))
                {
                    return true;
                }
            }
            return false;
        }

        // spiral: its cells in order, from the room above the start inwards.
        public readonly List<Cell> SpiralPath = new List<Cell>();
        public Cell? SpiralHeart;                 // the last cell of the path, the spiral's heart
        public Cell? SpiralBridge;                // the cell that joins two laps of the spiral
        
        public readonly List<CrazySlot> Crazy = new List<CrazySlot>();

        public bool MiniShortcut;
        public bool MiniSpiral;

        // cells through which the main loot path flows (the bypass detour). Prop density and hidden
        // tags are gentled on these so the easier route stays easy.
        public readonly HashSet<Cell> DetourCells = new HashSet<Cell>();


        public readonly List<ThemeSlot> Themes = new List<ThemeSlot>();

        public Plan(int w, int h, int startX)
        {
            Width = w;
            Height = h;
            StartX = startX;

            Cells = new CellKind[w, h];
            Tags = new RoomTag[w, h];
            Dist = new int[w, h];
        }

        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

        public bool Active(int x, int y) => InBounds(x, y) && Cells[x, y] != CellKind.Empty;

        public bool IsRoomLike(int x, int y) =>
            InBounds(x, y) && (Cells[x, y] == CellKind.Room || Cells[x, y] == CellKind.Start);
        
        // free for new cells: empty and above the truck row
        public bool Usable(int x, int y) => InBounds(x, y) && y >= 1 && Cells[x, y] == CellKind.Empty;

        public static readonly int[] DX = { -1, 1, 0, 0 };
        public static readonly int[] DY = { 0, 0, 1, -1 };

        /// <summary>
        /// This is the 2x2 block with a at its top-left: a, the cell below it, the cell to its
        /// right, and the cell diagonally below right. InCenterpiece tests the same four cells.
        /// </summary>
        public static Cell[] BlockOf(Cell a) => new[]
        {
            a, new Cell(a.X, a.Y - 1), new Cell(a.X + 1, a.Y), new Cell(a.X + 1, a.Y - 1)
        };

        public bool InCenterpiece(int x, int y)
        {
            if (Centerpiece == null) return false;
            var a = Centerpiece.Value;
            return (x == a.X || x == a.X + 1) && (y == a.Y || y == a.Y - 1);
        }
        
        public bool InCenterpieceOf(Cell a, Cell c) =>
            (c.X == a.X || c.X == a.X + 1) && (c.Y == a.Y || c.Y == a.Y - 1);

        public bool InShortcut(Cell c) => ShortcutCells.Contains(c);

        public void ClearShortcut()
        {
            ShortcutCells.Clear();
            DetourCells.Clear();
            ShortcutFrom = ShortcutTo = null;
            MiniShortcut = false;
        }

        /// <summary>
        /// Counts only the four orthogonal neighbours. Out-of-bounds positions count as inactive.
        /// </summary>
        public int ActiveNeighbors(int x, int y)
        {
            var count = 0;
            for (var i = 0; i < 4; i++) if (Active(x + DX[i], y + DY[i])) count++;
            return count;
        }

        public int RoomCount
        {
            get
            {
                var n = 0;
                for (var x = 0; x < Width; x++)
                for (var y = 0; y < Height; y++)
                    if (IsRoomLike(x, y)) n++;
                return n;
            }
        }

        public int ActiveCount
        {
            get
            {
                var n = 0;
                for (var x = 0; x < Width; x++)
                for (var y = 0; y < Height; y++)
                    if (Cells[x, y] != CellKind.Empty) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns 0 for cells that are unreachable, out of bounds, or on a map whose max distance
        /// is 0, so callers treat those as shallowest.
        /// </summary>
        public double Depth01(int x, int y)
        {
            // Only fresh after RecomputeDistances; Dist starts as all zeros from the constructor.
            if (!InBounds(x, y) || Dist[x, y] < 0 || MaxDist <= 0) return 0;
            return Math.Min(1.0, Dist[x, y] / (double)MaxDist);
        }

        /// <summary>
        /// A breadth-first search through active cells of any kind. The result holds step counts,
        /// with -1 for cells that cannot be reached or when the source itself is inactive.
        /// </summary>
        public int[,] DistancesFrom(int sx, int sy)
        {
            var d = new int[Width, Height];
            for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                d[x, y] = -1;
            if (!Active(sx, sy)) return d;

            var queue = new Queue<Cell>();
            d[sx, sy] = 0;
            queue.Enqueue(new Cell(sx, sy));
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                for (var i = 0; i < 4; i++)
                {
                    var nx = c.X + DX[i];
                    var ny = c.Y + DY[i];
                    if (!Active(nx, ny) || d[nx, ny] >= 0) continue;
                    d[nx, ny] = d[c.X, c.Y] + 1;
                    queue.Enqueue(new Cell(nx, ny));
                }
            }

            return d;
        }
        
        public void RecomputeDistances()
        {
            // The truck sits at row 0, column StartX.
            Dist = DistancesFrom(StartX, 0);
            MaxDist = 0;
            for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                if (Dist[x, y] > MaxDist) MaxDist = Dist[x, y];
        }

        // Independent cycles = E - V + 1. A tree is 0; every extra cycle is a real alternate loop.
        public int CycleRank()
        {
            var e = 0;
            var v = 0;
            for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
            {
                if (!Active(x, y)) continue;
                v++;
                // Each edge is counted once, from its left or lower cell, by looking only right
                // and up.
                if (Active(x + 1, y)) e++;
                if (Active(x, y + 1)) e++;
            }

            // This formula holds only for one connected component. With k components it is E - V +
            // k, so a disconnected plan undercounts loops.
            return v == 0 ? 0 : e - v + 1;
        }

        /// <summary>
        /// Fails if the start cell is inactive while any other cell is active.
        /// </summary>
        public bool AllConnected()
        {
            var d = DistancesFrom(StartX, 0);
            for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
                if (Active(x, y) && d[x, y] < 0) return false;
            return true;
        }

        // The neighbouring room the player approaches a cell from — used to decide which
        // side a doorway sits on. Null if the cell stands alone.
        public Cell? ParentOf(Cell c)
        {
            // The neighbour order is left, right, up, down, so when several rooms adjoin, the left
            // one wins. Extraction, dead-end and special cells are never returned as parents.
            for (var i = 0; i < 4; i++)
            {
                var nx = c.X + DX[i];
                var ny = c.Y + DY[i];
                if (IsRoomLike(nx, ny)) return new Cell(nx, ny);
            }

            return null;
        }





        // debug rendering: # room, S truck, E extraction, d dead end, . empty

        public string ToAscii()
        {
            var sb = new StringBuilder();
            // Printed top row first, so the truck row comes last, just above the marker line.
            for (var y = Height - 1; y >= 0; y--)
            {
                for (var x = 0; x < Width; x++)
                {
                    var ch = '.';
                    switch (Cells[x, y])
                    {
                        case CellKind.Start: ch = 'S'; break;
                        case CellKind.Room: ch = '#'; break;
                        case CellKind.Extraction: ch = 'E'; break;
                        case CellKind.DeadEnd: ch = 'd'; break;
                        case CellKind.Special: ch = '*'; break;
                    }

                    // Later overrides win: tags beat the spiral bridge, which beats crazy slots,
                    // then themes, detour, centerpiece, and cell kind. Only the first cell of each
                    // slot gets its letter.
                    if (InCenterpiece(x, y)) ch = 'C';
                    if (DetourCells.Contains(new Cell(x, y))) ch = '~';
                    foreach (var slot in Themes)
                    {
                        if (slot.Cells.Count > 0)
                        {
                            if (slot.Cells[0].Equals(new Cell(x,y)))
                            {
                                ch = 'T';
                            }
                        }
                    }
                    foreach (var slot in Crazy)
                    {
                        if (slot.Cells.Count > 0)
                        {
                            if (slot.Cells[0].Equals(new Cell(x,y)))
                            {
                                ch = slot.Kind == CrazyRoom.Nest ? 'N' :
                                    slot.Kind == CrazyRoom.Pantry ? 'P' :
                                    slot.Kind == CrazyRoom.Domino ? 'D' : 'J';
                            }
                        }
                    }
                    if (SpiralBridge != null && SpiralBridge.Value.Equals(new Cell(x, y)))
                        ch = 'b';
                    switch (Tags[x, y])
                    {
                        case RoomTag.Vault: ch = 'V'; break;
                        case RoomTag.Hidden: ch = 'H'; break;
                        case RoomTag.Hazard: ch = 'X'; break;
                        case RoomTag.Quiet: ch = 'Q'; break;
                    }
                    sb.Append(ch);
                }

                sb.Append('\n');
            }

            // truck marker under the start cell
            for (var x = 0; x < Width; x++)
                sb.Append(x == StartX ? '^' : ' ');
            sb.Append(" truck\n");
            return sb.ToString();
        }
    }
    
    public sealed class PlanSettings
    {
        public Shape Shape;
        public int Rooms;
        public double LoopFrequency = 0.5;
        public bool Labyrinth;
        public int AttachNeeded;
        public double BranchFrequency = 0.5;
        public bool GrandHub;
        public int LongBranch;
        public bool Centerpiece;
        public bool Shortcut;
        /// <summary>
        /// A value of -1 asks for a random direction.
        /// </summary>
        public int StartDirection = -1; // -1: random
        public bool MiniSpiral;
    }
}
