// Stand-in for Photon PUN 2 (Photon.Pun): one local client in a room. What it sends to the other
// players is kept in StandIn.Sent; what they send arrives through LoadBalancingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    // Imported inside the namespace, so that Player is Photon's and not the game's global Player.
    using Photon.Realtime;

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    /// <summary>Marks a method that PhotonView.RPC may run by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    /// <summary>Handed to an RPC method that takes it as its last parameter.</summary>
    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public readonly Player Sender;
    }

    public static class PhotonNetwork
    {
        /// <summary>The event code an RPC travels under.</summary>
        internal const byte RpcEvent = 200;
        private const byte RpcView = 0, RpcMethod = 3, RpcParameters = 4;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Player[] PlayerList =>
            CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? Array.Empty<Player>();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>The room's shared clock: the Unity frame step advances it.</summary>
        public static double Time => UnityEngine.Time.unscaledTimeAsDouble;

        public static void AddCallbackTarget(object target) => NetworkingClient.CallbackTargets.Add(target);

        public static void RemoveCallbackTarget(object target) => NetworkingClient.CallbackTargets.Remove(target);

        /// <summary>
        /// Sends an event. Others get it in StandIn.Sent; when it is meant for this client too
        /// (All, MasterClient as master, or its own actor targeted) it comes back through OnEvent.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            if (!InRoom) return false;
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            int self = LocalPlayer.ActorNumber;
            bool toSelf, toOthers;
            if (options.TargetActors != null)
            {
                toSelf = options.TargetActors.Contains(self);
                toOthers = options.TargetActors.Any(actor => actor != self);
            }
            else
            {
                toSelf = options.Receivers == ReceiverGroup.All ||
                         options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
                toOthers = options.Receivers != ReceiverGroup.MasterClient || !IsMasterClient;
            }
            Send(() => new EventData { Code = eventCode, Sender = self, CustomData = eventContent },
                toOthers ? options : null, sendOptions, toSelf);
            return true;
        }

        /// <summary>Everything is handed over at once, so there is nothing left to flush.</summary>
        public static void SendAllOutgoingCommands()
        {
        }

        /// <summary>A property change for everyone, this client included; target 0 is the room.</summary>
        internal static bool SendProperties(int target, Hashtable propertiesToSet)
        {
            if (!InRoom) return false;
            int self = LocalPlayer.ActorNumber;
            Send(() =>
                {
                    var change = new EventData { Code = EventCode.PropertiesChanged, Sender = self };
                    change[ParameterCode.Properties] = propertiesToSet.Copy();
                    if (target != 0) change[ParameterCode.TargetActorNr] = target;
                    return change;
                },
                new RaiseEventOptions(), SendOptions.SendReliable, true);
            return true;
        }

        /// <summary>Sends an RPC to others and runs it here at once when this client is among its targets.</summary>
        internal static void Rpc(PhotonView view, string methodName, object[] parameters, RaiseEventOptions others,
            bool toSelf)
        {
            if (!InRoom)
            {
                Console.WriteLine($"[Photon] RPC {methodName} not sent: not in a room.");
                return;
            }
            Hashtable rpcData = RpcData(view.ViewID, methodName, parameters);
            int self = LocalPlayer.ActorNumber;
            if (others != null)
                Send(() => new EventData { Code = RpcEvent, Sender = self, CustomData = rpcData.Copy() }, others,
                    SendOptions.SendReliable, false);
            if (toSelf) ExecuteRpc(rpcData, LocalPlayer);
        }

        /// <summary>What an RPC event carries: the view, the method and its values.</summary>
        internal static Hashtable RpcData(int viewId, string methodName, object[] parameters) => new Hashtable
        {
            [RpcView] = viewId,
            [RpcMethod] = methodName,
            [RpcParameters] = parameters ?? Array.Empty<object>(),
        };

        private static void Send(Func<EventData> make, RaiseEventOptions others, SendOptions sendOptions, bool toSelf)
        {
            if (others != null) StandIn.Sent.Add(new StandIn.Sending(make(), others, sendOptions));
            if (toSelf) NetworkingClient.OnEvent(make());
        }

        /// <summary>
        /// Runs an RPC on the view it names: every [PunRPC] method of that name on the view's
        /// behaviours whose parameters fit, with a PhotonMessageInfo when it takes one last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData?[RpcView] is not int viewId || rpcData[RpcMethod] is not string methodName) return;
            if (PhotonView.Find(viewId) is not { } view)
            {
                Console.WriteLine($"[Photon] RPC {methodName} for view {viewId}, which does not exist; ignored.");
                return;
            }
            object[] parameters = rpcData[RpcParameters] as object[] ?? Array.Empty<object>();
            var info = new PhotonMessageInfo(sender);
            bool found = false;
            foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
            {
                if (FindRpc(behaviour.GetType(), methodName, parameters, out MethodInfo method) is not { } arguments)
                    continue;
                found = true;
                if (arguments.Length > parameters.Length) arguments[^1] = info;
                Invoke(method, behaviour, arguments);
            }
            if (!found)
                Console.WriteLine($"[Photon] No [PunRPC] {methodName} taking {parameters.Length} values on view {viewId}.");
        }

        /// <summary>
        /// Runs the method, rethrowing what it throws as itself. Kept apart from ExecuteRpc, which
        /// Harmony patches: its emitter does not take a try/catch block in the patched method.
        /// </summary>
        private static void Invoke(MethodInfo method, MonoBehaviour behaviour, object[] arguments)
        {
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException ?? exception).Throw();
            }
        }

        /// <summary>The arguments for the first [PunRPC] method of that name whose parameters fit, else null.</summary>
        private static object[] FindRpc(Type type, string name, object[] parameters, out MethodInfo found)
        {
            const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                          BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(Declared))
                {
                    if (method.Name != name || !method.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] wanted = method.GetParameters();
                    bool withInfo = wanted.Length == parameters.Length + 1 &&
                                    wanted[^1].ParameterType == typeof(PhotonMessageInfo);
                    if (wanted.Length != parameters.Length && !withInfo) continue;
                    bool fits = true;
                    for (int i = 0; i < parameters.Length && fits; i++)
                        fits = parameters[i] == null
                            ? !wanted[i].ParameterType.IsValueType
                            : wanted[i].ParameterType.IsInstanceOfType(parameters[i]);
                    if (!fits) continue;
                    found = method;
                    var arguments = new object[wanted.Length];
                    Array.Copy(parameters, arguments, parameters.Length);
                    return arguments;
                }
            }
            found = null;
            return null;
        }
    }

    /// <summary>A networked object's identity: its view id and the actor that owns it.</summary>
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int lastId;
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId != 0 && Views.TryGetValue(viewId, out PhotonView held) && held == this) Views.Remove(viewId);
                viewId = value;
                if (value != 0) Views[value] = this;
                lastId = Math.Max(lastId, value);
            }
        }

        /// <summary>The owner's actor number; 0 for an object of the room. Settable in the stand-in.</summary>
        public int OwnerActorNr { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr) ??
                               (OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null);

        /// <summary>Owned here, or a room object while this client is the master client.</summary>
        public bool IsMine => OwnerActorNr == 0
            ? PhotonNetwork.IsMasterClient
            : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public static PhotonView Find(int viewID) =>
            Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool master = PhotonNetwork.IsMasterClient;
            RaiseEventOptions others = target switch
            {
                RpcTarget.MasterClient when master => null,
                RpcTarget.MasterClient => new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                _ => new RaiseEventOptions(),
            };
            PhotonNetwork.Rpc(this, methodName, parameters, others, target == RpcTarget.All || target == RpcTarget.MasterClient && master);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) return;
            bool local = targetPlayer.IsLocal;
            PhotonNetwork.Rpc(this, methodName, parameters,
                local ? null : new RaiseEventOptions { TargetActors = new[] { targetPlayer.ActorNumber } }, local);
        }

        /// <summary>A view added without an id, or copied with another's, gets the next free one.</summary>
        private void Awake()
        {
            if (viewId == 0 || Find(viewId) is { } other && other != this) viewId = 0;
            ViewID = viewId == 0 ? lastId + 1 : viewId;
        }

        private void OnDestroy()
        {
            if (Views.TryGetValue(viewId, out PhotonView held) && held == this) Views.Remove(viewId);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView view;

        public PhotonView photonView
        {
            get
            {
                if (view == null) view = GetComponent<PhotonView>();
                return view;
            }
        }
    }

    /// <summary>Receives the room's callbacks while enabled (and its events, when an IOnEventCallback).</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }
    }
}
