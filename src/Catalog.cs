#pragma warning disable 1591   // documentation not needed within Interesting Levels
using System.Linq;
using UnityEngine;

namespace InterestingLevels;

/// <summary>What is known about one valuable.</summary>
internal sealed class CatalogEntry
{
    public string Key = "";
    public string Name = "";
    public string Source = "vanilla";          // who gets the blame if the valuable is broken
    public int Size = -1;
    public readonly System.Collections.Generic.HashSet<string> Levels = new System.Collections.Generic.HashSet<string>();
    public bool Checked;
    public bool Broken;
    public string Reason = "";
    public float ValueMin, ValueMax;
    public float Fragility, Durability;
    public bool Explosive;

    public float AvgValue => (ValueMin + ValueMax) * 0.5f;
}

/// <summary>
/// Which valuables the levels can use, where they come from and how big they are.
/// Discovered level by level (each has its own lists) and logged as a table.
/// </summary>
internal static class Catalog
{
    /// <summary>
    /// Entries are keyed by KeyOf, so two PrefabRefs with the same path share one entry and an
    /// empty key gathers every ref that has no path.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, CatalogEntry> Entries
        = new System.Collections.Generic.Dictionary<string, CatalogEntry>();
    // Results are also keyed by reference.
    private static readonly System.Collections.Generic.Dictionary<PrefabRef, CatalogEntry> ByRef
        = new System.Collections.Generic.Dictionary<PrefabRef, CatalogEntry>();
    /// <summary>
    /// The limits are in metres, one per size index in SizeNames order; Check allows up to twice
    /// the value, e.g. 1.2 m becomes 2.4 m for Tiny.
    /// </summary>
    private static readonly float[] MaxSide = { 1.2f, 1.6f, 2.6f, 3.6f, 5.5f, 5f, 8f };
    internal static readonly string[] SizeLabels = { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "Very Tall" };
    private static readonly string[] ExplosiveWords = { "explosive", "explosion", "bomb", "dynamite", "tnt", "grenade",
        "landmine", "tripmine", "nitro", "detonat" };
    private static bool _summaryLogged;
    private static System.Collections.Generic.Dictionary<string, string> _bundleOf;     // prefab name -> bundle
    /// <summary>
    /// This guard stops a second Prewarm from starting while the first one is still stepping
    /// through frames.
    /// </summary>
    private static bool _warming;                                                       // a menu prewarm is running
    private static System.Collections.Generic.HashSet<PrefabRef> _repoLib;              // valuables REPOLib adds

    internal static string KeyOf(PrefabRef r)
    {
        // The resource path is preferred and the prefab name is the fallback; a ref that has
        // neither gets the empty key.
        if (r == null) return "";
        string k = null;
        try { k = r.ResourcePath; } catch { }
        if (string.IsNullOrEmpty(k)) { try { k = r.PrefabName; } catch { } }
        return k ?? "";
    }

    /// <summary>Every level the game knows about: the track listing plus the one being played.</summary>
    private static System.Collections.Generic.List<Level> AllLevels()
    {
        var levels = new System.Collections.Generic.List<Level>();
        if (RunManager.instance != null)
        {
            if (RunManager.instance.levels != null)
                levels.AddRange(RunManager.instance.levels.Where(l => l != null));
            if (RunManager.instance.levelCurrent != null && !levels.Contains(RunManager.instance.levelCurrent))
                levels.Add(RunManager.instance.levelCurrent);
        }
        return levels;
    }

    /// <summary>Look at one level's valuable lists: remember which levels use which valuables, collecting new valuables into `added`.</summary>
    private static void AddLevel(Level level, System.Collections.Generic.List<CatalogEntry> added)
    {
        foreach (var pre in Acc.Presets(level))
        {
            // 7 is the number of sizes in Acc.SizeNames, so it must change together with that
            // array.
            for (int size = 0; size < 7; size++)
            {
                var list = Acc.PresetList(pre, size);
                if (list == null) continue;
                foreach (var r in list)
                {
                    if (r == null) continue;
                    var e = Get(r, size, out bool isNew);
                    // Levels is a set, so scanning the same level again does not add duplicate
                    // names.
                    e.Levels.Add(level.name);
                    // Only the call that creates an entry reports it, so Refresh logs each
                    // valuable once under "new".
                    if (isNew) added?.Add(e);
                }
            }
        }
    }

    /// <summary>True once the catalog has been filled ahead of time (from the menu).</summary>
    internal static bool Warm { get; private set; }

    /// <summary>
    /// Fill the catalog while the main menu is showing, spread over frames.
    /// The first run then starts warm.
    /// </summary>
    internal static System.Collections.IEnumerator Prewarm()
    {
        if (Warm || _warming) yield break;
        _warming = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (_bundleOf == null)
        {
            // Index the loaded bundles one per frame.
            var index = new System.Collections.Generic.Dictionary<string, string>();
            AssetBundle[] bundles;
            try { bundles = AssetBundle.GetAllLoadedAssetBundles().ToArray(); }
            catch { bundles = new AssetBundle[0]; }
            foreach (var bundle in bundles)
            {
                try { IndexBundle(bundle, index); } catch { }
                yield return null;
            }
            // This re-check keeps an index built by IndexBundles from Get while this coroutine was
            // paused at a yield.
            if (_bundleOf == null) _bundleOf = index;
        }
        foreach (var level in AllLevels())
        {
            // One broken level does not stop the prewarm; that level is scanned again at the next
            // Refresh.
            try { AddLevel(level, null); }
            catch { }
            yield return null;
        }
        // Warm becomes true only when the loop ends, so a prewarm stopped partway leaves _warming
        // stuck at true and never sets Warm.
        Warm = true;
        _warming = false;
        Plugin.Log.LogInfo($"[catalog] prepared in the menu: {Entries.Count} valuables ({sw.Elapsed.TotalMilliseconds:0} ms spread over frames).");
    }

    /// <summary>
    /// Scan the levels: the first time the whole catalog is logged, after that only new valuables.
    /// </summary>
    internal static void Refresh()
    {
        var added = new System.Collections.Generic.List<CatalogEntry>();
        foreach (var level in AllLevels()) AddLevel(level, added);

        if (!_summaryLogged)
        {
            _summaryLogged = true;
            // The first summary lists every entry, including those added during the prewarm,
            // because prewarm passes null for added.
            LogTable("[catalog] valuables found", Entries.Values.ToList());
        }
        else if (added.Count > 0)
            LogTable("[catalog] new valuables", added);
    }

    /// <summary>
    /// A size of -1 leaves the size unknown until a level list supplies it.
    /// </summary>
    internal static CatalogEntry Get(PrefabRef r) => Get(r, -1, out _);

    private static CatalogEntry Get(PrefabRef r, int size, out bool isNew)
    {
        isNew = false;
        // The lookup by reference comes first, so a ref seen before skips KeyOf and SourceOf; an
        // unknown size is still filled in.
        if (ByRef.TryGetValue(r, out var byRef)) { if (byRef.Size < 0) byRef.Size = size; return byRef; }
        var key = KeyOf(r);
        if (!Entries.TryGetValue(key, out var e))
        {
            isNew = true;
            e = new CatalogEntry { Key = key, Size = size };
            try { e.Name = r.PrefabName ?? key; } catch { e.Name = key; }
            e.Source = SourceOf(r, e.Name);
            // An empty key or an invalid ref is flagged broken and checked right away, so Check
            // never tries to load it.
            if (string.IsNullOrEmpty(key) || !SafeIsValid(r))
            {
                e.Broken = true; e.Checked = true; e.Reason = "no prefab path";
            }
            Entries[key] = e;
        }
        // The first known size wins; later lists that disagree do not overwrite it.
        if (e.Size < 0 && size >= 0) e.Size = size;
        ByRef[r] = e;
        return e;
    }

    private static bool SafeIsValid(PrefabRef r)
    {
        try { return r.IsValid(); } catch { return false; }
    }

    /// <summary>
    /// Who gets the blame in the log: the bundle the prefab came from, else a bundle
    /// that lists it by name, else plain game content.
    /// </summary>
    private static string SourceOf(PrefabRef r, string name)
    {
        try
        {
            var bundle = r.Bundle;
            if (bundle != null) return Clean(bundle.name);
        }
        catch { }
        var n = (name ?? "").ToLowerInvariant();
        var path = KeyOf(r);
        // For a path like "Valuables/Foo", the part after the prefix is lowercased to match the
        // bare names built by IndexBundle.
        if (path.StartsWith("Valuables/", System.StringComparison.OrdinalIgnoreCase))
            n = path.Substring("Valuables/".Length).ToLowerInvariant();
        if (_bundleOf == null) IndexBundles();
        // Bundle asset names come from GetAllAssetNames, which Unity returns in lowercase, so the
        // lookup key is lowercased as well.
        if (_bundleOf.TryGetValue(n, out var fromBundle)) return fromBundle;
        if (IsRepoLibRegistered(r)) return "REPOLib (mod unknown)";
        return "vanilla";
    }

    private static void IndexBundles()
    {
        var map = new System.Collections.Generic.Dictionary<string, string>();
        try
        {
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) IndexBundle(b, map);
        }
        catch (System.Exception e) { Plugin.Log.LogInfo($"[catalog] could not index asset bundles: {e.Message}"); }
        _bundleOf = map;
    }

    private static void IndexBundle(AssetBundle b, System.Collections.Generic.Dictionary<string, string> index)
    {
        if (b == null || b.isStreamedSceneAssetBundle) return;
        string[] names;
        try { names = b.GetAllAssetNames(); } catch { return; }
        foreach (var an in names)
        {
            // This compares case-sensitively, and that works because Unity returns asset names in
            // lowercase.
            if (!an.EndsWith(".prefab")) continue;
            int slash = an.LastIndexOf('/');
            // The directory and the ".prefab" suffix are removed, e.g. "assets/x/gem.prefab"
            // becomes "gem".
            var bare = an.Substring(slash + 1, an.Length - slash - 1 - ".prefab".Length);
            // When two bundles hold the same bare name, the bundle indexed first keeps it.
            if (!index.ContainsKey(bare)) index[bare] = Clean(b.name);
        }
    }

    /// <summary>Strip a bundle extension: "spaceship.repoasset" -> "spaceship".</summary>
    private static string Clean(string bundle)
    {
        if (string.IsNullOrEmpty(bundle)) return "mod";
        int dot = bundle.LastIndexOf('.');
        // dot > 0 keeps a name that starts with a dot, such as ".x", unchanged.
        return dot > 0 ? bundle.Substring(0, dot) : bundle;
    }

    private static bool IsRepoLibRegistered(PrefabRef r)
    {
        // The REPOLib list is read once and cached, so valuables registered after the first lookup
        // are not seen.
        if (_repoLib == null)
        {
            _repoLib = new System.Collections.Generic.HashSet<PrefabRef>();
            try
            {
                var t = HarmonyLib.AccessTools.TypeByName("REPOLib.Modules.Valuables");
                var p = t != null ? HarmonyLib.AccessTools.Property(t, "RegisteredValuables") : null;
                if (p?.GetValue(null) is System.Collections.IEnumerable all)
                    foreach (var prefab in all) if (prefab is PrefabRef pr) _repoLib.Add(pr);
            }
            catch { }
        }
        return _repoLib.Contains(r);
    }

    /// <summary>Load the prefab and read everything from it. Fills in the entry and flags anything unusable with a reason.</summary>
    internal static void Check(PrefabRef r, CatalogEntry e, int listSize)
    {
        // Checked is set before the work starts, so a valuable that fails is never loaded again
        // and stays broken.
        if (e.Checked) return;
        e.Checked = true;
        try
        {
            GameObject prefab = null;
            try { prefab = r.Prefab; }
            catch (System.Exception ex) { e.Reason = "prefab failed to load (" + ex.Message + ")"; }
            // A load exception has already written its message into Reason, which is reused here;
            // otherwise the reason is "prefab missing".
            if (prefab == null) { Break(e, e.Reason.Length > 0 ? e.Reason : "prefab missing"); return; }

            var vo = prefab.GetComponent<ValuableObject>();
            if (vo == null) { Break(e, "no ValuableObject on the prefab"); return; }
            if (vo.valuePreset == null) { Break(e, "no value preset"); return; }

            e.ValueMin = vo.valuePreset.valueMin;
            e.ValueMax = vo.valuePreset.valueMax;
            // NaN fails every comparison, so it is tested on its own; a zero maximum, a negative
            // minimum or a reversed range is also broken.
            if (float.IsNaN(e.ValueMin) || float.IsNaN(e.ValueMax) || e.ValueMax <= 0f || e.ValueMin < 0f || e.ValueMin > e.ValueMax)
            {
                Break(e, $"bad value range {e.ValueMin}-{e.ValueMax}");
                return;
            }
            if (vo.durabilityPreset != null)
            {
                e.Fragility = vo.durabilityPreset.fragility;
                e.Durability = vo.durabilityPreset.durability;
            }
            int actual = Acc.SizeIndex(vo.volumeType);
            if (actual < 0) { Break(e, "invalid size type " + (int)vo.volumeType); return; }

            float maxSide = BiggestSide(prefab);
            // The size of the list that holds the valuable decides the limit, because that is the
            // spot it will be placed in; its own size is used only when there is no list.
            int cell = listSize >= 0 ? listSize : actual;
            // The 2x margin lets a valuable be somewhat larger than the nominal spot before it is
            // rejected.
            if (maxSide > MaxSide[cell] * 2f)
            {
                Break(e, $"{maxSide:0.0} m across, far too big for a {SizeLabels[cell]} spot");
                return;
            }
            e.Explosive = IsExplosive(prefab, e.Name);

            // A size mismatch alone does not break the valuable; it is only noted when debug
            // logging is on.
            if (listSize >= 0 && actual != listSize && Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[catalog] note: {e.Name} is listed as {SizeLabels[listSize]} but its own size is {SizeLabels[actual]}.");
        }
        catch (System.Exception ex) { Break(e, "check failed: " + ex.Message); }
    }

    /// <summary>Does this valuable explode (by its name, or by an explosive component on the prefab)?</summary>
    private static bool IsExplosive(GameObject prefab, string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        foreach (var w in ExplosiveWords) if (n.Contains(w)) return true;
        try
        {
            foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                var cn = mb.GetType().Name.ToLowerInvariant();
                // These are substring tests on type names, so any component whose name contains
                // "explo" counts, even one that is not an explosive.
                if (cn.Contains("explo") || cn.Contains("bomb") || cn.Contains("dynamite")) return true;
            }
        }
        catch { }
        return false;
    }

    private static void Break(CatalogEntry e, string reason)
    {
        e.Broken = true;
        e.Reason = reason;
        Plugin.Log.LogWarning($"[catalog] skipping valuable '{e.Name}' ({e.Source}): {reason}.");
    }

    /// <summary>How big is it really? The widest side across its solid colliders, in world scale.</summary>
    private static float BiggestSide(GameObject prefab)
    {
        float max = 0f;
        foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || c.isTrigger) continue;          // grab sensors do not count as bulk
            Vector3 s;
            // Only box, sphere, capsule and mesh colliders are measured; any other collider type
            // adds nothing to the size.
            if (c is BoxCollider bx) s = bx.size;
            else if (c is SphereCollider sp) s = Vector3.one * sp.radius * 2f;
            else if (c is CapsuleCollider cap) s = new Vector3(cap.radius * 2f, cap.height, cap.radius * 2f);
            else if (c is MeshCollider mc) s = mc.sharedMesh != null ? mc.sharedMesh.bounds.size : Vector3.zero;
            else continue;
            // lossyScale can be negative on mirrored objects, which is why Abs is taken below.
            var world = Vector3.Scale(s, c.transform.lossyScale);
            max = UnityEngine.Mathf.Max(max, UnityEngine.Mathf.Abs(world.x), UnityEngine.Mathf.Abs(world.y), UnityEngine.Mathf.Abs(world.z));
        }
        return max;
    }

    /// <summary>
    /// One log section: totals per source and size, then the table (also written to a file
    /// for easy reading). The indented table lines are left out of the log.
    /// </summary>
    private static void LogTable(string title, System.Collections.Generic.List<CatalogEntry> list)
    {
        var groups = list.GroupBy(x => x.Source)
            .OrderBy(grp => grp.Key == "vanilla" ? "" : grp.Key).ToList();   // game content first, then by source name
        var sb = new System.Text.StringBuilder();
        sb.Append(title).Append(": ").Append(list.Count).Append(" from ").Append(groups.Count).Append(" source(s)\n");
        foreach (var grp in groups)
        {
            var counts = new int[7];
            // Entries with an unknown size (-1) count toward the group total but not toward any
            // size column.
            foreach (var x in grp) if (x.Size >= 0 && x.Size < 7) counts[x.Size]++;
            sb.Append("  ").Append(grp.Key).Append(": ").Append(grp.Count()).Append(" (");
            for (int i = 0; i < 7; i++) { if (i > 0) sb.Append(", "); sb.Append(SizeLabels[i]).Append(' ').Append(counts[i]); }
            sb.Append(")\n");
            foreach (var x in grp.OrderBy(z => z.Size).ThenBy(z => z.Name))
                sb.Append("    ").Append(x.Size >= 0 ? SizeLabels[x.Size] : "?").Append(" | ").Append(x.Name)
                  .Append(" | levels: ").Append(string.Join(", ", x.Levels.OrderBy(lv => lv)))
                  .Append(x.Broken ? " | BROKEN: " + x.Reason : "").Append('\n');
        }
        sb.Append("  (value ranges and fragility are filled in as each level loads its valuables)");
        var text = sb.ToString();
        // The detail lines have a four-space indent; the source totals have two spaces and stay in
        // the log.
        var shown = string.Join("\n", text.Split('\n').Where(l => !l.StartsWith("    ")));
        var path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "InterestingLevels.catalog.txt");
        Plugin.Log.LogInfo(shown + "\n  (full list: " + path + ")");
        // The file is written on a pool thread so disk work does not stall the frame; a write
        // failure is ignored and the log still names the path.
        System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { System.IO.File.WriteAllText(path, text); } catch { } });
    }
}
