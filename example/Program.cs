// The host's part: sets BepInEx's config folder, loads the plugin the way BepInEx does, and has the
// stand-in game play a run of levels.
// Usage: dotnet run --project example -- [--levels N] [--config DIR] [--data FILE] [--players N] [--client] [--seed N]
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;

int levels = 3, players = 1, seed = 1;
bool client = false;
string config = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"), data = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--levels": levels = int.Parse(args[++i]); break;
        case "--config": config = args[++i]; break;
        case "--data": data = args[++i]; break;
        case "--players": players = int.Parse(args[++i]); break;
        case "--seed": seed = int.Parse(args[++i]); break;
        case "--client": client = true; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

Paths.ConfigPath = Path.GetFullPath(config);
if (players > 1 || client) PhotonNetwork.JoinRoom("example", players, client);
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "InterestingLevels.dll"));
Chainloader.Load(plugin);
if (client)
{
    // The host is another machine running this mod: once it holds the built level, its copy of the
    // mod publishes the map digest in the room (MapChecksum.HostLevelDone); here that copy is the same one.
    var checksum = plugin.GetType("InterestingLevels.MapChecksum");
    Game.LevelBuilt += () =>
    {
        var count = new object[] { 0 };
        var hash = checksum.GetMethod("Compute", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, count);
        var key = checksum.GetMethod("LevelKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "IL.map", $"{key}|{hash}|{count[0]}" } });
    };
}
var run = Game.Start(GameData.Load(data), seed);
for (int i = 0; i < levels && run.levels.Count > 0; i++)
    Game.PlayLevel(run.levels[i % run.levels.Count]);
Game.Leave();
return 0;
