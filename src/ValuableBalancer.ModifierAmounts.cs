/*
 * Adjusts a level's per-size valuable caps and its value target for modifiers and themed rooms.
 * Both methods change the caps array in place and return a new total, a new value target and a
 * note fragment. Indexes 0 and 1 are the tiny and small sizes. Each extra tiny or small slot
 * raises the value target by the average value of those two valuable lists times a small factor.
 */
using HarmonyLib;
using InterestingLevels.Planning;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InterestingLevels
{
    // Per-level balanced valuable placement. Orders the spawn spots of each
    // size, scales the count caps and value target for the level's modifiers
    // and rooms, and picks each valuable weighted by its value and fragility.
    internal static partial class ValuableBalancer
    {
        private static readonly List<float> Values = new List<float>(64);
        private static readonly List<float> Frag = new List<float>(64);

        // Per-modifier scaling of the count caps, total and value target.
        private static (int total, float value, string note) ModifierAmounts(Modifier mod, int[] maxAmount, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int total, float value)
        {
            switch (mod)
            {
                case Modifier.GoldRush:
                    {
                        for (int i = 0; i < maxAmount.Length; i++)
                            maxAmount[i] = Mathf.Max(maxAmount[i] > 0 ? 1 : 0, Mathf.CeilToInt(maxAmount[i] * 0.7f));
                        // The total is kept at a minimum of 4, so a total of 3 becomes max(4,
                        // ceil(2.1)=3)=4.
                        return (Mathf.Max(4, Mathf.CeilToInt(total * 0.7f)), value, " gold rush x0.7 count");
                    }
                case Modifier.Crowded:
                    {
                        for (int i = 0; i < maxAmount.Length; i++)
                            maxAmount[i] = Mathf.CeilToInt(maxAmount[i] * 1.3f);
                        return (Mathf.CeilToInt(total * 1.3f), value * 1.3f, " crowded x1.3 loot");
                    }
                case Modifier.ScavengerHunt:
                    {
                        int small = (volumes.Length > 0 && volumes[0] != null ? volumes[0].Count : 0)
                            + (volumes.Length > 1 && volumes[1] != null ? volumes[1].Count : 0);
                        // Spare slots are tiny plus small spots minus their caps, clamped to
                        // 0..12. With 10+6 spots and caps 4+3, that gives 9.
                        int extra = Mathf.Min(12, Mathf.Max(0, small - maxAmount[0] - maxAmount[1]));
                        if (extra <= 0) return (total, value, " scavenger: no spare tiny spots");
                        // Spare slots go to tiny first, up to its own free spots (10-4=6), and the
                        // remaining 3 go to small.
                        int toTiny = Mathf.Min(extra, volumes[0] != null ? Mathf.Max(0, volumes[0].Count - maxAmount[0]) : 0);
                        maxAmount[0] += toTiny;
                        maxAmount[1] += extra - toTiny;
                        float avg = AverageValue(new List<PrefabRef>[] { valuables[0], valuables.Length > 1 ? valuables[1] : null });
                        return (total + extra, value + extra * avg * 0.001f, string.Format(" scavenger +{0} tiny", extra));
                    }
            }
            return (total, value, "");
        }

        // Junk rooms: the tiny and small caps rise by one per junk-room spot,
        // at most eight per level.
        private static (int total, float value, string note) JunkBonus(int[] maxAmount, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int total, float value)
        {
            int extra = 0;
            for (int i = 0; i <= 1 && i < volumes.Length; ++i)
            {
                if (volumes[i] == null) continue;
                int n = 0;
                foreach (ValuableVolume v in volumes[i])
                    if (ThemedRooms.Of(v.Module != null ? v.Module : v.GetComponentInParent<Module>()) == LootTheme.JunkRoom) n++;
                // The limit of eight is shared by both sizes, so 6 junk tiny spots leave at most 2
                // for small.
                n = Mathf.Min(n, 8 - extra);
                if (n > 0) { maxAmount[i] += n; extra += n; }
            }
            if (extra == 0) return (total, value, "");
            float avg = AverageValue(new List<PrefabRef>[] { valuables[0], valuables.Length > 1 ? valuables[1] : null });
            return (total + extra, value + extra * avg * 0.0008f, string.Format(" junk room +{0}", extra));
        }
    }
}
