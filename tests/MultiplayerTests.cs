/*
 * Checks the mod-list lock and the map vote in a Photon room. Each player's mod list travels in a
 * custom player property. The host kicks and then bans players that report mods it lacks, and
 * kicks players that report nothing. A client that would be refused is warned, then told why at
 * the main menu. The vote's short list is written into a room property so clients show the host's
 * choices.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Vote = MapVote.MapVote;

[Collection("host")]
public class MultiplayerTests(Host host)
{
    [Fact]
    public void TheHostRefusesPlayersWithModsItLacks()
    {
        host.Fresh();
        var network = new GameObject("Network").AddComponent<NetworkManager>();
        var (me, extra, silent, fewer) = (new Player(21, "Host"), new Player(22, "Extra"), new Player(23, "Silent"), new Player(24, "Fewer"));
        extra.SetCustomProperties(new Hashtable { { "sytevelMods", "REPOLib,some.other.mod" } });
        fewer.SetCustomProperties(new Hashtable { { "sytevelMods", "REPOLib" } });
        // me is both local player and master, so this side does the checking. fewer reports a
        // subset of the host's mods and is never refused.
        Host.Join(me, me, extra, silent, fewer);
        var mark = host.Mark;
        // Timing: the extra-mod player is kicked within 0.3 s and banned by 5.8 s. The silent one
        // is still in at 5.8 s and kicked by 10.8 s.
        Engine.Run(0.3f);
        Assert.Equal(new[] { extra }, network.kicked);
        Assert.Contains("Refused Extra: runs mods you don't: some.other.mod", host.LogSince(mark));
        Assert.Equal(true, me.CustomProperties["sytevelCheck"]);
        Assert.Contains(DrataZa.Plugin.Guid, (string)me.CustomProperties["sytevelMods"]);
        Engine.Run(5.5f);
        Assert.Equal(new[] { extra }, network.banned);
        Assert.DoesNotContain(extra, PhotonNetwork.CurrentRoom.Players);
        Assert.DoesNotContain(silent, network.kicked);
        Engine.Run(5f);
        Assert.Equal(new[] { extra, silent }, network.kicked);
        Assert.Contains("Refused Silent: did not report their mods", host.LogSince(mark));
    }

    [Fact]
    public void AClientIsWarnedAndToldWhyAtTheMainMenu()
    {
        host.Fresh();
        // The host reports every loaded plugin but one, with its check on, so this client runs a
        // mod the host lacks.
        var theirs = string.Join(",", Chainloader.PluginInfos.Keys.Where(g => g != "modauthor.mimic"));
        var boss = new Player(31, "Host");
        boss.SetCustomProperties(new Hashtable { { "sytevelMods", theirs }, { "sytevelCheck", true } });
        var me = new Player(32, "Me");
        Host.Join(me, boss, me);
        var mark = host.Mark;
        Engine.Run(0.3f);
        Assert.Contains("Host will refuse this game.", host.LogSince(mark));
        PhotonNetwork.LeaveRoom();
        var menu = new GameObject("Menu").AddComponent<MenuManager>();
        var run = new GameObject("Run").AddComponent<RunManager>();
        run.levelCurrent = run.levelMainMenu = new Level { name = "Main Menu" };
        // The popup waits: nothing after 1.5 s at the main menu, the lock popup naming the mod by
        // 2.5 s.
        Engine.Run(1.5f);
        Assert.Null(menu.popupHeader);
        Engine.Run(1f);
        Assert.Equal("Sytevel Lock", menu.popupHeader);
        Assert.Contains("Mimic", menu.popupText);
    }

    [Fact]
    public void MapVoteOffersAShortListSharedThroughTheRoom()
    {
        host.Fresh();
        var run = Run();
        var me = new Player(41, "Host");
        Host.Join(me, me);
        Vote.LastPlayed = "Level 1";
        Vote.CreateVotePopup();
        var offered = Shown();
        Assert.Equal(3, offered.Count);
        Assert.DoesNotContain("Level 1", offered);
        Assert.Contains(Vote.VoteOptionButtons, o => o.IsRandomButton && Visible(o));
        Assert.Equal(offered.Append("Random"), Vote.VoteOptionButtons.Select(o => o.Level));
        // The property reads round:last-played, then the offered names. Here that is round 0 and
        // Level 1, and the buttons list the names in sorted order.
        var shared = ((string)PhotonNetwork.CurrentRoom.CustomProperties["sytevelMaps"]).Split('|');
        Assert.Equal("0:Level 1", shared[0]);
        Assert.Equal(offered, shared.Skip(1).OrderBy(n => n));
        Vote.CreateVotePopup();
        Assert.Equal(offered, Shown());

        // With one vote for Random and one for a level, only Random is eligible. Twenty draws
        // check that Random always resolves to an offered level.
        Vote.CurrentVotes.Values = new Dictionary<int, string> { { 1, "Random" }, { 2, offered[0] } };
        Assert.Equal(new[] { "Random" }, Vote.GetEligibleOptions().Select(o => o.Level));
        for (var i = 0; i < 20; i++) Assert.Contains(Vote.GetWinningMap(), offered);
        Vote.CurrentVotes.Values.Clear();

        run.levelsCompleted = 1;
        Engine.Frame(0.02f);
        Vote.CreateVotePopup();
        Assert.StartsWith("1:Level 1|", (string)PhotonNetwork.CurrentRoom.CustomProperties["sytevelMaps"]);

        // MapChoices is a private static config entry reached by reflection. At 0 no short list is
        // written and all six levels show, and finally puts 3 back for the other tests.
        var choices = (BepInEx.Configuration.ConfigEntry<int>)typeof(DrataZa.Plugin)
            .GetField("MapChoices", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        choices.Value = 0;
        try
        {
            run.levelsCompleted = 2;
            Engine.Frame(0.02f);
            Vote.CreateVotePopup();
            Assert.Equal("2:Level 1|", PhotonNetwork.CurrentRoom.CustomProperties["sytevelMaps"]);
            Assert.Equal(6, Shown().Count);
        }
        finally { choices.Value = 3; }
    }

    [Fact]
    public void AClientShowsTheHostsListOfThisRound()
    {
        host.Fresh();
        Run();
        var (boss, me) = (new Player(51, "Host"), new Player(52, "Me"));
        Host.Join(me, boss, me);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "sytevelMaps", "0:Level 1|Level 2|Level 4|Level 6" } });
        Vote.CreateVotePopup();
        Assert.Equal(new[] { "Level 2", "Level 4", "Level 6" }, Shown());
        // A list stamped with round 7 doesn't match this round, so after the update all six levels
        // show.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "sytevelMaps", "7:Level 3|Level 2" } });
        Engine.Frame(0.02f);
        Assert.Equal(6, Shown().Count);
    }

    static RunManager Run()
    {
        var run = new GameObject("Run").AddComponent<RunManager>();
        for (var i = 1; i <= 6; i++) run.levels.Add(new Level { name = "Level " + i });
        run.levelCurrent = run.levels[0];
        return run;
    }

    static bool Visible(MapVote.VoteOptionButton option) => option.Button.repoScrollViewElement.visibility;

    /// <summary>
    /// Guards the empty case; otherwise returns the visible non-Random buttons' names in button
    /// order.
    /// </summary>
    static List<string> Shown() => Vote.VoteOptionButtons.Count == 0 ? new List<string>() :
        Vote.VoteOptionButtons.Where(o => !o.IsRandomButton && Visible(o)).Select(o => o.Level).ToList();
}
