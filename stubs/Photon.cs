// Stand-in for Photon PUN 2 and Realtime: a room, its players and their custom properties, all in
// this process's memory. Players other than the local one are only entries in the room: they set
// no properties of their own, as players without the mod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new bool TryGetValue(object key, out object value) => base.TryGetValue(key, out value);
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public string NickName { get; set; }
        public int ActorNumber { get; set; }
        public bool IsLocal => ReferenceEquals(this, Pun.PhotonNetwork.LocalPlayer);
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room
    {
        public string Name { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public readonly List<Player> Players = new List<Player>();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient }

    public struct PhotonMessageInfo { }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player { NickName = "Player", ActorNumber = 1 };
        public static Player MasterClient { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => !InRoom || ReferenceEquals(MasterClient, LocalPlayer);
        public static Player[] PlayerList => CurrentRoom?.Players.ToArray() ?? new Player[0];

        /// <summary>Puts the local player in a room with others; the first player is the host.</summary>
        public static void JoinRoom(string name, int players, bool localIsClient)
        {
            CurrentRoom = new Room { Name = name };
            for (int i = 1; i <= Math.Max(players, localIsClient ? 2 : 1); i++)
                CurrentRoom.Players.Add(new Player { NickName = "Player" + i, ActorNumber = i });
            MasterClient = CurrentRoom.Players[0];
            LocalPlayer = localIsClient ? CurrentRoom.Players[1] : CurrentRoom.Players[0];
        }

        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    }

    /// <summary>Sends a call to the components of its game object; every client here is this process.</summary>
    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var c in gameObject.GetComponents())
            {
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                var args = parameters.ToList();
                if (m.GetParameters().Length == args.Count + 1) args.Add(default(PhotonMessageInfo));
                m.Invoke(c, args.ToArray());
            }
        }
    }
}
