using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using InterestingLevels.Planning;
using Rng = InterestingLevels.Planning.Rng;
using Cell = InterestingLevels.Planning.Cell;

namespace InterestingLevels
{
    // Crazy rooms: a few standout rooms with their own loot. Domino rooms put fragile valuables
    // on shelves and tables, explosive pantries hold explosive valuables (and tint the rooms next
    // to them), a monster nest holds one rich prize among monster spawn points, and the jackpot
    // room holds one big valuable that is raised to a share of the level's goal. A room kind
    // whose feature is off, or that no room suits, is simply skipped.
    internal static class CrazyGame
    {
        // The rooms this plan made crazy, per module. None means an ordinary room.
        private static readonly Dictionary<Module, CrazyRoom> Rooms = new Dictionary<Module, CrazyRoom>();

        // Rooms next to a pantry, which also get some of the richer loot.
        private static readonly HashSet<Module> NearPantry = new HashSet<Module>();

        // Spawn spots in domino rooms that sit on shelves or tables.
        private static readonly HashSet<ValuableVolume> Elevated = new HashSet<ValuableVolume>();

        // The jackpot valuable, and the spots of the jackpot and the nest prize.
        internal static ValuableObject Jackpot;
        private static ValuableVolume _jackpotVolume;
        private static ValuableVolume _nestPrizeVolume;

        // One jackpot per level, one nest prize per level, and the booster runs once.
        private static bool _jackpotPicked;
        private static bool _nestPrizePicked;
        private static bool _jackpotBoosted;

        // The nest's room, and how many were added to it.
        internal static Module NestModule;
        internal static int NestAdded;
        private static int _jackpotSize = -1;
        private static int _nestPrizeSize = -1;
        private static int _explosives;

        // What was worked out, for the valuables log.
        internal static readonly List<string> Log = new List<string>();

        /// <summary>
        /// The statics outlive a level, so all of them are reset before a new plan is resolved;
        /// without this a module, volume or picked flag from the last level would carry over.
        /// </summary>
        internal static void BeginLevel()
        {
            Rooms.Clear();
            NearPantry.Clear();
            Elevated.Clear();
            Log.Clear();
            NestModule = null;
            NestAdded = 0;
            Jackpot = null;
            _nestPrizeVolume = null;
            _jackpotVolume = null;
            _jackpotSize = _nestPrizeSize = -1;
            _nestPrizePicked = _jackpotPicked = _jackpotBoosted = false;
            _explosives = 0;
        }

        internal static bool Any => Rooms.Count > 0;

        /// <summary>
        /// An empty map returns None at once, without a lookup.
        /// </summary>
        internal static CrazyRoom Of(Module m) =>
            m != null && Rooms.Count > 0 && Rooms.TryGetValue(m, out var k) ? k : CrazyRoom.None;
        internal static bool IsCrazy(Module m) => Of(m) != CrazyRoom.None;

        internal static Feature FeatureOf(CrazyRoom k) => k switch
        {
            CrazyRoom.Domino => Feature.Domino,
            CrazyRoom.Pantry => Feature.Pantry,
            CrazyRoom.Nest => Feature.Nest,
            _ => Feature.Jackpot
        };

        internal static string Label(CrazyRoom k) => k switch
        {
            CrazyRoom.Domino => "Domino Room",
            CrazyRoom.Pantry => "Explosive Pantry",
            CrazyRoom.Nest => "Monster Nest",
            _ => "Jackpot"
        };

        private static Module ModuleOf(ValuableVolume v) =>
            v == null ? null : (v.Module != null ? v.Module : v.GetComponentInParent<Module>());

        // Works the plan out into per-room jobs once the map is really generated.
        internal static void Resolve(Level level)
        {
            var plan = MapState.Plan;
            // Without a plan, or with no crazy slots, no room becomes crazy.
            if (plan == null || plan.Crazy.Count == 0) return;

            var spotsByModule = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
                .Where(v => ModuleOf(v) != null).GroupBy(ModuleOf).ToDictionary(g => g.Key, g => g.ToList());
            var modulesByCell = new Dictionary<Cell, Module>();
            // Maps each map cell to its module. When two modules report the same cell, the later
            // one found replaces the earlier.
            foreach (var m in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
                if (m != null && MapState.ModuleCell(m, out var cx, out var cy))
                    modulesByCell[new Cell(cx, cy)] = m;
            // Which sizes the preset lists actually offer, to aim at ones that can really appear.
            var available = new int[LootMath.Sizes];
            foreach (var presetChild in Acc.Presets(level))
                for (var s = 0; s < LootMath.Sizes; s++)
                {
                    var list = Acc.PresetList(presetChild, s);
                    if (list != null) foreach (var r in list)
                        if (r != null && !Catalog.Get(r).Broken) available[s]++;
                }
            // Whether the run may add spawn spots to rooms that lack them.
            var canAdd = Cfg.AddSpawnVolumes.Value && Health.On(Feature.SpawnSpots);
            List<LevelPoint> cachedPoints = null;

            foreach (var slot in plan.Crazy)
            {
                var feature = FeatureOf(slot.Kind);
                if (!Health.On(feature)) continue;
                // Set only inside the lambda when a room is taken, so the skip log below appears
                // only when no cell suited the slot.
                var done = false;
                Health.Run(feature, () =>
                {
                foreach (var cellInRoom in slot.Cells)
                {
                    // A room already taken by an earlier slot is passed over, so one room never
                    // gets two kinds. The first cell that suits wins, and the return leaves the
                    // lambda.
                    if (!modulesByCell.TryGetValue(cellInRoom, out var module) || Rooms.ContainsKey(module)) continue;
                    if (ThemedRooms.Of(module) != LootTheme.None || module.type == Module.Type.Extraction ||
                        module.type == Module.Type.Passage || Acc.StartRoom?.Invoke(module) == true) continue;

                    spotsByModule.TryGetValue(module, out var spots);
                    spots ??= new List<ValuableVolume>();
                    string skip = null;
                    switch (slot.Kind)
                    {
                        case CrazyRoom.Nest:
                            // Fetched lazily, once per Resolve. If fetching fails, the list is
                            // empty and every nest is skipped for lack of points.
                            cachedPoints ??= SafePoints();
                            var pointsHere = cachedPoints.Any(lp => lp != null && lp.GetComponentInParent<Module>() == module);
                            // A nest needs monster spawn points, and a spot for its prize:
                            // one the map has here, or one the run adds.
                            if (!pointsHere) skip = "no monster spawn points";
                            else if (spots.Count == 0 && !canAdd) skip = "no spawn spot for its prize";
                            break;
                        case CrazyRoom.Jackpot:
                            // Size indexes 3 and up count as big. A spot only counts if the lists
                            // offer its size. Otherwise the room needs the run to add a spot of
                            // size 3 or 4.
                            if (!spots.Any(v => Acc.SizeIndex(v.VolumeType) >= 3 && available[Acc.SizeIndex(v.VolumeType)] > 0))
                                if (!canAdd || available[3] + available[4] <= 0) skip = "no spot for a big valuable";
                            break;
                        case CrazyRoom.Pantry:
                            if (spots.Count(v => Acc.SizeIndex(v.VolumeType) <= 3) < 2 && !canAdd)
                                skip = "too few spawn spots";
                            break;
                        case CrazyRoom.Domino: // Keep only the small spots on shelves and tables.
                            // Only spots up to size index 2 are tested for a shelf or table. At
                            // least four such spots must pass for the room to count.
                            var elevated = spots.Where(v => Acc.SizeIndex(v.VolumeType) <= 2 && IsElevated(v)).ToList();
                            if (elevated.Count < 4) { skip = "too few spots on shelves and tables"; break; }
                            foreach (var v in elevated) Elevated.Add(v);
                            break;
                    }

                    if (skip != null)
                    {
                        if (Cfg.DebugLogging.Value)
                            Log.Add($"{Label(slot.Kind)}: room {cellInRoom} skipped ({skip})");
                        continue;
                    }
                    Rooms[module] = slot.Kind;
                    if (slot.Kind == CrazyRoom.Nest) NestModule = module;
                    if (slot.Kind == CrazyRoom.Pantry)
                        for (var d = 0; d < 4; d++)
                            if (modulesByCell.TryGetValue(new Cell(cellInRoom.X + Plan.DX[d], cellInRoom.Y + Plan.DY[d]), out var n))
                                NearPantry.Add(n);
                    if (slot.Kind == CrazyRoom.Jackpot)
                        _jackpotSize = BestSize(spots, available, new[] { 4, 5, 6, 3 },
                            canAdd ? 4 : -1, available[4] > 0 ? 4 : 3);
                    if (slot.Kind == CrazyRoom.Nest)
                        _nestPrizeSize = BestSize(spots, available, new[] { 3, 2, 4, 1 },
                            canAdd ? 2 : -1, 2);
                    Log.Add($"{Label(slot.Kind)} at {cellInRoom}");
                    done = true;
                    return;
                }
                });
                if (!done) Log.Add($"{Label(slot.Kind)} skipped (no candidate room suited it)");
            }
        }

        private static List<LevelPoint> SafePoints()
        {
            try { return SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>(); }
            catch { return new List<LevelPoint>(); }
        }

        // The size for a room's special valuable: the first preferred size the preset lists offer
        // and the room has a spot for, else the size the run can add a spot for (addSize, -1 for
        // none) when the lists offer it, else the fallback.
        private static int BestSize(List<ValuableVolume> vs, int[] available, int[] prefer, int addSize, int fallback)
        {
            foreach (var s in prefer)
                if (available[s] > 0 && vs.Any(v => Acc.SizeIndex(v.VolumeType) == s)) return s;
            if (addSize < 0 || available[addSize] <= 0) return fallback;
            return addSize;
        }

        // A spot on a shelf or a table: the surface under it lies between half a metre and
        // two metres above the next surface below.
        private static bool IsElevated(ValuableVolume v)
        {
            // Raycasts skip layer 2 and ignore triggers, so they stop only at solid surfaces.
            var mask = ~(1 << 2); // everything but Ignore Raycast (layer 2)
            // Starting 0.1 above the spot lets the ray find the surface the spot rests on, within
            // 1.5 metres.
            if (!Physics.Raycast(v.transform.position + Vector3.up * 0.1f, Vector3.down,
                    out var up, 1.5f, mask, QueryTriggerInteraction.Ignore)) return false;
            // Starting 5 cm below the first hit keeps the second ray from hitting the same surface
            // again. A shelf at 1.2 over a floor at 0 gives a gap of 1.2, which counts as
            // elevated.
            if (!Physics.Raycast(up.point + Vector3.down * 0.05f, Vector3.down,
                    out var down, 3f, mask, QueryTriggerInteraction.Ignore)) return false;
            var gap = up.point.y - down.point.y;
            return gap >= 0.5f && gap <= 2f;
        }

        // Every spawn spot a crazy room needs and does not have, with the sizes we ask for.
        internal static IEnumerable<(Module, int[])> SpotsWanted()
        {
            foreach (var kv in Rooms)
            {
                var m = kv.Key;
                if (m == null) continue;
                var vs = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
                    .Where(v => ModuleOf(v) == m).ToList();
                switch (kv.Value)
                {
                    case CrazyRoom.Jackpot:
                        if (_jackpotSize < 0) break;
                        if (!vs.Any(v => Acc.SizeIndex(v.VolumeType) == _jackpotSize))
                            yield return (m, new[] { _jackpotSize, 3 });
                        break;
                    case CrazyRoom.Nest:
                        if (_nestPrizeSize < 0) break;
                        if (!vs.Any(v => Acc.SizeIndex(v.VolumeType) == _nestPrizeSize))
                            yield return (m, new[] { _nestPrizeSize });
                        break;
                    case CrazyRoom.Pantry:
                        // A pantry with fewer than four spots of size index up to 3 asks for three
                        // more, of sizes 1, 2 and 1.
                        if (vs.Count(v => Acc.SizeIndex(v.VolumeType) <= 3) < 4) yield return (m, new[] { 1, 2, 1 });
                        break;
                }
            }
        }

        // Puts one size's spawn spots in the order they are filled: the jackpot spot first, then
        // the nest prize's, the pantry's and the domino room's shelf and table spots; a domino
        // room's other small spots go last.
        internal static void Order(List<ValuableVolume> list, int size)
        {
            if (list == null || list.Count == 0) return;
            var front = new List<ValuableVolume>();
            var back = new List<ValuableVolume>();
            var atJackpot = false;
            var atPrize = false;
            foreach (var v in list)
                switch (Of(ModuleOf(v)))
                {
                    case CrazyRoom.Jackpot:
                        // Insert at index 0 keeps the jackpot spot ahead of everything else. Only
                        // the first matching spot per call is taken and recorded.
                        if (!atJackpot && size == _jackpotSize) { front.Insert(0, v); _jackpotVolume = v; atJackpot = true; }
                        break;
                    case CrazyRoom.Nest:
                        if (!atPrize && size == _nestPrizeSize) { front.Add(v); _nestPrizeVolume = v; atPrize = true; }
                        break;
                    case CrazyRoom.Pantry:
                        if (size <= 3) front.Add(v);
                        break;
                    case CrazyRoom.Domino:
                        if (Elevated.Contains(v)) front.Add(v);
                        else if (size <= 2) back.Add(v);
                        break;
                }
            if (front.Count == 0 && back.Count == 0) return;
            // Spots not moved keep their original relative order between the front and back
            // groups.
            var middle = list.Where(v => !front.Contains(v) && !back.Contains(v)).ToList();
            list.Clear();
            list.AddRange(front);
            list.AddRange(middle);
            list.AddRange(back);
        }

        // The spots of domino rooms and pantries raise the valuable counts per size, and each
        // adds to the total and the budget.
        internal static (int total, float value, string note) Bonus(
            int[] maxAmount, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int total, float value)
        {
            var dominoes = 0;
            var explosives = 0;
            // The caps of 6 and 3 are shared across all sizes, so earlier sizes use them up first.
            for (var s = 0; s < volumes.Length && s < LootMath.Sizes; s++)
            {
                if (volumes[s] == null) continue;
                // At most six shelf and table spots of domino rooms, and at most three
                // small spots of pantries.
                var elevated = Mathf.Min(
                    volumes[s].Count(v => Of(ModuleOf(v)) == CrazyRoom.Domino && Elevated.Contains(v)), 6 - dominoes);
                var boosted = s <= 3 ? Mathf.Min(
                    volumes[s].Count(v => Of(ModuleOf(v)) == CrazyRoom.Pantry), 3 - explosives) : 0;
                if (elevated > 0) { maxAmount[s] += elevated; dominoes += elevated; }
                if (boosted > 0) { maxAmount[s] += boosted; explosives += boosted; }
            }
            var extra = dominoes + explosives;
            if (extra == 0) return (total, value, "");
            // Each extra spot adds one to the total and 3 to the budget. For example, 4 extra
            // spots give +4 and +12.
            return (total + extra, value + extra * 3f, $" crazy rooms +{extra}");
        }

        // The loot asks of the crazy rooms: the same spots that Bonus counts, per size.
        internal static List<LootAsk> Asks(List<ValuableVolume>[] volumes)
        {
            var bySize = new int[LootMath.Sizes];
            Bonus(bySize, volumes, null, 0, 0f);
            return bySize.Sum() > 0 ? new List<LootAsk> { new LootAsk("crazy rooms", bySize) } : new List<LootAsk>();
        }

        // The valuable (if any) a spot gets to pick from the preset list. Plain rooms keep the
        // vanilla roll; the standout rooms re-roll from their own slice of the list.
        internal static PrefabRef Pick(List<PrefabRef> list, ValuableVolume volume, Module m)
        {
            var room = Of(m);
            // A pantry's neighbours get some of the richer valuables too.
            var tinted = room == CrazyRoom.None && NearPantry.Contains(m);
            // Null hands the spot back to the vanilla roll.
            if (room == CrazyRoom.None && !tinted) return null;
            var items = list.Where(r => r != null && !Catalog.Get(r).Broken && Catalog.Get(r).Checked &&
                                        Catalog.Get(r).AvgValue > 0).ToList();
            if (items.Count == 0) return null;
            var ranked = items.OrderByDescending(r => Catalog.Get(r).AvgValue).ToList();
            var rng = MapState.Rng;
            switch (room)
            {
                case CrazyRoom.Jackpot:
                    // Only one spot gets the jackpot per level, and only a spot of the size chosen
                    // in Resolve.
                    if (_jackpotPicked || volume == null || Acc.SizeIndex(volume.VolumeType) != _jackpotSize) return null;
                    _jackpotPicked = true;
                    _jackpotVolume = volume;
                    // The most fragile of the richest sixth of the list.
                    return ranked.Take(Math.Max(1, ranked.Count / 6)).OrderByDescending(r => Catalog.Get(r).Fragility).First();

                case CrazyRoom.Nest:
                    // The nest prize, one of the richest valuables of the list.
                    if (_nestPrizePicked || volume == null || Acc.SizeIndex(volume.VolumeType) != _nestPrizeSize) return null;
                    _nestPrizePicked = true;
                    _nestPrizeVolume = volume;
                    // The upper bound runs from 1 to 3. With 25 valuables it is 3, so one of the
                    // three richest is picked. With 5 valuables it is 1, so the richest is always
                    // picked.
                    return ranked[rng.Range(0, Math.Max(1, Math.Min(3, ranked.Count / 10 + 1)))];

                case CrazyRoom.Pantry:
                    var explosive = items.Where(r => Catalog.Get(r).Explosive).ToList();
                    if (explosive.Count == 0) return null;
                    // Counted for the summary line.
                    _explosives++;
                    return explosive[rng.Range(0, explosive.Count)];

                case CrazyRoom.Domino:
                    // Only on shelf and table spots: the more fragile half of the list, leaving out
                    // its cheapest valuables.
                    if (!Elevated.Contains(volume)) return null;
                    var byFragility = items.Select(r => Catalog.Get(r).Fragility).OrderBy(x => x).ToList();
                    // This is the median fragility. With 10 items it is the 6th lowest value.
                    var med = byFragility[byFragility.Count / 2];
                    // This is the value at 60% down the richest-first ranking. With 10 items it is
                    // index 6, so the pool leaves out roughly the cheapest 40%.
                    var low = ranked[Math.Min(ranked.Count - 1, ranked.Count * 6 / 10)].AsValue();
                    var pool = items.Where(r => Catalog.Get(r).Fragility >= med && Catalog.Get(r).AvgValue >= low).ToList();
                    return pool.Count > 0 ? pool[rng.Range(0, pool.Count)] : null;
            }
            // Pantries' neighbours: half of the time one of the richer valuables of the list.
            if (!rng.Chance(0.5)) return null;
            // The pick comes from the richest 40%, and from at least one item. With 10 items it is
            // one of the top 4. With 2 items it is always the top one.
            return ranked[rng.Range(0, Math.Max(1, ranked.Count * 4 / 10))];
        }

        private static float AsValue(this PrefabRef r) => Catalog.Get(r).AvgValue;

        // Remembers the valuable the jackpot volume got, since the world object is made later.
        internal static void Spawned(ValuableObject obj, ValuableVolume volume)
        {
            // Only the first valuable spawned at the jackpot spot is kept.
            if (obj != null && volume != null && volume == _jackpotVolume && Jackpot == null) Jackpot = obj;
        }

        // Raises the jackpot to a level-specific share of the goal.
        // Returns its value before the boost (or its current value when nothing was boosted).
        internal static float BoostJackpot(int goal)
        {
            // With no jackpot this returns -1. With a jackpot that is not boosted, it returns its
            // current value.
            if (Jackpot == null || _jackpotBoosted || !Health.On(Feature.Jackpot) || goal <= 0)
                return Jackpot != null ? Acc.DollarValueCurrent(Jackpot) : -1f;
            // Set before the reachability and target checks, so the booster runs at most once per
            // level even when it ends up leaving the value alone.
            _jackpotBoosted = true;
            var baseValue = Acc.DollarValueCurrent(Jackpot);
            var at = Jackpot.transform.position;

            // Only a jackpot with a walkable way to an extraction point is raised.
            var reachable = false;
            var path = new NavMeshPath();
            var points = Acc.ExtractionPointList != null && RoundDirector.instance != null
                ? Acc.ExtractionPointList(RoundDirector.instance) : null;
            if (points != null)
                foreach (var go in points)
                    if (go != null && Validation.Reachable(at, go.transform.position, path)) { reachable = true; break; }
            if (!reachable)
            {
                Log.Add("Jackpot: no walkable way to an extraction point, so it keeps its normal value");
                return baseValue;
            }

            // A share of the goal, rolled from the level seed so every player gets the same one.
            var loLimit = Mathf.Clamp(Cfg.JackpotShareMin.Value, 0.05f, 0.6f);
            var hiLimit = Mathf.Clamp(Cfg.JackpotShareMax.Value, loLimit, 0.6f);
            // Mixing the level seed with a fixed constant gives a roll of its own that is the same
            // on every client for the same seed. For example, min 0.1, max 0.3 and a roll of 0.5
            // give a share of 0.2, so a goal of 10000 gives a target of 2000.
            var shareRoll = (float)new Rng(MapState.Seed ^ 0x4A41434B).Next01();
            var share = loLimit + shareRoll * (hiLimit - loLimit);
            var target = Mathf.Round(goal * share);
            if (target <= baseValue)
            {
                Log.Add($"Jackpot worth ${baseValue:0} (already over {share:P0} of the goal)");
                return baseValue;
            }
            try
            {
                // In multiplayer the new value goes out as an RPC to every client. In single
                // player the RPC method is invoked directly with a default message info.
                if (SemiFunc.IsMultiplayer())
                {
                    var view = Jackpot.GetComponent<PhotonView>();
                    // With no view the value stays as it is. The boosted flag is already set, so
                    // there is no retry.
                    if (view == null) return baseValue;
                    view.RPC("DollarValueSetRPC", RpcTarget.All, target);
                }
                else ValueRpc?.Invoke(Jackpot, new object[] { target, default(PhotonMessageInfo) });
            }
            catch (Exception e) { Health.Fail(Feature.Jackpot, e); return baseValue; }
            Log.Add($"Jackpot '{Jackpot.name.Replace("(Clone)", "").Trim()}' worth ${target:0} " +
                    $"({share:P0} of the ${goal} goal)");
            Plugin.Log.LogInfo($"[jackpot] {Jackpot.name.Replace("(Clone)", "").Trim()} at {at} is worth " +
                               $"${target:0} ({share:P0} of the goal); the goal stays reachable without it.");
            // Returns the value before the boost, as the header says, even when the boost was
            // applied.
            return baseValue;
        }

        // The kinds this plan actually turned some rooms into, for the graph.
        internal static List<CrazyRoom> PlacedKinds()
        {
            var kinds = new List<CrazyRoom>();
            foreach (var k in Rooms.Values)
                if (k != CrazyRoom.None && !kinds.Contains(k)) kinds.Add(k);
            return kinds;
        }

        internal static string Summary() => Log.Count == 0 ? "" :
            string.Join("; ", Log) + (_explosives > 0 ? $"; {_explosives} explosive valuable(s) in the pantry" :
                Rooms.ContainsValue(CrazyRoom.Pantry) ? "; no explosive valuables in this level's lists, so the pantry got ordinary loot" : "");

        // The number of monsters for the nest: one, plus one per six players, capped by the config.
        internal static int NestMonstersWanted()
        {
            var plan = MapState.Plan;
            if (plan == null || !Health.On(Feature.Nest) || plan.Crazy.All(s => s.Kind != CrazyRoom.Nest)) return 0;
            var players = 1;
            // If the player list cannot be read, the count stays at one.
            try { players = Math.Max(1, SemiFunc.PlayerGetList().Count); } catch { }
            // One monster, plus one per six players. For example, 5 players give 1, 6 give 2 and
            // 12 give 3. A config max below 1 is treated as 1.
            return Mathf.Clamp(1 + players / 6, 1, Mathf.Max(1, Cfg.NestMonstersMax.Value));
        }

        // In single player the value RPC method is called directly.
        private static readonly MethodInfo ValueRpc = AccessTools.Method(typeof(ValuableObject), "DollarValueSetRPC");
    }
}
