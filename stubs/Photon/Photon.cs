// Stand-in for Photon (PUN, Realtime, Voice). No game server: one room in this process, which the
// host's part opens with players (PhotonNetwork.Join) and leaves; voice frames are handed in by the caller.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }

        internal bool Merge(Hashtable from)
        {
            foreach (var p in from) this[p.Key] = p.Value;
            return true;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        /// <summary>
        /// The properties merge into the local copy at once, and a key set to null stays as a key.
        /// Photon removes a property set to null and, when online, updates the local copy only once
        /// the server answers.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
    }

    public class Room
    {
        public List<Player> Players { get; } = new List<Player>();
        public Player MasterClient { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player");
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.MasterClient;
        /// <summary>
        /// Only the room's master counts in this stub, even with OfflineMode on, whereas PUN's
        /// IsMasterClient is true whenever OfflineMode is set.
        /// </summary>
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerListOthers => CurrentRoom?.Players.Where(p => p != LocalPlayer).ToArray() ?? new Player[0];

        /// <summary>The host's part: the local player is in this room, the first player its master.</summary>
        public static void Join(Room room, Player local)
        {
            CurrentRoom = room;
            LocalPlayer = local;
            if (!room.Players.Contains(local)) room.Players.Add(local);
            room.MasterClient ??= room.Players[0];
        }

        public static void LeaveRoom() => CurrentRoom = null;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
    }
}

namespace Photon.Voice
{
    public class FrameOut<T>
    {
        public T[] Buf { get; set; }
        public bool EndOfStream { get; set; }
        public FrameOut(T[] buf, bool endOfStream) { Buf = buf; EndOfStream = endOfStream; }
    }

    public class VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public class RemoteVoiceLink
    {
        public VoiceInfo VoiceInfo { get; set; }
    }

    public class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; set; }

        // a frame of a remote player's voice arrives
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnAudioFrame(FrameOut<float> frame) { }

        /// <summary>The host's part: voice frames reach this speaker.</summary>
        public void Receive(FrameOut<float> frame) => OnAudioFrame(frame);
    }
}
