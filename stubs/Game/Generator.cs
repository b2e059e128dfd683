// Stand-in for the game's level generator and valuable director: the grid, the module plan, the
// spawned rooms and the valuable setup, as plain C# iterators with the shapes the plugin binds.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class LevelGenerator : MonoBehaviour
{
    public class Tile
    {
        public int x, y;
        public bool active, first;
        public Module.Type type;
    }

    public class MegaTile
    {
        public Tile[] tiles;
    }

    public class ModuleSpawn
    {
        public PrefabRef prefab;
        public int x, y;
        public Module.Type type;
        public MegaTile megaTile;
        public Vector3 rotation;
    }

    public static LevelGenerator Instance;
    public static float TileSize = 5f, ModuleWidth = 3f, ModuleHeight = 1f;
    public static float Span => TileSize * ModuleWidth;

    public Level Level;
    public GameObject LevelPathTruck;
    public int ModuleAmount, DeadEndAmount, ExtractionAmount, SpecialAmount;
    public Tile[,] LevelGrid;
    public List<MegaTile> MegaTiles = new();
    public bool waitingForSubCoroutine;
    public float ModuleRarity1, ModuleRarity2, ModuleRarity3;
    public bool DebugNormal, DebugPassage, DebugDeadEnd, DebugExtraction, DebugMega;
    public int DebugAmount;
    public float DebugLevelSize = 1f;
    public PrefabRef DebugModule;
    public List<ModuleSpawn> moduleSpawns = new();
    public Vector3[] ModuleRotations = { new(0, 0, 0), new(0, 90, 0), new(0, 180, 0), new(0, 270, 0) };
    public List<PrefabRef> ModulesNormalShuffled_1, ModulesNormalShuffled_2, ModulesNormalShuffled_3;
    public List<PrefabRef> ModulesPassageShuffled_1, ModulesPassageShuffled_2, ModulesPassageShuffled_3;
    public List<PrefabRef> ModulesDeadEndShuffled_1, ModulesDeadEndShuffled_2, ModulesDeadEndShuffled_3;
    public List<PrefabRef> ModulesExtractionShuffled_1, ModulesExtractionShuffled_2, ModulesExtractionShuffled_3;
    public List<PrefabRef> ModulesMegaShuffled_1, ModulesMegaShuffled_2, ModulesMegaShuffled_3;
    public PrefabRef StartRoomPicked;
    public bool Generated;
    private MegaTile _planningMega;

    /// <summary>The whole build of one level, in the game's order.</summary>
    public IEnumerator Generate()
    {
        Instance = this;
        yield return TileGeneration();
        yield return StartRoomGeneration();
        PlanModules();
        yield return null;
        Spawner.SpawnModules(this);
        yield return null;
        yield return ValuableDirector.instance.SetupHost();
        EnemyDirector.instance.AmountSetup();
        Spawner.SpawnEnemies(EnemyDirector.instance);
        GenerateDone();
        Generated = true;
    }

    /// <summary>The grid: a random walk of rooms from a start tile in row 0, then extraction points and
    /// dead ends on free cells next to one room, the shuffled module lists and the 2x2 blocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TileGeneration()
    {
        var d = Level.Data;
        int n = RunManager.instance.levelsCompleted;
        ModuleAmount = Mathf.Min(d.rooms + Mathf.Min(n, 4), d.width * d.height / 3);
        DeadEndAmount = d.deadEnds;
        ExtractionAmount = d.extractions + Mathf.Min(n / 3, 1);
        SpecialAmount = d.specials;
        ModuleRarity1 = Mathf.Max(1f, 10f - 2f * n);
        ModuleRarity2 = 3f + n;
        ModuleRarity3 = n >= 2 ? 1f + n / 2 : 0f;
        int w = d.width, h = d.height;
        LevelGrid = new Tile[w, h];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                LevelGrid[x, y] = new Tile { x = x, y = y };
        var start = LevelGrid[w / 2, 0];
        start.active = start.first = true;
        start.type = Module.Type.Normal;
        var rooms = new List<Tile> { start };
        yield return null;
        while (rooms.Count < ModuleAmount)
        {
            var from = rooms[Random.Range(0, rooms.Count)];
            var next = Neighbours(from).Where(t => !t.active && t.y > 0).ToList();
            if (next.Count == 0) continue;
            var t = next[Random.Range(0, next.Count)];
            t.active = true;
            t.type = Module.Type.Normal;
            rooms.Add(t);
        }
        Leaves(Module.Type.Extraction, ExtractionAmount);
        Leaves(Module.Type.DeadEnd, DeadEndAmount);
        foreach (var type in new[] { "Normal", "Passage", "DeadEnd", "Extraction", "Mega" })
            for (int tier = 1; tier <= 3; tier++)
            {
                var list = (List<PrefabRef>)typeof(Level).GetField("Modules" + type + tier).GetValue(Level);
                typeof(LevelGenerator).GetField("Modules" + type + "Shuffled_" + tier).SetValue(this, list.OrderBy(_ => Random.value).ToList());
            }
        MegaTiles = new List<MegaTile>();
        for (int x = 0; x + 1 < w; x++)
            for (int y = 1; y < h; y++)
            {
                var block = new[] { LevelGrid[x, y], LevelGrid[x, y - 1], LevelGrid[x + 1, y], LevelGrid[x + 1, y - 1] };
                if (block.All(t => t.active && t.type == Module.Type.Normal && !t.first)) MegaTiles.Add(new MegaTile { tiles = block });
            }
        yield return null;
    }

    private void Leaves(Module.Type type, int amount)
    {
        for (int i = 0; i < amount; i++)
        {
            var spots = LevelGrid.Cast<Tile>().Where(t => !t.active && t.y > 0 && Neighbours(t).Count(o => o.active) == 1
                                                          && Neighbours(t).All(o => !o.active || o.type == Module.Type.Normal)).ToList();
            if (spots.Count == 0) return;
            var t = spots.OrderByDescending(s => s.y + Random.value).First();
            t.active = true;
            t.type = type;
        }
    }

    public IEnumerable<Tile> Neighbours(Tile t)
    {
        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int nx = t.x + dx, ny = t.y + dy;
            if (nx >= 0 && ny >= 0 && nx < LevelGrid.GetLength(0) && ny < LevelGrid.GetLength(1)) yield return LevelGrid[nx, ny];
        }
    }

    /// <summary>The start room, picked from the level's start rooms in the first step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator StartRoomGeneration()
    {
        var candidates = FilterModulesWIP(Level.StartRooms);
        StartRoomPicked = candidates[Random.Range(0, candidates.Count)];
        yield return null;
    }

    /// <summary>Leaves out modules whose data is missing (work in progress).</summary>
    public List<PrefabRef> FilterModulesWIP(List<PrefabRef> modules) => modules.Where(m => m != null && m.Data != null).ToList();

    /// <summary>Plans every active tile but the start: a mega room on a 2x2 block when the run's bad luck
    /// has built up, then one PlanModule per tile.</summary>
    private void PlanModules()
    {
        moduleSpawns.Clear();
        var rm = RunManager.instance;
        bool hasMega = Level.ModulesMega1.Count + Level.ModulesMega2.Count + Level.ModulesMega3.Count > 0;
        var megaDone = new HashSet<Tile>();
        if (hasMega && MegaTiles.Count > 0)
        {
            if (rm.megaModuleCooldownCount > 0) rm.megaModuleCooldownCount--;
            else if (rm.megaModuleBadLuckCount >= 10 || Random.value < 0.1f)
            {
                _planningMega = MegaTiles[Random.Range(0, MegaTiles.Count)];
                foreach (var t in _planningMega.tiles) { t.type = Module.Type.Mega; megaDone.Add(t); }
                var t0 = _planningMega.tiles[0];
                PlanModule(t0.x, t0.y, Module.Type.Mega);
                _planningMega = null;
                rm.megaModuleBadLuckCount = 0;
                rm.megaModuleCooldownCount = 2;
            }
            else rm.megaModuleBadLuckCount++;
        }
        foreach (var t in LevelGrid)
            if (t.active && !t.first && !megaDone.Contains(t)) PlanModule(t.x, t.y, t.type);
    }

    /// <summary>Picks the next module of the type, its tier rolled by the rarity fields, and queues its spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlanModule(int _x, int _y, Module.Type _type)
    {
        string name = _type == Module.Type.Special ? "Passage" : _type.ToString();
        var lists = new List<PrefabRef>[3];
        var weights = new[] { ModuleRarity1, ModuleRarity2, ModuleRarity3 };
        for (int i = 0; i < 3; i++)
        {
            lists[i] = (List<PrefabRef>)typeof(LevelGenerator).GetField("Modules" + name + "Shuffled_" + (i + 1))?.GetValue(this);
            if (lists[i] == null || lists[i].Count == 0) weights[i] = 0f;
        }
        if (weights.Sum() <= 0f)
            for (int i = 0; i < 3; i++) weights[i] = lists[i] != null && lists[i].Count > 0 ? 1f : 0f;
        if (weights.Sum() <= 0f) return;
        float roll = Random.value * weights.Sum();
        int tier = 0;
        while (tier < 2 && (roll >= weights[tier] || weights[tier] <= 0f)) { roll -= weights[tier]; tier++; }
        var list = lists[tier];
        var prefab = list[0];
        list.RemoveAt(0);
        list.Add(prefab);
        moduleSpawns.Add(new ModuleSpawn
        {
            prefab = prefab, x = _x, y = _y, type = _type, megaTile = _planningMega,
            rotation = ModuleRotations[Random.Range(0, ModuleRotations.Length)],
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() => System.Console.WriteLine($"[game] level '{Level.NarrativeName}' generated: {FindObjectsByType<Module>(FindObjectsSortMode.None).Length} rooms.");
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public int totalMaxAmount;
    public float totalMaxValue;
    public float totalCurrentValue;
    public int valuableTargetAmount;
    public List<PrefabRef> tinyValuables, smallValuables, mediumValuables, bigValuables, wideValuables, tallValuables, veryTallValuables;
    public List<ValuableVolume> tinyVolumes, smallVolumes, mediumVolumes, bigVolumes, wideVolumes, tallVolumes, veryTallVolumes;
    public static readonly string[] Sizes = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };

    /// <summary>Gathers the spawn spots and valuables per size (state 1), spawns until the amount or the
    /// value budget (in thousands) is reached (state 2), then ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SetupHost()
    {
        var lg = LevelGenerator.Instance;
        int rooms = FindObjectsByType<Module>(FindObjectsSortMode.None).Length;
        int level = RunManager.instance.levelsCompleted;
        totalMaxAmount = Mathf.RoundToInt(rooms * 1.6f) + level;
        totalMaxValue = lg.Level.Data.budget * (1f + 0.2f * level);
        totalCurrentValue = 0f;
        valuableTargetAmount = 0;
        var all = FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
        var _volumes = new List<ValuableVolume>[7];
        var _valuables = new List<PrefabRef>[7];
        var _maxAmount = new int[7];
        var _chance = new[] { 100, 100, 100, 90, 80, 80, 80 };
        for (int s = 0; s < 7; s++)
        {
            _volumes[s] = all.Where(v => (int)v.VolumeType == s).OrderBy(_ => Random.value).ToList();
            _valuables[s] = lg.Level.ValuablePresets.SelectMany(p => p.ListOf(s)).ToList();
            _maxAmount[s] = (_volumes[s].Count * 2 + 2) / 3;   // the game asks for about two in three spots of a size
            GetType().GetField(Sizes[s] + "Volumes").SetValue(this, _volumes[s]);
            GetType().GetField(Sizes[s] + "Valuables").SetValue(this, _valuables[s]);
        }
        yield return null;
        var placed = new int[7];
        while (valuableTargetAmount < totalMaxAmount)
        {
            int best = -1, score = -1;
            for (int s = 0; s < 7; s++)
            {
                if (placed[s] >= _maxAmount[s] || placed[s] >= _volumes[s].Count || _valuables[s].Count == 0) continue;
                int roll = Random.Range(0, Mathf.Max(1, _chance[s]));
                if (roll > score) { score = roll; best = s; }
            }
            if (best < 0) break;
            var volume = _volumes[best][placed[best]++];
            SpawnValuable(_valuables[best][Random.Range(0, _valuables[best].Count)], volume);
        }
        yield return null;
    }

    /// <summary>Spawns one valuable resting on a spot; past the value budget the amount cap closes on the count.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ValuableObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        var obj = Spawner.Valuable((ValuableData)_valuable.Data, _valuable, true);
        obj.transform.SetPositionAndRotation(_volume.transform.position + Vector3.up * (obj.GetComponent<BoxCollider>().size.y * 0.5f), _volume.transform.rotation);
        obj.dollarValueCurrent = Mathf.Round(Random.Range(obj.valuePreset.valueMin, obj.valuePreset.valueMax));
        valuableTargetAmount++;
        totalCurrentValue += obj.dollarValueCurrent * 0.001f;
        if (totalCurrentValue > totalMaxValue) totalMaxAmount = valuableTargetAmount;
        return obj;
    }
}
