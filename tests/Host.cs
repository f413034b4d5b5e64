// The host's part, done once for all tests as the example does: the plugins are loaded with a .cfg
// that lists levels for the list settings, and the log is kept for the tests to read.
using System;
using System.IO;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host
{
    public const string QuietLevel = "Level - Quiet", MergeLevel = "Level - Merge", SmallLevel = "Level - Small";
    public string ConfigFolder { get; } = Path.Combine(Path.GetTempPath(), "drataza-tests-" + Guid.NewGuid().ToString("N"));
    public string DrataZaConfig => Path.Combine(ConfigFolder, DrataZa.Plugin.Guid + ".cfg");
    readonly StringBuilder log = new StringBuilder();

    public Host()
    {
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(DrataZaConfig, $"[Chat]\nChatLetters = 80\n[Sound]\nQuietSoundsIn = {QuietLevel}\n" +
            $"[Levels]\nMergeRoomsIn = {MergeLevel}\nSmallerPicturesIn = {SmallLevel}\nBigPictureSize = 2048\n[Mimic]\nMimicHeadUnseenSeconds = 2\n");
        Console.SetOut(new Tee(log, Console.Out));
        Program.Start(ConfigFolder);
    }

    public string Log { get { lock (log) return log.ToString(); } }
    public int Mark => Log.Length;
    public string LogSince(int mark) => Log.Substring(mark);

    /// <summary>A new scene, out of any room.</summary>
    public void Fresh()
    {
        Engine.NewScene();
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.OfflineMode = false;
        Engine.Run(0.3f);
    }

    /// <summary>A new object under the parent, at a place in it.</summary>
    public static GameObject Child(GameObject parent, string name, Vector3 at = default)
    {
        var made = new GameObject(name);
        made.transform.SetParent(parent.transform, false);
        made.transform.localPosition = at;
        return made;
    }

    /// <summary>In a room of these players, the first its host, as the local one.</summary>
    public static void Join(Player local, params Player[] players)
    {
        var room = new Room();
        room.Players.AddRange(players);
        PhotonNetwork.Join(room, local);
    }

    sealed class Tee : TextWriter
    {
        readonly StringBuilder into;
        readonly TextWriter also;
        public Tee(StringBuilder into, TextWriter also) { this.into = into; this.also = also; }
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (into) into.Append(value); also.Write(value); }
        public override void Write(string value) { lock (into) into.Append(value); also.Write(value); }
        public override void WriteLine(string value) { Write(value); Write(NewLine); }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }
