/*
 * Checks chat length, developer mode in multiplayer, the mod settings lock, lobby button order and
 * level panels that start hidden. Each test calls host.Fresh() and drives the game by calling its
 * methods and advancing frames. Host.Join takes the local player, then the room's master, then
 * everyone in the room.
 */
using System.IO;
using Photon.Realtime;
using REPOConfig;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("host")]
public class MenuTests(Host host)
{
    [Fact]
    public void ChatLinesHoldTheSetLetters()
    {
        host.Fresh();
        var chat = new GameObject("Chat").AddComponent<ChatManager>();
        // The limit is 80 letters. A 70-letter paste fits whole, typed or gamepad text of 90 is
        // cut to 80, and the gamepad keyboard opens with that limit.
        chat.ChatPasteLogic(new string('a', 70));
        Assert.Equal(70, chat.chatMessage.Length);
        chat.chatMessage = "";
        chat.StateActive(new string('b', 90));
        Assert.Equal(80, chat.chatMessage.Length);
        chat.GamepadTextInputSubmitted(new string('c', 90));
        Assert.Equal(80, chat.chatMessage.Length);
        chat.GamepadTextInputShow();
        Assert.Equal(80, chat.padLetters);
    }

    [Fact]
    public void DeveloperModeIsOffInMultiplayerAndItsFileKeepsThePlayersValues()
    {
        host.Fresh();
        var dev = REPOLib.ConfigManager.DeveloperMode;
        var vanilla = REPOLib.ConfigManager.VanillaDeveloperMode;
        dev.Value = true;
        vanilla.Value = false;
        // Both players have actor number 1, so the local player is also the master of a
        // multiplayer game.
        Host.Join(new Player(1, "Me"), new Player(1, "Me"));
        Engine.Frame(0.02f);
        Assert.False(dev.Value);
        vanilla.Value = true;
        Engine.Frame(0.02f);
        Assert.False(vanilla.Value);
        // The forced values live only in memory: the config file still holds what the player
        // chose.
        Assert.Contains("DeveloperMode = true", File.ReadAllText(dev.ConfigFile.ConfigFilePath));
        Photon.Pun.PhotonNetwork.LeaveRoom();
        Engine.Frame(0.02f);
        Assert.True(dev.Value);
        Assert.True(vanilla.Value);
        // one the player left off stays off
        dev.Value = false;
        Host.Join(new Player(1, "Me"), new Player(1, "Me"));
        Engine.Frame(0.02f);
        Photon.Pun.PhotonNetwork.LeaveRoom();
        Engine.Frame(0.02f);
        // vanilla is true here from the earlier restore, and leaving puts each value back to what
        // the player had.
        Assert.True(vanilla.Value);
        Assert.False(dev.Value);
    }

    [Fact]
    public void OnlyTheHostOpensModSettingsInMultiplayer()
    {
        host.Fresh();
        var menu = new GameObject("Menu").AddComponent<MenuManager>();
        var (boss, me) = (new Player(1, "Host"), new Player(2, "Me"));
        // me is local and boss is master, so this player is a client.
        Host.Join(me, boss, me);
        ConfigMenu.openPage = null;
        ConfigMenu.CreateModMenu("Some Mod");
        var bar = new GameObject("Bar").transform;
        ConfigMenu.Initialize(bar);
        Assert.Null(ConfigMenu.openPage);
        Assert.Equal("Locked", menu.popupHeader);
        Assert.Equal("Only the host can change mod settings during a multiplayer game.", menu.popupText);
        // While locked, the page isn't opened and nothing is added to the bar. As host, Initialize
        // adds two children.
        Assert.Equal(0, bar.childCount);

        Host.Join(boss, boss, me);
        ConfigMenu.CreateModMenu("Some Mod");
        ConfigMenu.Initialize(bar);
        Assert.Equal("Some Mod", ConfigMenu.openPage);
        Assert.Equal(2, bar.childCount);
    }

    [Fact]
    public void LobbyButtonsMoveFirstIntoTheBar()
    {
        host.Fresh();
        var page = new GameObject("Lobby Page").AddComponent<MenuPageLobby>().transform;
        // Map Vote and Mods start under the page. One frame later both sit at the front of
        // CenterGroup, Mods first, ahead of the bar's own Settings button, and a second frame must
        // not move them again.
        var vote = Under(page, "Button - Map Vote");
        var mods = Under(page, "Button - Mods");
        var bar = Under(Under(page, "HorizontalLayoutGroup"), "CenterGroup");
        bar.gameObject.AddComponent<VerticalLayoutGroup>();
        Under(bar, "Button - Settings");
        Engine.Frame(0.02f);
        Assert.Same(mods, bar.GetChild(0));
        Assert.Same(vote, bar.GetChild(1));
        Assert.Equal("Button - Settings", bar.GetChild(2).name);
        Assert.Equal(-12f, bar.GetComponent<VerticalLayoutGroup>().spacing);
        Assert.Same(bar, LayoutRebuilder.marked);
        Engine.Frame(0.02f);
        Assert.Same(mods, bar.GetChild(0));

        host.Fresh();
        // Without a CenterGroup there is nowhere to move, so Map Vote stays under the page.
        page = new GameObject("Lobby Page").AddComponent<MenuPageLobby>().transform;
        vote = Under(page, "Button - Map Vote");
        Engine.Frame(0.02f);
        Assert.Same(page, vote.parent);
    }

    [Fact]
    public void LevelPanelWhoseTextStartsOffStaysOff()
    {
        host.Fresh();
        LevelUI Panel(bool textOn, bool whole)
        {
            var ui = new GameObject("Level UI").AddComponent<LevelUI>();
            ui.uiText = Under(ui.transform, "Text").gameObject.AddComponent<TextMeshProUGUI>();
            ui.uiText.enabled = textOn;
            ui.animateTheEntireObject = whole;
            Under(ui.transform, "Moon");
            return ui;
        }
        var (off, on, whole) = (Panel(false, false), Panel(true, false), Panel(false, true));
        Engine.Frame(0.02f);
        // Child 0 is Text and child 1 is Moon. Only the panel whose text starts disabled and that
        // doesn't animate as a whole is hidden, with Moon turned off.
        Assert.True(off.isHidden);
        Assert.False(off.transform.GetChild(1).gameObject.activeSelf);
        Assert.False(on.isHidden || whole.isHidden);
        Assert.True(on.transform.GetChild(1).gameObject.activeSelf && whole.transform.GetChild(1).gameObject.activeSelf);
    }

    static Transform Under(Transform parent, string name)
    {
        var made = new GameObject(name, typeof(RectTransform)).transform;
        made.SetParent(parent, false);
        return made;
    }
}
