// Stand-in for Photon networking (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon); there is no server
// here. One local client that is offline, hosts the one room, or joins it as a guest while another player
// hosts it. The room's custom properties stay while this client leaves and joins again. Events and RPCs
// run on this client where their receivers include it.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class WebFlags { }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public bool IsMasterClient { get; internal set; }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>
        /// Keys are written at once and expectedProperties is ignored, unlike Photon, where a room
        /// property changes only once the server confirms it and expected values make the write a
        /// compare-and-set.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        // An event arriving at this client: from RaiseEvent, or from another player where the host or a test plays one.
        public void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    public static class PhotonNetwork
    {
        private static readonly Room TheRoom = new Room();
        public const int HostActor = 1;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player { ActorNumber = HostActor };
        public static bool IsMasterClient => InRoom && LocalPlayer.IsMasterClient;

        public static void HostRoom()
        {
            LocalPlayer = new Player { ActorNumber = HostActor, IsMasterClient = true };
            CurrentRoom = TheRoom;
        }
        // Another player (actor 1) is the host.
        public static void JoinRoomAsGuest()
        {
            LocalPlayer = new Player { ActorNumber = HostActor + 1 };
            CurrentRoom = TheRoom;
        }
        public static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = new Player { ActorNumber = HostActor };
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            // Events for other clients are only logged here and never received anywhere, unlike
            // Photon, where the server relays them.
            if (receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            else
                Console.WriteLine($"[Photon] event {eventCode} sent to {receivers}.");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextId = 1;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        // The actor of the player who owns this view; 0 is this client.
        public int Owner;
        public object[] InstantiationData;

        public int ViewID
        {
            get
            {
                if (_viewId == 0) Views[_viewId = _nextId++] = this;
                return _viewId;
            }
        }
        public int OwnerActorNr => Owner != 0 ? Owner : PhotonNetwork.LocalPlayer.ActorNumber;

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v ? v : null;

        internal override void Instantiated()
        {
            base.Instantiated();
            _viewId = 0;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target != RpcTarget.Others && target != RpcTarget.OthersBuffered &&
                        (target != RpcTarget.MasterClient || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
            if (!here) return;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                // Any method with this name is called, on the first component that has one,
                // whereas PUN calls only methods marked [PunRPC].
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(c, parameters);
                return;
            }
        }
    }
}
