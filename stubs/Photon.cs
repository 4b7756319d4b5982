// Stand-in for Photon (PUN, Realtime, ExitGames and Voice). One process is one player, actor 1: an
// event raised to all, or to this player's actor, reaches this player's EventReceived; an event for
// another actor is printed. A local voice pushes the frames that it is given through its post-processors.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }

    public class EventData
    {
        public byte Code;
        public object? CustomData;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[]? TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData>? EventReceived;
        internal void Receive(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>This player's actor number in a room.</summary>
        public const int LocalActorNumber = 1;
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; } = true;
        public static LoadBalancingClient NetworkingClient { get; set; } = new();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom)
                return false;
            var others = options.TargetActors?.Where(a => a != LocalActorNumber).ToArray() ?? [];
            if (others.Length > 0)
                Console.WriteLine($"[photon] event {eventCode} to actor {string.Join(", ", others)}: {eventContent}");
            if (options.TargetActors?.Contains(LocalActorNumber) ?? options.Receivers != ReceiverGroup.Others)
                NetworkingClient.Receive(new EventData { Code = eventCode, CustomData = eventContent });
            return true;
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr = PhotonNetwork.LocalActorNumber;
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalActorNumber;

        public static PhotonView? Find(int viewID) =>
            FindObjectsByType<PhotonView>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
    }
}

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable
    {
        T[] Process(T[] buf);
    }

    public struct VoiceInfo
    {
        public int SamplingRate;
        public int Channels;
    }

    public class LocalVoice
    {
        public VoiceInfo Info { get; init; }
    }

    public class LocalVoiceFramed<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> processors = [];
        public void AddPostProcessor(params IProcessor<T>[] processors) => this.processors.AddRange(processors);

        /// <summary>One frame from the microphone, through each post-processor in turn, then sent.</summary>
        public void PushData(T[] frame)
        {
            foreach (var p in processors)
                frame = p.Process(frame);
        }
    }
}
