// Stand-in-only API for the Photon stand-in (not part of PUN): what the host and the tests use to
// join a room, play the other players' part and read what this client sent. The other players'
// doings are built as the server's events and fed through LoadBalancingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Pun
{
    // Imported inside the namespace, so that Player is Photon's and not the game's global Player.
    using Photon.Realtime;

    public static class StandIn
    {
        /// <summary>One thing sent to the other players: the event as they receive it, and to whom.</summary>
        public sealed record Sending(EventData Event, RaiseEventOptions Options, SendOptions SendOptions);

        /// <summary>Everything this client sent to others (events, RPCs, property changes), oldest first.</summary>
        public static List<Sending> Sent { get; } = new List<Sending>();

        /// <summary>The room joined next; players added outside a room wait in it.</summary>
        private static Room waiting;

        private static LoadBalancingClient Client => PhotonNetwork.NetworkingClient;

        /// <summary>
        /// Joins a room holding the players added so far (the lowest of them the master client)
        /// or, with none, a new room this client leads. Then OnJoinedRoom runs. Without a user
        /// id the local player gets a new one, as Photon hands out.
        /// </summary>
        public static Room JoinRoom(string nickName = null, string userId = null, Hashtable roomProperties = null)
        {
            if (PhotonNetwork.InRoom) return PhotonNetwork.CurrentRoom;
            Room room = waiting ?? new Room();
            waiting = null;
            if (roomProperties != null) Room.Merge(room.CustomProperties, roomProperties);
            Player local = Client.LocalPlayer;
            if (nickName != null) local.NickName = nickName;
            local.UserId = userId ?? local.UserId ?? Guid.NewGuid().ToString();
            local.ActorNumber = NextActor(room);
            room.MasterClientId = room.Players.Count > 0 ? room.Players.Keys.Min() : local.ActorNumber;
            room.Players[local.ActorNumber] = local;
            Client.CurrentRoom = room;
            Client.Call<MonoBehaviourPunCallbacks>(target => target.OnJoinedRoom());
            return room;
        }

        /// <summary>Leaves the room; OnLeftRoom runs.</summary>
        public static void LeaveRoom()
        {
            if (!PhotonNetwork.InRoom) return;
            Client.CurrentRoom = null;
            Client.LocalPlayer.ActorNumber = -1;
            Client.Call<MonoBehaviourPunCallbacks>(target => target.OnLeftRoom());
        }

        /// <summary>Leaves any room and forgets the players waiting, what was sent and the local player's properties.</summary>
        public static void Reset()
        {
            Client.CurrentRoom = null;
            Client.LocalPlayer.ActorNumber = -1;
            Client.LocalPlayer.CustomProperties.Clear();
            waiting = null;
            Sent.Clear();
        }

        /// <summary>
        /// Another player joins (event 255) with the next actor number and, without one given, a
        /// new user id. Outside a room the player waits in the room that JoinRoom joins.
        /// </summary>
        public static Player AddPlayer(string nickName = null, string userId = null, Hashtable properties = null)
        {
            userId ??= Guid.NewGuid().ToString();
            if (!PhotonNetwork.InRoom)
            {
                waiting ??= new Room();
                var player = new Player(NextActor(waiting), false) { NickName = nickName ?? string.Empty, UserId = userId };
                if (properties != null) Room.Merge(player.CustomProperties, properties);
                waiting.Players[player.ActorNumber] = player;
                return player;
            }
            int actor = NextActor(PhotonNetwork.CurrentRoom);
            Hashtable joining = properties?.Copy() ?? new Hashtable();
            if (nickName != null) joining[WellKnownKeys.PlayerName] = nickName;
            joining[WellKnownKeys.UserId] = userId;
            var join = new EventData { Code = EventCode.Join, Sender = actor };
            join[ParameterCode.PlayerProperties] = joining;
            Client.OnEvent(join);
            return PhotonNetwork.CurrentRoom.GetPlayer(actor);
        }

        /// <summary>Another player leaves (event 254); inactive ones stay listed as IsInactive.</summary>
        public static void RemovePlayer(int actor, bool inactive = false)
        {
            var leave = new EventData { Code = EventCode.Leave, Sender = actor };
            if (inactive) leave[ParameterCode.IsInactive] = true;
            Client.OnEvent(leave);
        }

        /// <summary>The master client is handed to another actor (a room properties event, 253).</summary>
        public static void SwitchMaster(int actor) =>
            ReceiveProperties(PhotonNetwork.CurrentRoom?.MasterClientId ?? 0, 0,
                new Hashtable { [WellKnownKeys.MasterClientId] = actor });

        /// <summary>A player's write to the room's (target 0) or a player's properties arrives (event 253).</summary>
        public static void ReceiveProperties(int sender, int target, Hashtable changed)
        {
            var change = new EventData { Code = EventCode.PropertiesChanged, Sender = sender };
            change[ParameterCode.Properties] = changed.Copy();
            if (target != 0) change[ParameterCode.TargetActorNr] = target;
            Client.OnEvent(change);
        }

        /// <summary>A custom event raised by another player arrives.</summary>
        public static void ReceiveEvent(int sender, byte eventCode, object content) =>
            Client.OnEvent(new EventData { Code = eventCode, Sender = sender, CustomData = content });

        /// <summary>An RPC another player sent on a view arrives (event 200).</summary>
        public static void ReceiveRpc(int sender, int viewID, string methodName, params object[] parameters) =>
            ReceiveEvent(sender, PhotonNetwork.RpcEvent, PhotonNetwork.RpcData(viewID, methodName, parameters));

        private static int NextActor(Room room) => ++room.LastActor;
    }
}
