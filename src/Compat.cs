using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace InterestingLevels;

/// <summary>
/// Detecting other mods that hook the game's tile layout.
/// </summary>
internal static class Compat
{
	/// <summary>
	/// True if anything other than this mod patches TileGeneration (the method
	/// that builds a level, including through its iterator's MoveNext). The
	/// owner list is in the log.
	/// </summary>
	internal static bool OtherModsPatchTileLayout()
	{
		var owners = new HashSet<string>();
		var tileGeneration = AccessTools.Method(typeof(LevelGenerator), "TileGeneration");
		Collect(tileGeneration, owners);
		// A hook inside the iterator lands on the compiler-made MoveNext, not on TileGeneration
		// itself, so both must be checked.
		if (tileGeneration is not null) Collect(AccessTools.EnumeratorMoveNext(tileGeneration), owners);
		// This mod's own Harmony id is dropped so that only other mods count; any other owner
		// makes this return true.
		owners.Remove(Plugin.Guid);
		if (owners.Count > 0)
			Plugin.Log.LogInfo("[compat] other mods also patch the tile layout (the game's layout is kept unless you turn off " +
				"\"Stand down for other layout mods\"): " + string.Join(", ", owners));
		return owners.Count > 0;
	}

	private static void Collect(MethodBase? m, HashSet<string> owners)
	{
		if (m is null) return;
		var p = Harmony.GetPatchInfo(m);
		if (p is null) return;
		// A set keeps each owner once even when it adds several kinds of patch.
		foreach (var pre in p.Prefixes) owners.Add(pre.owner);
		foreach (var pre in p.Postfixes) owners.Add(pre.owner);
		foreach (var pre in p.Transpilers) owners.Add(pre.owner);
		foreach (var pre in p.Finalizers) owners.Add(pre.owner);
	}
}
