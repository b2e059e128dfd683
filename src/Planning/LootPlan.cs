using System.Collections.Generic;
using System.Linq;

namespace InterestingLevels.Planning
{
    /// <summary>One feature's request for more loot: a share of the vanilla estimate, or items per size.</summary>
    public sealed class LootAsk
    {
        public readonly string Name;
        public readonly double Share;
        public readonly int[] BySize;

        public LootAsk(string name, double share) { Name = name; Share = share; }

        public LootAsk(string name, int[] bySize) { Name = name; BySize = bySize; }
    }

    /// <summary>What one ask was given in the contest for the spare slots.</summary>
    public sealed class LootGrant
    {
        public string Name;
        public int Asked;
        public int Granted;
        public double BudgetK;
        public readonly int[] BySize = new int[LootMath.Sizes];
    }

    /// <summary>The config values the loot math reads, clamped by the caller.</summary>
    public sealed class LootSettings
    {
        public float CapFactor;
        public float CompensationLimit;
        public float FloorPerRoom;
        public float GoldRushFloorPerRoom;
        public float WildcardBonus;
        public int VaultBonus;
        public int ScavengerMax;
        public int JunkMax;
    }

    /// <summary>A level's loot plan: per-size amounts, total, value budget (thousands), cap, floor and grants.</summary>
    public sealed class LootPlan
    {
        public double VanillaCount, VanillaValueK;
        public int VanillaTotal;
        public float VanillaBudget;
        public bool GoldRush;
        public bool Capped;
        public readonly int[] Max = new int[LootMath.Sizes];
        public int Total;
        public float Budget;
        public int Cap;
        public int Floor;
        public readonly List<LootGrant> Grants = new List<LootGrant>();

        public string Describe()
        {
            var asks = Grants.Where(g => g.Asked != 0).Select(g => $"{g.Name} {g.Granted}/{g.Asked}").ToList();
            return $"plan up to {Total} valuables (base game ~{VanillaCount:0.#}), budget {Budget:0.0}k, cap {Cap}, floor {Floor}" +
                   (GoldRush ? ", gold rush x0.7" : "") +
                   (asks.Count > 0 ? "; asks " + string.Join(", ", asks) + (Capped ? " (shared under the cap)" : "") : "");
        }
    }
}
