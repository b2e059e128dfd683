/*
 * Tests the support code outside level generation: the map digest and how a client compares it
 * with the host's, forced failures, per-level switch-off of failing steps, clutter spot checks and
 * pile cleanup, and the level check. Every test captures log lines through ManualLogSource.Written
 * and asserts on their text. Scene objects are built directly in an empty scene, which the
 * constructor and Dispose both unload. Shared static state is saved and restored in finally
 * blocks, or cleared through reflection, so later tests start clean: config entries, Photon's room
 * and player properties, Health's Off table and its notice.
 */
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace InterestingLevels.Tests;

/// <summary>The rules the support jobs rest on: the map digest and its comparison, the forced failures,
/// Health's per-level switch-off and its dependencies, and clutter's spot checks. Each builds what it
/// needs in an empty scene and clears it again.</summary>
public class SupportRuleTests : IDisposable
{
    /// <summary>
    /// Text of every log line written while the test runs, in order; the source name is dropped.
    /// </summary>
    private readonly List<string> _log = new();

    public SupportRuleTests()
    {
        // World.Run is read only for its side effect, and the value is discarded.
        _ = World.Run;
        Scene.Unload();
        // Subscribed after the unload, so only the test's own lines are collected; Dispose removes
        // the handler so one test's lines never reach another test's list.
        ManualLogSource.Written += Collect;
    }

    public void Dispose()
    {
        ManualLogSource.Written -= Collect;
        Scene.Unload();
    }

    private void Collect(string source, string text) => _log.Add(text);

    /// <summary>
    /// Builds one Module at (x, 0, z), turned by yaw degrees about the vertical axis, with the
    /// given grid cell; the tests place rooms 15 units apart with grid X 0 and 1 as neighbours.
    /// </summary>
    private static Module Room(float x, float z, float yaw = 0, int gridX = 0, int gridY = 0)
    {
        var m = new GameObject("Room").AddComponent<Module>();
        m.transform.position = new Vector3(x, 0, z);
        m.transform.rotation = Quaternion.Euler(0, yaw, 0);
        (m.GridX, m.GridY) = (gridX, gridY);
        return m;
    }

    [Fact]
    public void The_map_digest_ignores_spawn_order_and_float_noise_and_changes_when_a_room_moves()
    {
        Room(0, 0);
        var b = Room(15, 0, 90);
        // count is the number of Modules the digest covered; the digest is 16 lowercase hex
        // characters.
        var digest = MapChecksum.Compute(out int count);
        Assert.Equal(2, count);
        Assert.Matches("^[0-9a-f]{16}$", digest);
        // A 0.1 shift on two axes must leave the digest unchanged, so positions are rounded before
        // hashing.
        b.transform.position = new Vector3(15.1f, 0, 0.1f);
        Assert.Equal(digest, MapChecksum.Compute(out _));
        Scene.Unload();
        // Respawned in reverse order, and 449.8 degrees is 89.8 after one full turn, so the digest
        // must ignore spawn order and normalise the angle to match the earlier 90.
        Room(15, 0, 449.8f);
        Room(0, 0);
        Assert.Equal(digest, MapChecksum.Compute(out _));
        // A third room is a real change and must alter the digest.
        Room(30, 0);
        Assert.NotEqual(digest, MapChecksum.Compute(out _));
    }

    [Fact]
    public void A_client_reports_a_match_or_warns_when_the_hosts_digest_differs()
    {
        var network = typeof(PhotonNetwork);
        // Kept so the finally block can put back the LocalPlayer that PhotonNetwork had before the
        // test joined a room.
        var local = PhotonNetwork.LocalPlayer;
        Room(0, 0);
        PhotonNetwork.JoinRoom("test", 2, localIsClient: true);
        try
        {
            var key = MapChecksum.LevelKey();
            var hash = MapChecksum.Compute(out int count);
            // Simulates one host announcement: ClientLevelDone starts a new comparison, the host's
            // "key|hash|count" goes into the room properties under RoomKey, and Tick compares it
            // with the local map and publishes "key|flag|localHash|count" under CheckKey.
            string Verdict(string hostHash)
            {
                MapChecksum.ClientLevelDone(null!);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MapChecksum.RoomKey, $"{key}|{hostHash}|{count}" } });
                MapChecksum.Tick();
                return (string)PhotonNetwork.LocalPlayer.CustomProperties[MapChecksum.CheckKey];
            }
            // A matching digest gives flag 1; for example, two matching two-room maps give
            // "key|1|hash|2".
            Assert.Equal($"{key}|1|{hash}|{count}", Verdict(hash));
            // A host digest that differs from the local one gives flag 0 and a warning naming the
            // host's digest and its room count.
            Assert.Equal($"{key}|0|{hash}|{count}", Verdict("0000000000000000"));
            Assert.Contains(_log, l => l.StartsWith("[checksum] this map differs from the host's (host 0000000000000000 with 1 rooms"));
            Assert.Equal("1.4.2", PhotonNetwork.LocalPlayer.CustomProperties[MapChecksum.VersionKey]);
        }
        finally
        {
            // The room, local player and master client are static Photon properties, so they are
            // reset through reflection; otherwise later tests would still see a joined room.
            network.GetProperty("CurrentRoom")!.SetValue(null, null);
            network.GetProperty("LocalPlayer")!.SetValue(null, local);
            network.GetProperty("MasterClient")!.SetValue(null, null);
        }
    }

    [Fact]
    public void A_forced_failure_hits_the_step_it_names_or_every_step()
    {
        // ForceFailure is a shared config entry, restored in finally so other tests never run with
        // a forced failure.
        var saved = Cfg.ForceFailure.Value;
        try
        {
            Cfg.ForceFailure.Value = "Layout";
            Assert.Throws<ForcedFailure>(() => Debugging.MaybeFail(Feature.Layout));
            // A failure named for Layout must not throw for any other step.
            Debugging.MaybeFail(Feature.Themes);
            Cfg.ForceFailure.Value = "All";
            Assert.Throws<ForcedFailure>(() => Debugging.MaybeFail(Feature.Themes));
            // SlowLayout throws nothing for the layout step; it only raises the
            // Debugging.SlowLayout flag.
            Cfg.ForceFailure.Value = "SlowLayout";
            Debugging.MaybeFail(Feature.Layout);
            Assert.True(Debugging.SlowLayout);
        }
        finally { Cfg.ForceFailure.Value = saved; }
    }

    [Fact]
    public void A_failing_step_is_off_for_the_rest_of_the_level_and_a_missing_hook_takes_its_dependants_along()
    {
        Health.BeginLevel();
        int runs = 0;
        // Run catches the exception and returns false, and from then on Themes is off for this
        // level.
        Assert.False(Health.Run(Feature.Themes, () => { runs++; throw new InvalidOperationException("boom"); }));
        // While the step is off, Run returns false without calling the action, so runs stays at 1.
        Assert.False(Health.Run(Feature.Themes, () => runs++));
        Assert.Equal(1, runs);
        Assert.False(Health.On(Feature.Themes));
        Assert.True(Health.On(Feature.Valuables));
        // The skip is logged once, with the exception's message.
        Assert.Single(_log, l => l.StartsWith("[Themes] skipped for this level") && l.Contains("boom"));
        // A new level switches the step back on.
        Health.BeginLevel();
        Assert.True(Health.Run(Feature.Themes, () => runs++));

        // Health keeps its switched-off steps in a private static table; it is read here so the
        // test can check it and empty it afterwards.
        var off = (Dictionary<Feature, string>)typeof(Health).GetField("Off", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        try
        {
            // Disable marks Valuables off as if a game field were missing, and Verify then
            // switches off every step that depends on it: Domino, Jackpot, Nest, Pantry and
            // Themes.
            Health.Disable(Feature.Valuables, "field ValuableDirector.totalMaxValue");
            Health.Verify();
            Assert.Equal(new HashSet<Feature> { Feature.Domino, Feature.Jackpot, Feature.Nest, Feature.Pantry, Feature.Themes, Feature.Valuables }, off.Keys.ToHashSet());
            Assert.Contains(_log, l => l.StartsWith("[startup] InterestingLevels: the game changed; Valuables, Themes,"));
        }
        finally
        {
            // Both the table and the startup notice are static, so they are cleared here;
            // otherwise every later test would find these steps off.
            off.Clear();
            typeof(Health).GetField("_notice", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, null);
        }
    }

    [Fact]
    public void A_spawn_spot_is_refused_in_a_doorway_on_another_valuable_or_inside_a_prop()
    {
        Room(0, 0);
        // A second room one grid cell over, 15 units away, so a doorway lies between the two rooms
        // around x = 7.5.
        Room(15, 0, gridX: 1);
        ValuableVolume Spot(float x, float z)
        {
            var v = new GameObject("Spot").AddComponent<ValuableVolume>();
            v.transform.position = new Vector3(x, 0, z);
            return v;
        }
        var wall = new GameObject("Crate");
        wall.AddComponent<BoxCollider>().size = Vector3.one;
        // A unit cube centred at (4, 0.5, 4), standing in for a prop that blocks spawn spots.
        wall.transform.position = new Vector3(4, 0.5f, 4);
        Clutter.BeginLevel();
        // Records a valuable placed at (-3, 0, -3); a spot 0.2 away from it is refused further
        // down.
        Clutter.OnPlaced(new Vector3(-3, 0, -3));

        // Returns "ok" when SpotOk accepts the spot, else the reason it gave.
        string Why(ValuableVolume v) => Clutter.SpotOk(v, 1, out var why) ? "ok" : why;
        Assert.Equal("ok", Why(Spot(3, -3)));
        Assert.Equal("in a doorway", Why(Spot(7.5f, 0.5f)));
        Assert.Equal("on top of another valuable", Why(Spot(-3.2f, -3)));
        Assert.Equal("inside a wall or prop", Why(Spot(4, 4)));
    }

    [Fact]
    public void A_cleared_pile_no_longer_counts_against_its_rooms_limit()
    {
        Room(0, 0);
        // The first three props lie within 0.2 of each other around (-2, -2) and form a pile; the
        // other two stand apart.
        foreach (var (x, z) in new[] { (-2f, -2f), (-2.2f, -2f), (-2f, -2.2f), (3f, 3f), (-4f, 4f) })
        {
            var prop = new GameObject("Prop");
            prop.transform.position = new Vector3(x, 0.3f, z);
            prop.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<PhysGrabObject>();
            prop.AddComponent<NotValuableObject>();
        }
        var limit = Cfg.PropDensityLimit.Value;
        // With a limit of 4, five props go down to three: two are taken from the pile, and the
        // room, now under its limit, loses nothing more.
        Cfg.PropDensityLimit.Value = 4;
        try { Clutter.Cleanup(new GameObject("Level").AddComponent<LevelGenerator>()); }
        finally { Cfg.PropDensityLimit.Value = limit; }
        Assert.Equal(3, UnityEngine.Object.FindObjectsByType<NotValuableObject>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void The_level_check_names_what_a_level_lacks()
    {
        var lg = new GameObject("Level").AddComponent<LevelGenerator>();
        lg.ExtractionAmount = 1;
        Validation.Run(lg);
        // An empty level reports everything it lacks in one line, separated by semicolons.
        Assert.Contains(_log, l => l.StartsWith("[check] level ") && l.Contains("): no truck spawn point; no rooms spawned; no start room; no extraction points."));
        // With a start room and a truck point 40 units away from it, only the navmesh problem and
        // the missing extraction points remain.
        Room(0, 0).StartRoom = true;
        lg.LevelPathTruck = new GameObject("Truck");
        lg.LevelPathTruck.transform.position = new Vector3(0, 0, -40);
        _log.Clear();
        Validation.Run(lg);
        Assert.Contains(_log, l => l.Contains("): truck area not on the navmesh; no extraction points."));
    }
}
