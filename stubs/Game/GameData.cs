// Stand-in for the game's assets: levels, modules, valuables and monsters read from one JSON data
// file (game-data.json beside this project), and the spawning of rooms, valuables and monsters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class LevelData
{
    public string name { get; set; }
    public string narrative { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public int rooms { get; set; }
    public int deadEnds { get; set; }
    public int extractions { get; set; }
    public int specials { get; set; }
    /// <summary>The value budget of the first level, in thousands.</summary>
    public float budget { get; set; }
    public List<string> startRooms { get; set; } = new();
    public List<string> modules { get; set; } = new();
    public List<string> valuables { get; set; } = new();
}

public class ModuleData
{
    public string name { get; set; }
    public string type { get; set; }
    public int tier { get; set; } = 1;
    /// <summary>Heights of the walkable floors; the first is the ground.</summary>
    public List<float> floors { get; set; } = new() { 0f };
    /// <summary>Height of a ledge that the navigation can't reach, if any.</summary>
    public float? ledge { get; set; }
    /// <summary>Spawn spot sizes (0 tiny .. 6 very tall) on the open floors, round robin.</summary>
    public List<int> volumes { get; set; } = new();
    /// <summary>Spawn spot sizes on the ledge.</summary>
    public List<int> ledgeVolumes { get; set; } = new();
    public int points { get; set; } = 2;
    /// <summary>Loose props, each [x, y, z] from the module's centre.</summary>
    public List<float[]> props { get; set; } = new();
}

public class ValuableData
{
    public string name { get; set; }
    public int size { get; set; }
    public float min { get; set; }
    public float max { get; set; }
    public float fragility { get; set; }
    public float durability { get; set; }
    /// <summary>Widest side in metres.</summary>
    public float side { get; set; } = 0.5f;
    public bool explosive { get; set; }
    /// <summary>The mod bundle it comes from; none for the base game.</summary>
    public string bundle { get; set; }
}

public class MonsterData
{
    public string name { get; set; }
    public int difficulty { get; set; }
}

public class GameData
{
    public List<LevelData> levels { get; set; } = new();
    public List<ModuleData> modules { get; set; } = new();
    public List<ValuableData> valuables { get; set; } = new();
    public List<MonsterData> monsters { get; set; } = new();

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "game-data.json");

    public static GameData Load(string path) => JsonSerializer.Deserialize<GameData>(File.ReadAllText(path ?? DefaultPath));

    /// <summary>The game's level assets, with their module lists and valuable presets, and the loaded bundles.</summary>
    public List<Level> BuildLevels()
    {
        var valuableRefs = new Dictionary<string, PrefabRef>();
        AssetBundle.Loaded.Clear();
        foreach (var v in valuables)
        {
            AssetBundle bundle = null;
            if (v.bundle != null)
            {
                bundle = AssetBundle.Loaded.FirstOrDefault(b => b.name == v.bundle);
                if (bundle == null) AssetBundle.Loaded.Add(bundle = new AssetBundle { name = v.bundle });
                bundle.AssetNames.Add(("assets/" + v.bundle + "/" + v.name + ".prefab").ToLowerInvariant());
            }
            valuableRefs[v.name] = new PrefabRef { ResourcePath = "Valuables/" + v.name, PrefabName = v.name, Bundle = bundle, Data = v };
        }
        var result = new List<Level>();
        foreach (var l in levels)
        {
            var level = new Level { name = l.name, NarrativeName = l.narrative, Data = l };
            foreach (var m in l.modules.Concat(l.startRooms).Distinct())
            {
                var data = modules.First(x => x.name == m);
                var r = new PrefabRef { ResourcePath = "Level/" + l.name + "/" + m, PrefabName = m, Data = data };
                if (l.startRooms.Contains(m)) { level.StartRooms.Add(r); continue; }
                ((List<PrefabRef>)typeof(Level).GetField("Modules" + data.type + data.tier).GetValue(level)).Add(r);
            }
            var basePreset = new LevelValuables();
            var modPreset = new LevelValuables();
            foreach (var name in l.valuables)
            {
                var r = valuableRefs[name];
                var v = (ValuableData)r.Data;
                (v.bundle == null ? basePreset : modPreset).ListOf(v.size).Add(r);
            }
            level.ValuablePresets.Add(basePreset);
            level.ValuablePresets.Add(modPreset);
            result.Add(level);
        }
        return result;
    }
}

/// <summary>Builds the game's objects in the scene from their data.</summary>
public static class Spawner
{
    public static GameObject ValuablePrefab(ValuableData v, PrefabRef r) => Valuable(v, r, false).gameObject;

    public static ValuableObject Valuable(ValuableData v, PrefabRef r, bool inScene)
    {
        var go = new GameObject(v.name, inScene);
        var vo = go.AddComponent<ValuableObject>();
        vo.valuePreset = new ValuePreset { valueMin = v.min, valueMax = v.max };
        vo.durabilityPreset = new DurabilityPreset { fragility = v.fragility, durability = v.durability };
        vo.volumeType = (ValuableVolume.Type)v.size;
        go.AddComponent<BoxCollider>().size = new Vector3(v.side, v.side * 0.8f, v.side);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhotonView>();
        if (v.explosive) go.AddComponent<ValuableExplosive>();
        return vo;
    }

    private static GameObject Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, true);
        go.transform.position = parent.TransformPoint(local);
        return go;
    }

    /// <summary>Each queued module at its grid cell, with its floors, spots, level points, props and
    /// extraction point; then the start room, the truck, and the links between neighbouring rooms.</summary>
    public static void SpawnModules(LevelGenerator lg)
    {
        float span = LevelGenerator.Span;
        int w = lg.LevelGrid.GetLength(0);
        var at = new Dictionary<(int, int), Module>();
        foreach (var s in lg.moduleSpawns)
        {
            var m = Room(lg, (ModuleData)s.prefab.Data, s.prefab.PrefabName, s.x, s.y, s.type, Quaternion.Euler(s.rotation.x, s.rotation.y, s.rotation.z), s.megaTile, w);
            foreach (var t in s.megaTile?.tiles ?? new[] { lg.LevelGrid[s.x, s.y] }) at[(t.x, t.y)] = m;
        }
        var first = lg.LevelGrid.Cast<LevelGenerator.Tile>().First(t => t.first);
        var start = Room(lg, (ModuleData)lg.StartRoomPicked.Data, lg.StartRoomPicked.PrefabName, first.x, first.y, Module.Type.Normal, Quaternion.identity, null, w);
        start.StartRoom = true;
        at[(first.x, first.y)] = start;
        lg.LevelPathTruck = Child(start.transform, "Truck", new Vector3(0, 0, -span * 0.3f));
        NavMesh.ClearLinks();
        foreach (var kv in at)
            foreach (var (dx, dy) in new[] { (1, 0), (0, 1) })
                if (at.TryGetValue((kv.Key.Item1 + dx, kv.Key.Item2 + dy), out var other) && other != kv.Value)
                    NavMesh.Link(NodeOf(kv.Value, w), NodeOf(other, w));
        var truck = new GameObject("Truck Screen");
        TruckScreenText.instance = truck.AddComponent<TruckScreenText>();
    }

    private static int NodeOf(Module m, int w) => m.GridX + m.GridY * w;

    private static Module Room(LevelGenerator lg, ModuleData d, string name, int x, int y, Module.Type type, Quaternion rot, LevelGenerator.MegaTile mega, int w)
    {
        float span = LevelGenerator.Span;
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(new Vector3(x * span, 0, y * span), rot);
        var m = go.AddComponent<Module>();
        m.type = type;
        m.GridX = x;
        m.GridY = y;
        var cells = mega?.tiles.Select(t => Quaternion.Inverse(rot) * new Vector3((t.x - x) * span, 0, (t.y - y) * span)).ToArray() ?? new[] { Vector3.zero };
        var floors = new List<(GameObject Go, bool Open)>();
        foreach (var c in cells)
        {
            foreach (var h in d.floors) floors.Add((Floor(go.transform, c, h, true, NodeOf(m, w)), true));
            if (d.ledge.HasValue) floors.Add((Floor(go.transform, c, d.ledge.Value, false, NodeOf(m, w)), false));
        }
        var open = floors.Where(f => f.Open).ToList();
        for (int i = 0; i < d.volumes.Count; i++) Volume(m, open[i % open.Count].Go, d.volumes[i], i);
        var ledge = floors.FirstOrDefault(f => !f.Open).Go;
        for (int i = 0; ledge != null && i < d.ledgeVolumes.Count; i++) Volume(m, ledge, d.ledgeVolumes[i], i);
        for (int i = 0; i < d.points; i++)
            Child(go.transform, "Level Point", new Vector3(MathF.Cos(i * 2.1f) * 3f, 0.1f, MathF.Sin(i * 2.1f) * 3f)).AddComponent<LevelPoint>();
        foreach (var p in d.props)
        {
            var prop = Child(go.transform, "Prop", new Vector3(p[0], p[1], p[2]));
            prop.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<PhysGrabObject>();
            prop.AddComponent<NotValuableObject>();
            prop.AddComponent<PhotonView>();
        }
        if (type == Module.Type.Extraction)
            Child(go.transform, "Extraction Point", new Vector3(0, 0.05f, 0)).AddComponent<ExtractionPoint>();
        return m;
    }

    private static GameObject Floor(Transform module, Vector3 cell, float height, bool open, int node)
    {
        float half = LevelGenerator.Span * 0.4f;
        var go = Child(module, open ? "Floor" : "Ledge", cell + new Vector3(0, height, 0));
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(half * 2f, 0.2f, half * 2f);
        col.center = new Vector3(0, -0.1f, 0);
        var nav = go.AddComponent<NavFloor>();
        nav.halfX = nav.halfZ = open ? half : half * 0.3f;
        nav.node = node;
        nav.open = open;
        if (!open) col.size = new Vector3(half * 0.6f, 0.2f, half * 0.6f);
        return go;
    }

    private static void Volume(Module m, GameObject floor, int size, int i)
    {
        float r = 1.5f + (i % 4) * 1.2f, a = i * 2.4f;
        if (!floor.GetComponent<NavFloor>().open) r = 0.5f;
        var go = Child(floor.transform, "Valuable Volume", new Vector3(MathF.Cos(a) * r, 0.02f, MathF.Sin(a) * r));
        var v = go.AddComponent<ValuableVolume>();
        v.VolumeType = (ValuableVolume.Type)size;
        v.Module = m;
    }

    /// <summary>The level's monsters, waiting to spawn on their timers.</summary>
    public static void SpawnEnemies(EnemyDirector ed)
    {
        foreach (var setup in ed.enemyList)
        {
            var go = new GameObject(setup.name);
            var parent = go.AddComponent<EnemyParent>();
            parent.enemyName = setup.name;
            parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(setup.difficulty - 1, 0, 2);
            var body = new GameObject(setup.name + " Enemy");
            body.transform.SetParent(go.transform, true);
            parent.Enemy = body.AddComponent<Enemy>();
            parent.Enemy.StateInvestigate = body.AddComponent<EnemyStateInvestigate>();
            body.SetActive(false);
            parent.DespawnedTimer = 2f + UnityEngine.Random.Range(0f, 6f);
        }
    }
}
