// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one room, events raised and
// received. There is no server: an event this client raises reaches it again on the next frame when the
// receivers include it, every event raised is kept in Sent (what went to the other players), and the host
// delivers the other players' events with Receive.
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
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }

    public static class PhotonNetwork
    {
        public const int MasterActorNumber = 1;
        private static readonly List<object> targets = new List<object>();
        private static readonly Queue<EventData> incoming = new Queue<EventData>();

        public static bool InRoom { get; private set; }
        public static int LocalActorNumber { get; private set; }
        public static bool IsMasterClient => InRoom && LocalActorNumber == MasterActorNumber;

        // Every event raised, in order (the host's side reads and clears it).
        public static readonly List<(byte code, object content, RaiseEventOptions options)> Sent = new List<(byte, object, RaiseEventOptions)>();

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            Sent.Add((eventCode, eventContent, options));
            bool toMe = options.TargetActors != null
                ? Array.IndexOf(options.TargetActors, LocalActorNumber) >= 0
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (toMe) Receive(eventCode, eventContent, LocalActorNumber);
            return true;
        }

        // The host's side: join as an actor (1 is the master client), leave, and deliver another actor's event.
        public static void JoinRoom(int actorNumber) { InRoom = true; LocalActorNumber = actorNumber; }
        public static void LeaveRoom() { InRoom = false; incoming.Clear(); }
        public static void Receive(byte eventCode, object eventContent, int sender)
            => incoming.Enqueue(new EventData { Code = eventCode, CustomData = eventContent, Sender = sender });

        public static void Reset()
        {
            LeaveRoom();
            targets.Clear();
            Sent.Clear();
        }

        // Runs at the start of each frame: the events that arrived before it.
        internal static void DispatchIncoming()
        {
            for (int n = incoming.Count; n > 0 && InRoom; n--)
            {
                var e = incoming.Dequeue();
                foreach (var t in targets.ToArray())
                {
                    try { (t as IOnEventCallback)?.OnEvent(e); }
                    catch (Exception ex) { Engine.Report(ex); }
                }
            }
        }
    }
}
