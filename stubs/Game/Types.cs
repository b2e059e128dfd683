// Stand-in for the game's own classes (global namespace), written from the plugin's calls: the
// fields and methods it reaches by name, with plain behaviour that computes from the scene.
// The level flow that drives them is in Game.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Holds a level's prefab lists, valuables, monsters, extraction points and round state, and reads
/// the scene through SemiFunc, which also reads Game.State and Photon's room state.
/// EnemyDirector.AmountSetup picks monsters per difficulty from levelsCompleted: at 3 it gives 2 of
/// difficulty 1, 2 of difficulty 2 and none of difficulty 3. Each EnemyParent's Update counts down
/// DespawnedTimer to a spawn at a level point, then SpawnedTimer to a despawn, unless a pause is
/// pending. RoundDirector.StartRoundLogic sets the haul goal to 70% of all valuables, and each
/// ExtractionPoint.StateActive takes an even share: 1000 over 3 points gives 700, then 233 each.
/// </summary>
public class PrefabRef
{
    public string ResourcePath { get; set; }
    public string PrefabName { get; set; }
    public AssetBundle Bundle { get; set; }
    /// <summary>The game data behind it: a module or a valuable.</summary>
    public object Data;
    private GameObject _prefab;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);

    /// <summary>The loaded prefab (outside the scene), built once from the data.</summary>
    public GameObject Prefab => _prefab ??= Data is ValuableData v ? Spawner.ValuablePrefab(v, this) : null;

    public override string ToString() => PrefabName;
}

public class LevelValuables
{
    public List<PrefabRef> tiny = new(), small = new(), medium = new(), big = new(), wide = new(), tall = new(), veryTall = new();
    public List<PrefabRef> ListOf(int size) => size switch { 0 => tiny, 1 => small, 2 => medium, 3 => big, 4 => wide, 5 => tall, _ => veryTall };
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<LevelValuables> ValuablePresets = new();
    public List<PrefabRef> StartRooms = new();
    public List<PrefabRef> ModulesNormal1 = new(), ModulesNormal2 = new(), ModulesNormal3 = new();
    public List<PrefabRef> ModulesPassage1 = new(), ModulesPassage2 = new(), ModulesPassage3 = new();
    public List<PrefabRef> ModulesDeadEnd1 = new(), ModulesDeadEnd2 = new(), ModulesDeadEnd3 = new();
    public List<PrefabRef> ModulesExtraction1 = new(), ModulesExtraction2 = new(), ModulesExtraction3 = new();
    public List<PrefabRef> ModulesMega1 = new(), ModulesMega2 = new(), ModulesMega3 = new();
    public int ModulesSpecialAmount;
    /// <summary>The level's data: size, amounts and value budget.</summary>
    public LevelData Data;
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, Special, Start, Mega, Cart }
    public Type type;
    public int GridX, GridY;
    public bool StartRoom;
}

public class LevelPoint : MonoBehaviour { }

public class ValuablePropSwitch : MonoBehaviour
{
    public GameObject PropParent;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
    public Module Module;
}

public class ValuePreset { public float valueMin, valueMax; }
public class DurabilityPreset { public float fragility, durability; }

public class ValuableObject : MonoBehaviour
{
    public ValuePreset valuePreset;
    public DurabilityPreset durabilityPreset;
    public ValuableVolume.Type volumeType;
    public float dollarValueCurrent;

    public void DollarValueSetRPC(float value, PhotonMessageInfo info) => dollarValueCurrent = value;
}

/// <summary>Marks a valuable that explodes when it breaks.</summary>
public class ValuableExplosive : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb => GetComponent<Rigidbody>();

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
}

public class NotValuableObject : MonoBehaviour { }
public class ItemAttributes : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class PhysGrabCart : MonoBehaviour { }
public class CosmeticWorldObject : MonoBehaviour { }
public class EnemyRigidbody : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public bool deadSet;
}

public class EnemySetup
{
    public string name;
    public int difficulty;
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
    public bool investigating;

    /// <summary>Sends the monster to look at a position: it walks there over the next frames.</summary>
    public void Set(Vector3 position, bool pathfindOnly)
    {
        onInvestigateTriggeredPosition = position;
        investigating = true;
    }

    private void Update()
    {
        if (!investigating) return;
        var e = GetComponent<Enemy>();
        var to = onInvestigateTriggeredPosition - e.transform.position;
        to.y = 0;
        if (to.magnitude < 0.5f) { investigating = false; return; }
        e.transform.position = e.transform.position + to.normalized * Mathf.Min(to.magnitude, 3f * Time.FrameSeconds);
    }
}

public class Enemy : MonoBehaviour
{
    public bool HasStateInvestigate = true;
    public EnemyStateInvestigate StateInvestigate;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public Difficulty difficulty;
    public LevelPoint firstSpawnPoint;
    public bool firstSpawnPointUsed;
    public bool Spawned;
    public bool playerClose;
    public Enemy Enemy;
    public float DespawnedTimer = 3f;
    public float SpawnedTimer;
    private float _pause;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnedTimerPause(float time) => _pause = Mathf.Max(_pause, time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
        DespawnedTimer = 10f;
    }

    private void Spawn()
    {
        var points = SemiFunc.LevelPointsGetAll();
        if (points.Count == 0) return;
        LevelPoint at = !firstSpawnPointUsed && firstSpawnPoint != null ? firstSpawnPoint : points[UnityEngine.Random.Range(0, points.Count)];
        firstSpawnPointUsed = true;
        Enemy.transform.position = at.transform.position;
        Enemy.gameObject.SetActive(true);
        Spawned = true;
        SpawnedTimer = 60f;
    }

    /// <summary>Despawned monsters count down to their spawn; spawned ones count down to a despawn.</summary>
    private void Update()
    {
        if (!SemiFunc.RunIsLevel() || !Game.Playing) return;
        if (!Spawned)
        {
            DespawnedTimer -= Time.FrameSeconds;
            if (DespawnedTimer <= 0f) Spawn();
            return;
        }
        playerClose = SemiFunc.PlayerGetList().Any(p => (p.transform.position - Enemy.transform.position).sqrMagnitude < 64f);
        if (_pause > 0f) { _pause -= Time.FrameSeconds; return; }
        SpawnedTimer -= Time.FrameSeconds;
        if (SpawnedTimer <= 0f) Despawn();
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public int amountCurve1Value, amountCurve2Value, amountCurve3Value;
    public int totalAmount;
    public List<EnemySetup> enemyList = new();

    /// <summary>How many monsters of each difficulty this level gets, from the level number.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        int n = RunManager.instance.levelsCompleted;
        amountCurve1Value = 1 + n / 2;
        amountCurve2Value = n >= 1 ? 1 + n / 3 : 0;
        amountCurve3Value = n >= 4 ? 1 : 0;
        enemyList.Clear();
        for (int i = 0; i < amountCurve3Value; i++) PickEnemies(enemiesDifficulty3);
        for (int i = 0; i < amountCurve2Value; i++) PickEnemies(enemiesDifficulty2);
        for (int i = 0; i < amountCurve1Value; i++) PickEnemies(enemiesDifficulty1);
        totalAmount = amountCurve1Value + amountCurve2Value + amountCurve3Value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies(List<EnemySetup> enemies)
    {
        if (enemies == null || enemies.Count == 0) return;
        enemyList.Add(enemies[UnityEngine.Random.Range(0, enemies.Count)]);
    }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public bool isTyping;
    private float _typingLeft;

    /// <summary>Types a message on the truck's screen; it types for a moment, then shows it.</summary>
    public void MessageSendCustom(string playerName, string message, int emojiIndex)
    {
        isTyping = true;
        _typingLeft = 0.1f * message.Length / 10f + 1f;
        Console.WriteLine($"[truck screen] {message}");
    }

    private void Update()
    {
        if (!isTyping) return;
        _typingLeft -= Time.FrameSeconds;
        if (_typingLeft <= 0f) isTyping = false;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new();
    public Level levelCurrent;
    public int levelsCompleted;
    public int megaModuleBadLuckCount;
    public int megaModuleCooldownCount;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal;
    public List<GameObject> extractionPointList = new();
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    public int totalHaul;

    /// <summary>The haul goal: a share of what the level's valuables are worth, set once the round starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundLogic()
    {
        float all = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Sum(v => v.dollarValueCurrent);
        haulGoal = (int)(all * 0.7f);
        extractionPointList = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Select(e => e.gameObject).ToList();
        extractionPoints = extractionPointList.Count;
        extractionPointsCompleted = 0;
        allExtractionPointsCompleted = false;
        totalHaul = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted()
    {
        extractionPointsCompleted++;
        if (extractionPointsCompleted >= extractionPoints) allExtractionPointsCompleted = true;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public bool stateStart = true;
    public bool isShop;
    public int haulGoal;
    public int haulCurrent;

    /// <summary>The point switches on: its goal is the level's goal split evenly over the points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateActive()
    {
        var rd = RoundDirector.instance;
        if (stateStart) HaulGoalSet(rd.extractionPoints > 0 ? rd.haulGoal / rd.extractionPoints : rd.haulGoal);
        stateStart = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulGoalSet(int value) => haulGoal = value;

    public void HaulGoalSetRPC(int value) => haulGoal = value;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool RunIsLevel() => Game.State == Game.Phase.Level;
    public static bool RunIsArena() => false;
    public static bool MenuLevel() => Game.State == Game.Phase.Menu;
    public static List<PlayerAvatar> PlayerGetList() => UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<LevelPoint> LevelPointsGetAll() => UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();

    /// <summary>The big text in the middle of the screen.</summary>
    public static void UIFocusText(string message, Color color, Color flashColor, float time)
        => Console.WriteLine($"[screen] {message}");
}
