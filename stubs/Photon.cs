/*
 * Stand-in for Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): players, photon
 * views, and one room kept in memory. RaiseEvent keeps each event the local player raises; the
 * host hands them to the EventReceived handlers when it wants to, as if a given actor had sent
 * them, or delivers any EventData it makes. No server is reached.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Host side: hands one event to every registered handler.
        public void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
        public Player Owner { get; set; }
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; } = new Player(1);
        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        // Raised events that the room has not delivered yet, with what they were raised with.
        public static readonly List<(EventData Event, RaiseEventOptions Options)> Raised = new List<(EventData, RaiseEventOptions)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Raised.Add((new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent }, raiseEventOptions));
            return true;
        }

        // Host side: delivers every raised event as if the player with that actor number had sent
        // it; returns how many.
        public static int DeliverRaisedAs(int actorNumber)
        {
            var pending = Raised.ToArray();
            Raised.Clear();
            foreach (var (e, _) in pending)
                NetworkingClient.Deliver(new EventData { Code = e.Code, Sender = actorNumber, CustomData = e.CustomData });
            return pending.Length;
        }

        // Host side: leaves the room and forgets every handler and event, for a new scene.
        public static void Reset()
        {
            InRoom = false;
            LocalPlayer = new Player(1);
            NetworkingClient = new LoadBalancingClient();
            Raised.Clear();
        }
    }
}
