// Stand-in for the game's run: the main menu for a moment, then levels one after another, each
// generated, played (the round, the extraction points, the haul) and left, on the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class Game
{
    public enum Phase { None, Menu, Level, Between }
    public static Phase State { get; private set; }
    /// <summary>True once the level is built and the round runs.</summary>
    public static bool Playing { get; private set; }

    public static void Frames(int count) { for (int i = 0; i < count; i++) Scene.Frame(); }
    public static void Seconds(float s) => Frames((int)Math.Ceiling(s / Time.FrameSeconds));

    /// <summary>The run manager with the game's levels, sitting in the main menu for a moment.</summary>
    public static RunManager Start(GameData data, int seed)
    {
        UnityEngine.Random.InitState(seed);
        if (RunManager.instance == null)
        {
            var go = new GameObject("Run Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            RunManager.instance = go.AddComponent<RunManager>();
        }
        RunManager.instance.levels = data.BuildLevels();
        _monsters = data.monsters;
        State = Phase.Menu;
        Seconds(5f);
        return RunManager.instance;
    }

    private static List<MonsterData> _monsters = new();

    /// <summary>Raised once a level is built, before the round starts: the moment the other machines in
    /// the room hold the same level.</summary>
    public static event Action LevelBuilt;

    /// <summary>Plays one level: build, round, extraction points one by one, then leave it.</summary>
    public static LevelGenerator PlayLevel(Level level)
    {
        var rm = RunManager.instance;
        rm.levelCurrent = level;
        State = Phase.Level;
        Playing = false;
        var world = new GameObject("Level");
        var lg = world.AddComponent<LevelGenerator>();
        lg.Level = level;
        LevelGenerator.Instance = lg;
        ValuableDirector.instance = world.AddComponent<ValuableDirector>();
        RoundDirector.instance = world.AddComponent<RoundDirector>();
        var ed = world.AddComponent<EnemyDirector>();
        EnemyDirector.instance = ed;
        foreach (var m in _monsters)
            (m.difficulty == 1 ? ed.enemiesDifficulty1 : m.difficulty == 2 ? ed.enemiesDifficulty2 : ed.enemiesDifficulty3)
                .Add(new EnemySetup { name = m.name, difficulty = m.difficulty });
        // The players are in the level while it generates, and stand at the truck once it is built.
        int players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList.Length : 1;
        var avatars = Enumerable.Range(1, players).Select(p => new GameObject("Player " + p).AddComponent<PlayerAvatar>()).ToList();
        lg.StartCoroutine(lg.Generate());
        for (int i = 0; i < 2000 && !lg.Generated; i++) Scene.Frame();
        if (!lg.Generated) throw new InvalidOperationException("the level did not finish generating");
        LevelBuilt?.Invoke();
        foreach (var avatar in avatars) avatar.transform.position = lg.LevelPathTruck.transform.position;
        Playing = true;
        var rd = RoundDirector.instance;
        rd.StartRoundLogic();
        Seconds(2f);
        foreach (var point in rd.extractionPointList.Select(g => g.GetComponent<ExtractionPoint>()).ToList())
        {
            point.StateActive();
            Walk(point.transform.position, 4f);
            Haul(point, lg.LevelPathTruck.transform.position);
            rd.ExtractionCompleted();
            Seconds(2f);
        }
        Walk(lg.LevelPathTruck.transform.position, 2f);
        Playing = false;
        State = Phase.Between;
        rm.levelsCompleted++;
        Seconds(3f);
        Scene.Unload();
        return lg;
    }

    /// <summary>The players walk to a spot over some seconds.</summary>
    private static void Walk(Vector3 to, float seconds)
    {
        var players = SemiFunc.PlayerGetList();
        var from = players.Select(p => p.transform.position).ToList();
        int frames = (int)(seconds / Time.FrameSeconds);
        for (int f = 1; f <= frames; f++)
        {
            for (int i = 0; i < players.Count; i++) players[i].transform.position = from[i] + (to - from[i]) * (f / (float)frames);
            Scene.Frame();
        }
    }

    /// <summary>Carries valuables that can be reached from the truck into the point until its goal is met.</summary>
    private static void Haul(ExtractionPoint point, Vector3 truck)
    {
        var rd = RoundDirector.instance;
        NavMesh.SamplePosition(truck, out var from, 4f, NavMesh.AllAreas);
        var path = new NavMeshPath();
        foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).OrderBy(v => v.dollarValueCurrent))
        {
            if (point.haulCurrent >= point.haulGoal) break;
            if (!NavMesh.SamplePosition(v.transform.position, out var hit, 4f, NavMesh.AllAreas)) continue;
            if (!NavMesh.CalculatePath(from.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            point.haulCurrent += (int)v.dollarValueCurrent;
            UnityEngine.Object.Destroy(v.gameObject);
        }
        rd.totalHaul += point.haulCurrent;
    }

    /// <summary>Back to the lobby with nothing loaded, for a while.</summary>
    public static void Leave()
    {
        State = Phase.None;
        Scene.Unload();
        Seconds(45f);
    }
}
