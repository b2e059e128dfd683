using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace InterestingLevels;

// Does every player's legacy level actually contain the map the host picked? Sequence RNG makes the
// layout identical given the same level and seed, but the network can rebuild the same level a second
// time and then consume a different amount of RNG, so two clients can end up with different maps even
// though the panel agreed (the "ghost" failure: a room of mine that your panel doesn't show, or doubled
// outer streets). Each player hashes the positions of the spawned modules and the watcher compares the
// digest with the host's published value: matches are quiet, and a mismatch gets one chat line. A client
// that misses the host's digest is re-checked for a little while, because the digest can arrive after
// the level's first frame. We only warn and log: removing modules is not reliable in a networked level.
internal static class MapChecksum
{
    internal const string RoomKey = "IL.map";     // host -> all: "<levelKey>|<hash>|<count>"
    internal const string CheckKey = "IL.chk";    // player -> all: "<levelKey>|<1/0>|<hash>|<count>"
    internal const string VersionKey = "IL.ver";  // player -> all: mod version, so I can see who's on what

    private static string _pendingKey;
    private static string _pendingHash;
    private static int _pendingCount;
    private static float _pendingUntil;

    private static float _hostReportAt;
    private static string _hostKey;

    // Which level this is (campaign index + level name), so a digest meant for level 2 can't be read on level 3.
    internal static string LevelKey()
    {
        var run = RunManager.instance;
        return (run != null ? run.levelsCompleted : -1) + ":" + (run != null && run.levelCurrent != null ? run.levelCurrent.name : "?");
    }

    internal static string Compute(out int count)
    {
        var keys = new List<string>();
        foreach (var m in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
        {
            if (m == null) continue;
            var p = m.transform.position;
            // The yaw is snapped to quarter turns and masked to 0..3, so 359.6 degrees rounds to 4
            // and becomes 0, the same as 0 degrees.
            var r = Mathf.RoundToInt(m.transform.eulerAngles.y / 90f) & 3;
            // Positions are rounded to half-metre steps, for example x = 12.26 gives 25, so float
            // noise between clients doesn't change the key.
            keys.Add($"{Mathf.RoundToInt(p.x * 2)},{Mathf.RoundToInt(p.y * 2)},{Mathf.RoundToInt(p.z * 2)},{r},{(int)m.type}");
        }
        // Ordinal sort keeps the digest independent of spawn order and of culture-specific string
        // ordering.
        keys.Sort(System.StringComparer.Ordinal);   // same order everywhere, whatever Unity spawned and when
        count = keys.Count;
        ulong h = 14695981039346656037UL;           // FNV-1a over the sorted keys
        // A separator byte is mixed in after each key, so "1,2" followed by "3" hashes differently
        // from "1" followed by "2,3".
        foreach (var k in keys) { for (int i = 0; i < k.Length; i++) { h ^= k[i]; h *= 1099511628211UL; } h ^= (byte)'|'; h *= 1099511628211UL; }
        // Always 16 lowercase hex digits, so host and client strings compare equal exactly when
        // the hashes match.
        return h.ToString("x16");
    }

    // Host, end of level: hash what this client holds and publish it for everyone.
    internal static void HostLevelDone(LevelGenerator lg)
    {
        _hostKey = LevelKey();
        string hash = Compute(out int count);
        if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[checksum] map {hash} ({count} rooms).");
        // The local hash is still computed and logged in single player; it is only published
        // inside a Photon room.
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, _hostKey + "|" + hash + "|" + count } });
        // The host tallies verdicts 40 s after its own level finishes, which is longer than the 30
        // s a client waits for the digest.
        _hostReportAt = Time.realtimeSinceStartup + 40f;   // give the others time to arrive and report
    }

    // Client, end of level: remember what this client holds; the watcher will read the host's digest.
    internal static void ClientLevelDone(LevelGenerator lg)
    {
        string hash = Compute(out int count);
        _pendingKey = LevelKey();
        _pendingHash = hash;
        _pendingCount = count;
        // After 30 s without a matching host digest the client gives up and reports nothing to the
        // host.
        _pendingUntil = Time.realtimeSinceStartup + 30f;
    }

    // Runs once a second from the watcher: picks up the host's digest, compares, reports to the chat.
    internal static void Tick()
    {
        // Leaving the room drops any pending comparison, so a digest from another room is never
        // compared against it.
        if (!PhotonNetwork.InRoom) { _pendingKey = null; return; }

        // Announce the mod version so the host can see who runs which one.
        var lp = PhotonNetwork.LocalPlayer;
        // The version property is only written when it is missing or different, so there is no
        // network traffic every second.
        if (lp != null && (!lp.CustomProperties.TryGetValue(VersionKey, out object myVer) || myVer as string != Plugin.Version))
            lp.SetCustomProperties(new Hashtable { { VersionKey, Plugin.Version } });

        if (_pendingKey != null)   // non-host: waiting for the host's digest of the same level
        {
            if (Time.realtimeSinceStartup > _pendingUntil) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[checksum] the host didn't publish a map checksum (the host may not have the mod)."); _pendingKey = null; }
            else if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object rv) && rv is string rs)
            {
                var parts = rs.Split('|');
                // A digest for a different level key is left alone; the client keeps polling until
                // its own level's digest arrives or time runs out.
                if (parts.Length == 3 && parts[0] == _pendingKey)
                {
                    bool same = parts[1] == _pendingHash;
                    // Publish our verdict so the host can count it.
                    lp?.SetCustomProperties(new Hashtable { { CheckKey, _pendingKey + "|" + (same ? "1" : "0") + "|" + _pendingHash + "|" + _pendingCount } });
                    if (same) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[checksum] map matches the host's."); }
                    else
                    {
                        Plugin.Log.LogWarning($"[checksum] this map differs from the host's (host {parts[1]} with {parts[2]} rooms, here {_pendingHash} with {_pendingCount} rooms). " +
                                              "This comes from the game's networking, not from a different map plan. Rejoining or restarting the level fixes it.");
                        try { SemiFunc.UIFocusText("Map check: your rooms differ from the host's. Rejoin if things look wrong.", Color.white, new Color(1f, 0.5f, 0.3f), 8f); } catch { }
                    }
                    // Clearing the key makes each level report at most once.
                    _pendingKey = null;
                }
            }
        }

        // _hostReportAt is reset to 0 below, so the tally runs once per published level.
        if (_hostKey != null && _hostReportAt > 0f && Time.realtimeSinceStartup > _hostReportAt)   // host: count the verdicts
        {
            _hostReportAt = 0f;
            int same = 0, noMod = 0; var diff = new List<string>(); var otherVersion = new List<string>();
            foreach (var pl in PhotonNetwork.PlayerList)
            {
                if (pl == null || pl.IsLocal) continue;
                // Players without the version property are counted as having no mod and are not
                // asked for a verdict.
                if (!pl.CustomProperties.TryGetValue(VersionKey, out object vo)) { noMod++; continue; }
                if (vo as string != Plugin.Version) otherVersion.Add($"{pl.NickName} {vo}");
                if (!pl.CustomProperties.TryGetValue(CheckKey, out object cv) || !(cv is string cs)) continue;
                var cp = cs.Split('|');
                // Verdicts tagged with an older level key are ignored, so a stale "1" from the
                // last level can't be counted as a match.
                if (cp.Length < 2 || cp[0] != _hostKey) continue;
                if (cp[1] == "1") same++; else diff.Add(pl.NickName);
            }
            if (diff.Count > 0)
            {
                Plugin.Log.LogWarning($"[checksum] {diff.Count} player(s) got different rooms than the host: {string.Join(", ", diff)}. They should rejoin.");
                try { SemiFunc.UIFocusText("Map check: " + string.Join(", ", diff) + " got different rooms. Ask them to rejoin.", Color.white, new Color(1f, 0.5f, 0.3f), 8f); } catch { }
            }
            else if (Cfg.DebugLogging.Value || otherVersion.Count > 0)
                Plugin.Log.LogInfo($"[checksum] {same} player(s) with the mod matched the host's map; {noMod} without it (fine: only the host needs it)" +
                                   (otherVersion.Count > 0 ? "; other versions (harmless): " + string.Join(", ", otherVersion) : "") + ".");
            _hostKey = null;
        }
    }
}

internal sealed class NetWatcher : MonoBehaviour
{
    private float _next;
    /// <summary>
    /// This flag is set before the coroutine starts, so the prewarm is never started twice even
    /// while Catalog.Warm is still false.
    /// </summary>
    private bool _warmStarted;   // the catalog warm-up starts once, at the first menu we see
    internal static void Create()
    {
        var go = new GameObject("InterestingLevels.NetWatcher");
        // HideAndDontSave together with DontDestroyOnLoad keeps the watcher alive through scene
        // loads and out of the hierarchy.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<NetWatcher>();
    }
    private void Update()
    {
        // Everything below is throttled to roughly once a second of real time, so it keeps running
        // while timeScale is 0.
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 1f;
        if (!Cfg.Enabled.Value) return;
        // Catalog warm-up: building the big prefab list takes a while, so do it now, before the
        // first generation needs it. Menu only: no point while someone is already in a level.
        if (!Catalog.Warm && !_warmStarted)
        {
            bool menu = false; try { menu = SemiFunc.MenuLevel() && RunManager.instance != null; } catch { }
            if (menu) { _warmStarted = true; StartCoroutine(Catalog.Prewarm()); }
        }
        // Each subsystem gets its own try block, so an exception in one still lets the later ticks
        // run.
        try { Escalation.Tick(); } catch (Exception e) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[crazy] " + e.Message); }
        try { NestKeeper.Tick(); } catch (Exception e) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[crazy] " + e.Message); }
        try { Tuning.Tick(); } catch (Exception e) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[tuning] " + e.Message); }
        try { Announce.Tick(); } catch (Exception e) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[announce] " + e.Message); }
        // The checksum tick is skipped entirely when that feature isn't patchable.
        if (!Health.Patchable(Feature.Checksum)) return;
        try { MapChecksum.Tick(); } catch (Exception e) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[checksum] " + e.Message); }
    }
}
