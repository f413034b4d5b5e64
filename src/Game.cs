using Photon.Pun;

namespace DrataZa;

/// <summary>The game's state as the fixes ask for it.</summary>
internal static class Game
{
    /// <summary>In a multiplayer game: in a Photon room that is not offline.</summary>
    internal static bool InMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
}
