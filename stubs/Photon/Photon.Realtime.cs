// Stand-in for Photon Realtime (Photon.Realtime): the room, its players and the one client that
// receives every event from the other players through LoadBalancingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public static class EventCode
    {
        public const byte Join = 255;
        public const byte Leave = 254;
        public const byte PropertiesChanged = 253;
    }

    public static class ParameterCode
    {
        public const byte MasterClientId = 203;
        public const byte IsInactive = 233;
        public const byte PlayerProperties = 249;
        public const byte Properties = 251;
        public const byte TargetActorNr = 253;
    }

    /// <summary>Keys of a room's and a player's own (not custom) properties.</summary>
    internal static class WellKnownKeys
    {
        public const byte MasterClientId = 248;
        public const byte UserId = 253;
        public const byte PlayerName = 255;
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        /// <summary>When set, the event goes to these actors only and Receivers is ignored.</summary>
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        /// <summary>Left the room but may come back; still listed.</summary>
        public bool IsInactive { get; internal set; }
        public string NickName { get; set; } = string.Empty;
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => PhotonNetwork.CurrentRoom is { } room && room.MasterClientId == ActorNumber;

        /// <summary>
        /// Merges the values in (null removes a key). In a room the change goes to everyone and
        /// comes back to this client as a properties event; outside one it is kept locally.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (PhotonNetwork.InRoom) return PhotonNetwork.SendProperties(ActorNumber, propertiesToSet);
            if (!IsLocal) return false;
            Room.Merge(CustomProperties, propertiesToSet);
            return true;
        }
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }

        /// <summary>The last actor number handed out here; each join gets a new one, as in Photon.</summary>
        internal int LastActor;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>Merges the values in for everyone; the change comes back as a properties event.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SendProperties(0, propertiesToSet);

        /// <summary>Copies the custom (string) keys of changed into properties; a null value removes the key.</summary>
        internal static Hashtable Merge(Hashtable properties, Hashtable changed)
        {
            var custom = new Hashtable();
            foreach (KeyValuePair<object, object> entry in changed)
            {
                if (entry.Key is not string) continue;
                custom[entry.Key] = entry.Value;
                if (entry.Value == null) properties.Remove(entry.Key);
                else properties[entry.Key] = entry.Value;
            }
            return custom;
        }
    }

    /// <summary>
    /// The one client: its room, its player and its callback targets. Everything the other
    /// players do reaches it through OnEvent, as the server sends it.
    /// </summary>
    public class LoadBalancingClient
    {
        public Room CurrentRoom { get; internal set; }
        public Player LocalPlayer { get; } = new Player(-1, true);

        internal readonly List<object> CallbackTargets = new List<object>();

        /// <summary>
        /// Handles one event from the server: a player joining (255) or leaving (254), changed
        /// properties (253, a master switch among them), an RPC (200) or a custom code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(EventData photonEvent)
        {
            if (CurrentRoom is not { } room) return;
            switch (photonEvent.Code)
            {
                case EventCode.Join:
                    Joined(room, photonEvent);
                    break;
                case EventCode.Leave:
                    Left(room, photonEvent);
                    break;
                case EventCode.PropertiesChanged:
                    PropertiesChanged(room, photonEvent);
                    break;
                case PhotonNetwork.RpcEvent:
                    PhotonNetwork.ExecuteRpc(photonEvent.CustomData as Hashtable, room.GetPlayer(photonEvent.Sender));
                    break;
                default:
                    Call<IOnEventCallback>(target => target.OnEvent(photonEvent));
                    break;
            }
        }

        private void Joined(Room room, EventData photonEvent)
        {
            int actor = photonEvent.Sender;
            if (room.GetPlayer(actor) is not { } player)
            {
                player = new Player(actor, false);
                room.Players[actor] = player;
            }
            else if (!player.IsInactive) return;
            player.IsInactive = false;
            if (photonEvent[ParameterCode.PlayerProperties] is Hashtable properties)
            {
                if (properties[WellKnownKeys.PlayerName] is string name) player.NickName = name;
                if (properties[WellKnownKeys.UserId] is string id) player.UserId = id;
                Room.Merge(player.CustomProperties, properties);
            }
            Call<MonoBehaviourPunCallbacks>(target => target.OnPlayerEnteredRoom(player));
        }

        private void Left(Room room, EventData photonEvent)
        {
            if (room.GetPlayer(photonEvent.Sender) is not { } player) return;
            if (photonEvent[ParameterCode.IsInactive] is true) player.IsInactive = true;
            else room.Players.Remove(player.ActorNumber);
            bool switched = player.ActorNumber == room.MasterClientId;
            if (switched)
            {
                // The server names the new master client; without that, the lowest active actor.
                room.MasterClientId = photonEvent[ParameterCode.MasterClientId] as int? ?? room.Players.Values
                    .Where(p => !p.IsInactive).Select(p => p.ActorNumber).DefaultIfEmpty(0).Min();
            }
            Call<MonoBehaviourPunCallbacks>(target => target.OnPlayerLeftRoom(player));
            if (switched) MasterSwitched(room);
        }

        private void PropertiesChanged(Room room, EventData photonEvent)
        {
            if (photonEvent[ParameterCode.Properties] is not Hashtable changed) return;
            int target = photonEvent[ParameterCode.TargetActorNr] as int? ?? 0;
            if (target != 0)
            {
                if (room.GetPlayer(target) is not { } player) return;
                Hashtable custom = Room.Merge(player.CustomProperties, changed);
                Call<MonoBehaviourPunCallbacks>(callbacks => callbacks.OnPlayerPropertiesUpdate(player, custom));
                return;
            }
            bool switched = changed[WellKnownKeys.MasterClientId] is int master && master != room.MasterClientId;
            if (switched) room.MasterClientId = (int)changed[WellKnownKeys.MasterClientId];
            Hashtable roomCustom = Room.Merge(room.CustomProperties, changed);
            if (roomCustom.Count > 0 || !changed.ContainsKey(WellKnownKeys.MasterClientId))
                Call<MonoBehaviourPunCallbacks>(callbacks => callbacks.OnRoomPropertiesUpdate(roomCustom));
            if (switched) MasterSwitched(room);
        }

        private void MasterSwitched(Room room)
        {
            Player master = room.GetPlayer(room.MasterClientId);
            Call<MonoBehaviourPunCallbacks>(target => target.OnMasterClientSwitched(master));
        }

        /// <summary>Calls every registered target of type T, over a copy so targets may come and go.</summary>
        internal void Call<T>(Action<T> call)
        {
            foreach (object target in CallbackTargets.ToArray())
                if (target is T typed) call(typed);
        }
    }
}
