// Stand-in for the Photon network service client: one process is one client. The Host* calls are the
// service's side: the example or a test puts this client in a room and acts as the other players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        private static int lastUsedViewSubIdStatic;
        private static readonly Dictionary<int, int> lastUsedViewSubId = new Dictionary<int, int>();

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player") { IsLocal = true };
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>The events this client raised for others, in order; the service's side reads them.</summary>
        public static readonly List<(byte code, object content, RaiseEventOptions options)> SentEvents =
            new List<(byte, object, RaiseEventOptions)>();

        /// <summary>The game's network prefabs by name, as its resources hold them; the game (a test or the example) fills it.</summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static Player[] PlayerListOthers => CurrentRoom?.Players.Values.Where(p => !p.IsLocal).ToArray() ?? new Player[0];

        /// <summary>
        /// A room object (owner 0) gets the next free ID after the last one used, from 1 to MAX_VIEW_IDS - 1,
        /// wrapping; a player's object gets ownerId * MAX_VIEW_IDS plus that player's next free number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AllocateViewID(int ownerId)
        {
            int last = ownerId == 0 ? lastUsedViewSubIdStatic : lastUsedViewSubId.TryGetValue(ownerId, out int l) ? l : 0;
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                int sub = (last + i) % MAX_VIEW_IDS;
                if (sub == 0) continue;
                int id = ownerId * MAX_VIEW_IDS + sub;
                if (GetPhotonView(id) != null) continue;
                if (ownerId == 0) lastUsedViewSubIdStatic = sub;
                else lastUsedViewSubId[ownerId] = sub;
                return id;
            }
            throw new Exception($"AllocateViewID() failed: no free view ID for owner {ownerId}");
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            SentEvents.Add((eventCode, eventContent, raiseEventOptions));
            return true;
        }

        /// <summary>A copy of the loaded prefab of that name, made active at the position.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject copy = UnityEngine.Object.Instantiate(Prefabs[prefabName], position, rotation);
            copy.name = prefabName;
            copy.SetActive(true);
            return copy;
        }

        /// <summary>The service's side: an event from another player reaches this client.</summary>
        public static void HostReceiveEvent(byte code, object content, int sender) =>
            NetworkingClient.OnEvent(new EventData { Code = code, CustomData = content, Sender = sender });

        public static PhotonView GetPhotonView(int viewID) =>
            Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        /// <summary>
        /// The service's side: this client joins a room with the room's properties and the other players given; the
        /// first other player is the master unless this client is.
        /// </summary>
        public static void HostJoinRoom(string name, bool asMaster, Player[] others = null, Hashtable roomProperties = null)
        {
            others ??= new Player[0];
            CurrentRoom = new Room(name);
            foreach (var property in roomProperties ?? new Hashtable()) CurrentRoom.CustomProperties[property.Key] = property.Value;
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            foreach (Player p in others) CurrentRoom.Players[p.ActorNumber] = p;
            CurrentRoom.MasterClientId = asMaster || others.Length == 0 ? LocalPlayer.ActorNumber : others[0].ActorNumber;
            Callbacks(c => c.OnJoinedRoom());
        }

        /// <summary>The service's side: another player enters this client's room.</summary>
        public static void HostPlayerEnters(Player player)
        {
            CurrentRoom.Players[player.ActorNumber] = player;
            Callbacks(c => c.OnPlayerEnteredRoom(player));
        }

        /// <summary>The service's side: another player leaves this client's room.</summary>
        public static void HostPlayerLeaves(Player player)
        {
            CurrentRoom.Players.Remove(player.ActorNumber);
            Callbacks(c => c.OnPlayerLeftRoom(player));
        }

        /// <summary>The service's side: the room gets a new master.</summary>
        public static void HostSwitchMaster(Player master)
        {
            CurrentRoom.MasterClientId = master.ActorNumber;
            Callbacks(c => c.OnMasterClientSwitched(master));
        }

        /// <summary>The service's side: this client leaves its room.</summary>
        public static void HostLeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer.CustomProperties.Clear();
            Callbacks(c => c.OnLeftRoom());
        }

        internal static void Callbacks(Action<MonoBehaviourPunCallbacks> callback)
        {
            foreach (MonoBehaviourPunCallbacks c in UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviourPunCallbacks)).Cast<MonoBehaviourPunCallbacks>().ToList())
                callback(c);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; internal set; }
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Sets the properties; the service's echo calls OnPlayerPropertiesUpdate on every client.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var property in propertiesToSet) CustomProperties[property.Key] = property.Value;
            Pun.PhotonNetwork.Callbacks(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void OnEvent(EventData data) => EventReceived?.Invoke(data);
    }

    public enum ReceiverGroup { MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Room
    {
        internal Room(string name) => Name = name;

        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        internal Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        internal int MasterClientId { get; set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player p) ? p : null;

        /// <summary>Sets the properties; the service's echo calls OnRoomPropertiesUpdate on every client.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var property in propertiesToSet) CustomProperties[property.Key] = property.Value;
            Pun.PhotonNetwork.Callbacks(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    /// <summary>The service's property table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}
