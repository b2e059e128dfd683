using System;
using System.Collections.Generic;
using System.Linq;

namespace InterestingLevels.Planning
{
    /// <summary>
    /// The loot-balance reasoning. Pure functions over numbers and arrays - no game types.
    /// </summary>
    public static class LootMath
    {
        /// <summary>The loot tiers: indices 0-5 match <see cref="ItemValue.ValueValuables"/>, 6 is crate only.</summary>
        public const int Sizes = 7;

        /// <summary>The vanilla estimate: a pass over the game's own pick model (score = rand(0..chance),
        /// budget-still-open rule) for how many valuables fit the budget.</summary>
        public static (double Count, double ValueK, double[] Share) VanillaEstimate(int[] max, int[] chance,
                                                                                      double[] avgK, int[] spots, float budgetK, int totalMax, int seed, int trials = 48)
        {
            // The stream depends only on seed, so the same seed always gives the same estimate.
            var rng = new Rng(seed ^ 0x0254_5F49);
            var counts = new double[Sizes];
            double count = 0, value = 0;
            var picked = new int[Sizes];
            for (int t = 0; t < trials; t++)
            {
                // picked counts one trial's items, while counts keeps adding up over all trials to
                // give the share.
                Array.Clear(picked, 0, Sizes);
                double spent = 0; int placed = 0;
                for (int j = 0; j < totalMax; j++)
                {
                    int best = -1;
                    double score = -1;
                    for (int i = 0; i < Sizes; i++)
                    {
                        if (picked[i] >= max[i] || avgK[i] <= 0) continue;
                        // A null spots array means the room spots put no limit on a tier.
                        if (spots != null && picked[i] >= spots[i]) continue;
                        // A chance of zero or less still rolls in 0..1, so such a tier can still
                        // win when little else is open.
                        int c = Math.Max(1, chance[i]);
                        double roll = rng.Range(0, c);
                        // The strict comparison lets the lower tier win a tied roll.
                        if (roll > score) { score = roll; best = i; }
                    }
                    if (best < 0) break;
                    picked[best]++;
                    placed++;
                    spent += avgK[best];
                    counts[best]++;
                    // The check comes after the item is counted, so the item that crosses the
                    // budget is still placed, as in the game's own rule.
                    if (spent > budgetK) break;
                }
                count += placed;
                value += spent;
            }
            double total = counts.Sum();
            // If nothing was ever placed, every share is 0 instead of dividing by zero.
            for (int i = 0; i < Sizes; i++) counts[i] = total > 0 ? counts[i] / total : 0;
            return (count / trials, value / trials, counts);
        }

        /// <summary>The Amounts stage: mixer requests (capped at the configured factor over the estimate, to which the
        /// floor always wins), the contest, and the gold-rush scaling down to 70%.</summary>
        public static LootPlan Amounts(int[] vanMax, int vanTotal, float vanBudget,
            double vanCount, double vanValueK, double[] share, double[] avgK,
            IList<LootAsk> asks, LootSettings s, int rooms, bool goldRush)
        {
            var plan = new LootPlan
            {
                VanillaCount = vanCount, VanillaValueK = vanValueK,
                VanillaTotal = vanTotal, VanillaBudget = vanBudget, GoldRush = goldRush,
            };
            for (int i = 0; i < Sizes; i++) plan.Max[i] = i < vanMax.Length ? vanMax[i] : 0;
            plan.Total = vanTotal;
            plan.Budget = vanBudget;
            if (goldRush)
            {
                // gold rush trims each tier and the total to 70%, keeping at least one of every tier that had any
                for (int i = 0; i < Sizes; i++)
                    plan.Max[i] = Math.Max(plan.Max[i] > 0 ? 1 : 0, (int)Math.Ceiling(plan.Max[i] * 0.7));
                // For example, a total of 10 becomes 7, and never drops below 4.
                plan.Total = Math.Max(4, (int)Math.Ceiling(vanTotal * 0.7));
            }
            plan.Floor = Math.Max(0, (int)Math.Ceiling(rooms * (goldRush ? s.GoldRushFloorPerRoom : s.FloorPerRoom)));
            // For example, CapFactor 1.5 and an estimate of 12.3 give ceil(18.45) = 19. A factor
            // below 1 counts as 1.
            var uncappedCap = (int)Math.Ceiling(Math.Max(1.0, s.CapFactor) * Math.Max(1, vanCount));
            plan.Cap = Math.Max(uncappedCap, plan.Floor);     // the floor always wins, even past the cap
            plan.Floor = Math.Min(plan.Floor, plan.Cap);
            var asked = new List<(LootAsk Ask, int[] BySize, int Want)>();
            foreach (var a in asks)
            {
                if (a == null) continue;
                var bySize = new int[Sizes];
                // An explicit per-size ask wins over Share. Negative entries count as 0 and
                // entries past Sizes are ignored.
                if (a.BySize != null) for (int i = 0; i < Sizes && i < a.BySize.Length; i++) bySize[i] = Math.Max(0, a.BySize[i]);
                else if (a.Share > 0) Spread((int)Math.Round(vanCount * a.Share), share, bySize);
                asked.Add((a, bySize, bySize.Sum()));
            }
            // the contest is exact at any size: scale to the spare slots, then place the
            // remainder in one pass by fractional want, ties by order
            var contended = asked.Sum(x => x.Want);
            // Only the room above the rounded estimate is shared among the asks. With spare 0
            // every ask gets 0.
            var spare = Math.Max(0, plan.Cap - (int)Math.Round(vanCount));
            var scale = contended > spare && contended > 0 ? spare / (double)contended : 1.0;
            plan.Capped = scale < 1;
            var granted = asked.Select(x => (int)Math.Floor(x.Want * scale)).ToList();
            // For example, spare 5 and two asks of 4: scale 0.625 floors both to 2, which leaves
            // 1. The fractions tie at 0.5, so the first ask gets 3.
            var remainder = Math.Min(contended, spare) - granted.Sum();
            foreach (var i in Enumerable.Range(0, asked.Count).OrderByDescending(j => asked[j].Want * scale - Math.Floor(asked[j].Want * scale)).ThenBy(j => j))
            {
                if (remainder <= 0) break;
                // The leftover is the sum of the dropped fractions, so it is below the ask count
                // and one pass places all of it. No ask goes over its want.
                if (granted[i] < asked[i].Want) { granted[i]++; remainder--; }
            }
            for (int i = 0; i < asked.Count; i++)
            {
                var g = new LootGrant { Name = asked[i].Ask.Name, Asked = asked[i].Want, Granted = granted[i] };
                Take(asked[i].BySize, granted[i], g.BySize);
                for (int j = 0; j < Sizes; j++)
                {
                    plan.Max[j] += g.BySize[j];
                    // Tiers with no positive average value add items but no budget.
                    g.BudgetK += g.BySize[j] * (avgK[j] > 0 ? avgK[j] : 0.0);
                }
                plan.Total += g.Granted;
                plan.Budget += (float)g.BudgetK;
                plan.Grants.Add(g);
            }
            return plan;
        }

        /// <summary>Spare spots handed out by largest remainder: one amount becomes whole items at proportional shares.</summary>
        public static void Spread(int n, double[] share, int[] into)
        {
            if (n <= 0) return;
            var sum = share.Sum();
            // With no usable share, all n go to tier 1.
            if (sum <= 0) { into[1] += n; return; }
            // share and into need at least Sizes entries. into is added to, not overwritten.
            var raw = share.Select(x => n * x / sum).ToArray();
            var placed = 0;
            for (int i = 0; i < Sizes; i++) { into[i] += (int)Math.Floor(raw[i]); placed += (int)Math.Floor(raw[i]); }
            // For example, n=5 with shares 0.5/0.3/0.2 gives 2.5/1.5/1.0. That floors to 2/1/1,
            // and the last item goes to the largest fraction: tiers 0 and 1 tie, and the sort is
            // stable, so tier 0 ends at 3.
            foreach (var i in Enumerable.Range(0, Sizes).OrderByDescending(j => raw[j] - Math.Floor(raw[j])))
            {
                if (placed >= n) break;
                into[i]++;
                placed++;
            }
        }

        /// <summary>The sanding down by size: ask shares out among whole items the same way Spread shares the spare spots.</summary>
        public static void Take(int[] asked, int n, int[] into)
        {
            var total = asked.Sum();
            if (n <= 0 || total <= 0) return;
            // An n that covers the whole ask just copies it.
            if (n >= total) { for (int i = 0; i < Sizes; i++) into[i] += asked[i]; return; }
            var raw = asked.Select(x => (double)n * x / total).ToArray();
            var placed = 0;
            for (int i = 0; i < Sizes; i++) { var f = (int)Math.Floor(raw[i]); into[i] += f; placed += f; }
            // For example, an ask of 3/1 with n=2 gives 1.5/0.5, floored to 1/0. The tie goes to
            // size 0, which gives 2/0.
            foreach (var i in Enumerable.Range(0, Sizes).OrderByDescending(j => raw[j] - Math.Floor(raw[j])))
            {
                if (placed >= n) break;
                // into is expected to start empty, so that into[i] reaches asked[i] only once that
                // size's ask is met.
                if (into[i] < asked[i]) { into[i]++; placed++; }   // a size whose ask is already met is skipped
            }
        }

        /// <summary>Vault mode: from the room's own spots, as many items as the bonus allows.</summary>
        public static int[] VaultAsk(int[] vaultSpots, int bonus)
        {
            var asked = new int[Sizes];
            // A bonus of 0 or less asks nothing, and a bonus above the spot count takes every
            // spot.
            Take(vaultSpots, Math.Min(bonus, vaultSpots.Sum()), asked);
            return asked;
        }

        /// <summary>One loot type as the weighting sees it: its values, whether this map can
        /// hand it out, and whether that source is already full on this map.</summary>
        public struct PickItem
        {
            public float Avg;
            public float Fragility;
            public bool Usable;          // this type can be handed out on this map
            public bool SourceFull;      // this source is already full on this map
        }

        /// <summary>The placement curve: valuable items are drawn toward deeper rooms and vaults,
        /// fragile ones toward the hazard rooms, the depth gradient scales both, and the gold rush prunes the cheap end.</summary>
        public static void Weights(IList<PickItem> items,
            double depth, RoomTag tag, LootTheme theme, bool goldRush, double gradient, List<double> w)
        {
            w.Clear();
            double avgMedian = 0, goldRushCut = 0, junkCut = float.MaxValue, fragFloor = 0;
            var values = items.Where(i => i.Usable && i.Avg > 0).Select(i => i.Avg).OrderBy(v => v).ToList();
            var frags = items.Where(i => i.Usable && i.Avg > 0).Select(i => i.Fragility).OrderBy(v => v).ToList();
            if (values.Count > 0)
            {
                avgMedian = values[values.Count / 2];
                // The gold-rush and junk thresholds are picked from the sorted values list. With 5
                // values the median is index 2, goldRushCut index 3 and junkCut index 1.
                goldRushCut = values.Count >= 3 ? values[(int)(values.Count * 0.6)] : avgMedian;   // a "high" split needs room to move
                junkCut = values.Count >= 3 ? values[Math.Max(0, (int)(values.Count * 0.4) - 1)] : avgMedian;
                fragFloor = frags[frags.Count / 2];
            }
            // Depth 0.5 is neutral. Gradient 1 at depth 1 gives 0.6, and a vault adds 0.8.
            var exp = gradient * (depth - 0.5) * 1.2;
            if (tag == RoomTag.Vault) exp += 0.8;
            foreach (var it in items)
            {
                double v = it.Usable ? 1.0 : 0.0;
                if (v > 0 && avgMedian > 0 && it.Avg > 0)
                {
                    // The 0.05 floor keeps a cheap item from reaching 0, or from growing without
                    // bound under a negative exponent. For example, ratio 2 with exponent 0.6
                    // gives about 1.52.
                    var ratio = Math.Max(0.05, it.Avg / avgMedian);
                    v *= Math.Pow(ratio, exp);
                    // hazard rooms lean further on fragility and value
                    if (tag == RoomTag.Hazard) v *= (1 + Clamp(it.Fragility, 0, 100) / 100.0) * Math.Pow(ratio, 0.4);
                }
                // This comes after the value weighting, so a full source is zeroed even in a
                // hazard room.
                if (it.SourceFull) v = 0;   // nothing spawns from a source that is full
                // A usable item with no positive average keeps weight 1 and skips the gold-rush
                // and theme filters. With no valued items the thresholds stay at 0 and
                // float.MaxValue, so nothing is filtered.
                if (v > 0 && it.Avg > 0)
                {
                    if (goldRush && it.Avg < goldRushCut) v = 0;
                    if (theme == LootTheme.FragileGallery)
                    {
                        if (it.Avg < avgMedian || it.Fragility < fragFloor) v = 0;
                        else v *= 1 + Clamp(it.Fragility, 0, 100) / 50.0;
                    }
                    else if (theme == LootTheme.JunkRoom && it.Avg > junkCut) v = 0;
                }
                // w gets exactly one weight per item, in item order, so callers can index it
                // alongside items.
                w.Add(v);
            }
        }
        static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
    }

    /// <summary>
    /// The running loot ledger: the level's value and budget in the middle of the run, updated per placement
    /// from the placement's goodness, starting at the estimate and wandering within the stated limit.
    /// </summary>
    public sealed class LootLedger
    {
        public float BudgetStart, Budget;
        public int Cap = int.MaxValue, Floor;
        public float Limit;            // the stated most by which this level may over- or under-spend its estimate
        public bool Compensate = true; // the under/over compensation: a run drifts around the estimate instead of through it
        public int Placed, Changed, FloorKept, CapStops;
        public double Value;           // what this level's placements are worth together in the model's units
        public float Shift;            // the run's departures so far, up and down - the wander
        public float Raised, Lowered;  // the same departures split by direction, into the plan's numbers

        /// <summary>Start a level's run at its budget, cap and floor, with the wander limit as a share of the budget.</summary>
        public void Start(float budgetK, int cap, int floor, float limitShare, bool compensate)
        {
            BudgetStart = Budget = budgetK;
            // The cap is at least 1 and the floor never above it, so a cap stop always falls at or
            // past the floor.
            Cap = Math.Max(1, cap);
            Floor = Math.Min(floor, Cap);
            // A negative limit share counts as 0, which turns the wander off.
            Limit = Math.Max(0f, budgetK * limitShare);
            Compensate = compensate;
            Placed = Changed = FloorKept = CapStops = 0;
            Value = Shift = Raised = Lowered = 0f;
        }

        public enum Next { Carry, Stop }

        /// <summary>The per-placement step: update the level's estimated value from this placement's goodness, and say whether the level carries on.</summary>
        public Next After(double value, double modAvg, double gameAvg, bool changed, double spentK)
        {
            // Placed counts this placement before the cap test, so with Cap 5 the level stops
            // after its fifth item.
            Placed++;
            Value += value;
            if (changed && Compensate && modAvg > 0 && gameAvg > 0 && value > 0)
            {
                // a placement better than the average item moves the budget by up to the
                // stated limit; a bad one (below the game's average) pulls the level easier
                var shift = (float)(value * 0.001 * (1 - gameAvg / modAvg));
                var headroom = shift >= 0 ? Limit - Shift : -Limit - Shift;
                // The running Shift stays within ±Limit. A move back toward the estimate always
                // has room, while a move further past the limit is clipped to 0.
                shift = shift >= 0 ? Math.Min(shift, Math.Max(0f, headroom)) : Math.Max(shift, Math.Min(0f, headroom));
                if (shift != 0) { Changed++; Shift += shift; Budget += shift; if (shift > 0) Raised += shift; else Lowered -= shift; }
            }
            // The cap is tested before the budget, so it stops the level even when the floor would
            // carry on.
            if (Placed >= Cap) { CapStops++; return Next.Stop; }
            if (spentK > Budget)
            {
                // the floor overrides the budget: below it the level carries on and the budget is raised to match
                if (Placed < Floor) { Budget = (float)spentK + 0.001f; FloorKept++; return Next.Carry; }
                return Next.Stop;
            }
            return Next.Carry;
        }
    }
}
