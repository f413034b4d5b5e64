using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DrataZa {

    // A match needs everyone on the same mods. In a room the host's list is the
    // game, so clients publish theirs and the host refuses anyone who brings more,
    // or is too old to say.
    internal static class ModCheck {

        const string ModsKey = "sytevelMods";
        const string CheckKey = "sytevelCheck";

        static string mine;
        static HashSet<string> mineSet;
        static float nextPublish;
        static string pendingReason;
        static float menuTime;
        static readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();
        // Actor numbers kicked before, with when. Cleared on leaving the room.
        static readonly Dictionary<int, float> refused = new Dictionary<int, float>();

        // Actor numbers already banned, so each is banned only once.
        static readonly HashSet<int> banned = new HashSet<int>();

        internal static void Tick() {
            if (!PhotonNetwork.InRoom) {
                // Leaving the room forgets every actor, since actor numbers belong to one room.
                firstSeen.Clear();
                refused.Clear();
                banned.Clear();
                nextPublish = 0;
                ShowPending();
                return;
            }

            // Being in a room restarts the main-menu delay for any pending popup.
            menuTime = 0;
            // Built once and sorted by ordinal, so the joined string stays identical for the
            // equality check in Publish.
            if (mine == null) {
                mineSet = new HashSet<string>(Chainloader.PluginInfos.Keys);
                mine = string.Join(",", mineSet.OrderBy(g => g, StringComparer.Ordinal));
            }

            Publish();

            if (PhotonNetwork.IsMasterClient) {
                HostCheck();
                return;
            }

            ClientCheck();
        }

        // Republished at most every five seconds, and only when it differs.
        static void Publish() {
            Player me = PhotonNetwork.LocalPlayer;
            // Only a host with CheckMods on advertises the check. Clients always publish false.
            bool check = PhotonNetwork.IsMasterClient && Plugin.CheckMods.Value;
            bool alreadyOurs = me.CustomProperties[ModsKey] as string == mine
                && (me.CustomProperties[CheckKey] is bool c && c) == check;
            if (alreadyOurs || Time.unscaledTime < nextPublish) {
                return;
            }

            nextPublish = Time.unscaledTime + 5f;
            me.SetCustomProperties(new Hashtable { { ModsKey, mine }, { CheckKey, check } });
        }

        static void HostCheck() {
            if (!Plugin.CheckMods.Value) {
                return;
            }

            // PlayerListOthers, not PlayerList: LocalPlayer is still in PlayerList, so
            // the host would compare their own list to itself and pass.
            foreach (Player p in PhotonNetwork.PlayerListOthers) {
                if (refused.TryGetValue(p.ActorNumber, out float kickedAt)) {
                    // A player who is still present RetryGraceSeconds after the kick is banned.
                    // banned.Add fails for repeats, so each ban is sent once.
                    if (Time.unscaledTime - kickedAt > RetryGraceSeconds && banned.Add(p.ActorNumber)
                        && NetworkManager.instance != null) {
                        NetworkManager.instance.BanPlayer(p);
                    }
                    // Refused players are never checked or kicked again while in this room.
                    continue;
                }

                if (!(p.CustomProperties[ModsKey] is string theirs)) {
                    // A missing list is tolerated for JoinGraceSeconds from first sight, which
                    // gives a new joiner time to publish.
                    if (!firstSeen.TryGetValue(p.ActorNumber, out float since)) {
                        firstSeen[p.ActorNumber] = Time.unscaledTime;
                    } else if (Time.unscaledTime - since > Plugin.JoinGraceSeconds.Value) {
                        Refuse(p, "did not report their mods (DrataZa missing)");
                    }
                    continue;
                }

                // Only mods the host lacks count; a host with more mods passes everyone. Empty
                // entries from splitting are dropped.
                List<string> extra = theirs.Split(',').Where(g => g.Length > 0 && !mineSet.Contains(g)).ToList();
                if (extra.Count > 0) {
                    Refuse(p, "runs mods you don't: " + string.Join(", ", extra));
                }
            }
        }

        static void Refuse(Player p, string why) {
            // Recorded before the kick, so the next pass goes to the ban branch instead of kicking
            // again.
            refused[p.ActorNumber] = Time.unscaledTime;
            Plugin.Log.LogWarning("Refused " + p.NickName + ": " + why);
            // A failing notice must not stop the kick.
            try {
                SemiFunc.UIFocusText(p.NickName + " refused: mod list differs", Color.white, new Color(1f, 0.55f, 0f), 4f);
            } catch { }

            if (NetworkManager.instance != null) {
                NetworkManager.instance.KickPlayer(p);
            }
        }

        static void ClientCheck() {
            if (pendingReason != null) {
                return;
            }

            Player host = PhotonNetwork.MasterClient;
            if (!(host?.CustomProperties[CheckKey] is bool v && v)) {
                return;
            }
            if (!(host.CustomProperties[ModsKey] is string theirs)) {
                return;
            }

            HashSet<string> hostSet = new HashSet<string>(theirs.Split(','));
            // Plugin names where BepInEx knows them, GUIDs otherwise.
            List<string> missing = mineSet.Where(g => !hostSet.Contains(g))
                .Select(g => Chainloader.PluginInfos.TryGetValue(g, out PluginInfo pi) ? pi.Metadata.Name : g)
                .ToList();
            if (missing.Count == 0) {
                return;
            }

            // This reason is shown only after leaving the room, since ShowPending runs only
            // outside one, so a client the host kicks learns why once back at the main menu. Until
            // then pendingReason stops further checks.
            pendingReason = "The host is not running:\n<b>" + string.Join(", ", missing)
                + "</b>\nRemove " + (missing.Count == 1 ? "it" : "them") + " to join.";
            Plugin.Log.LogWarning("Host will refuse this game. "
                + pendingReason.Replace("\n", " "));
        }

        // How long a refused player may stay before being banned.
        const float RetryGraceSeconds = 5f;
        // How long the main menu must be up before the popup shows.
        const float MenuDelay = 2f;

        static void ShowPending() {
            if (pendingReason == null) {
                return;
            }

            // Waits until the main menu is up.
            if (RunManager.instance == null || MenuManager.instance == null || !SemiFunc.IsMainMenu()) {
                menuTime = 0;
                return;
            }
            // Each call counts as a quarter second, so the popup waits for eight calls in a row
            // with the main menu up. Leaving the menu resets the count.
            if ((menuTime += 0.25f) < MenuDelay) {
                return;
            }

            string text = pendingReason;
            // Cleared before showing, so a popup that throws is not retried on every call.
            pendingReason = null;
            try {
                MenuManager.instance.PagePopUp("Sytevel Lock", new Color(1f, 0.55f, 0f), text, "OK", true);
            } catch { }
        }
    }

    // Draws the run's maps, MapChoices of them, and offers only those. It holds them
    // for a round and puts the list in the room so everyone sees the same ones.
    internal static class MapChoice {

        const string RoomKey = "sytevelMaps";
        const string RandomName = "Random";

        static Type mapVote;
        static Type optionType;
        static FieldInfo optionsField;
        static FieldInfo votesField;
        static FieldInfo votesValuesField;
        static FieldInfo wonField;
        static FieldInfo busyField;
        static PropertyInfo levelProp;
        static PropertyInfo buttonProp;
        static PropertyInfo randomProp;
        static MethodInfo lastPlayed;
        static readonly List<object> shown = new List<object>();
        // Whether Map Vote's live option list is still the one last set here, so it
        // can be rewritten.
        static bool own;
        // Offered, and not visibly gone. Random draws from these rather than from
        // every map, so the short list holds when Random is rolled.
        static readonly List<string> offered = new List<string>();
        // Map Vote's Random button.
        static object randomOption;
        static readonly List<object> left = new List<object>();

        static string hostList;
        static string applied;

        internal static void Apply(Harmony harmony) {
            try {
                if (!Chainloader.PluginInfos.ContainsKey("ExampleDev.MapVote")) {
                    return;
                }

                // Map Vote's types are looked up by name rather than referenced.
                mapVote = AccessTools.TypeByName("MapVote.MapVote");
                optionType = AccessTools.TypeByName("MapVote.VoteOptionButton");
                optionsField = AccessTools.Field(mapVote, "VoteOptionButtons");
                levelProp = AccessTools.Property(optionType, "Level");
                buttonProp = AccessTools.Property(optionType, "Button");
                randomProp = AccessTools.Property(optionType, "IsRandomButton");
                lastPlayed = AccessTools.Method(mapVote, "HasBeenLastPlayed");
                MethodInfo popup = AccessTools.Method(mapVote, "CreateVotePopup");
                // Without these the short list cannot work, and mapVote null also keeps Tick off.
                if (optionsField == null || levelProp == null || buttonProp == null
                    || randomProp == null || popup == null) {
                    Plugin.Log.LogWarning("Map Vote has changed; the short list is off.");
                    mapVote = null;
                    return;
                }

                harmony.Patch(popup, postfix: new HarmonyMethod(typeof(MapChoice), nameof(AfterPopup)));
                Plugin.Log.LogInfo("Map Vote short list ready.");

                // Steers a Random win onto the offered maps.
                votesField = AccessTools.Field(mapVote, "CurrentVotes");
                votesValuesField = votesField == null ? null : AccessTools.Field(votesField.FieldType, "Values");
                wonField = AccessTools.Field(mapVote, "WonMap");
                busyField = AccessTools.Field(mapVote, "DisableInput");
                MethodInfo eligible = AccessTools.Method(mapVote, "GetEligibleOptions");
                MethodInfo won = AccessTools.Method(mapVote, "GetWinningMap");
                // Without these, Eligible and Winner are not patched.
                if (votesValuesField == null || wonField == null || busyField == null
                    || eligible == null || won == null) {
                    Plugin.Log.LogWarning("Map Vote has changed; Random draws only from the offered maps.");
                    return;
                }
                harmony.Patch(eligible, postfix: new HarmonyMethod(typeof(MapChoice), nameof(Eligible)));
                harmony.Patch(won, postfix: new HarmonyMethod(typeof(MapChoice), nameof(Winner)));
                Plugin.Log.LogInfo(Plugin.MapRandomAny.Value
                    ? "Map Vote Random ready: a Random win draws from every map."
                    : "Map Vote Random ready: a Random win draws from the offered maps.");
            } catch (Exception ex) {
                // A failure anywhere disables the short list entirely.
                mapVote = null;
                Plugin.Log.LogWarning("Map Vote short list failed: " + ex.Message);
            }
        }

        // After Map Vote builds its popup: the host draws the maps, clients take the
        // room's list.
        static void AfterPopup() {
            try {
                shown.Clear();
                foreach (object o in (System.Collections.IEnumerable) optionsField.GetValue(null)) {
                    shown.Add(o);
                }
                // Kept separately because Eligible may reduce the eligible options to this one.
                randomOption = shown.FirstOrDefault(o => (bool) randomProp.GetValue(o));

                // What the live list holds now.
                left.Clear();
                // A copy of the live list, so later changes to it by Map Vote can be detected.
                left.AddRange(shown);
                own = true;

                // Cleared so the Filter below always runs for a new popup.
                applied = null;
                if (SemiFunc.IsMasterClientOrSingleplayer()) {
                    // The list is kept across popups within one round, so reopening the vote
                    // offers the same maps.
                    if (hostList == null || !hostList.StartsWith(Round() + "|")) {
                        Pick();
                    }
                    Filter(hostList);
                } else {
                    Filter(RoomList());
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Map Vote short list: " + ex.Message);
            }
        }

        // Clients apply the host's list whenever it or the round changes; the host
        // drops its list once the round moves on.
        internal static void Tick() {
            if (mapVote == null || RunManager.instance == null) {
                return;
            }

            if (SemiFunc.IsMasterClientOrSingleplayer()) {
                // A new round needs a new list.
                if (hostList != null && !hostList.StartsWith(Round() + "|")) {
                    // Sharing an empty value makes clients show every option until the host picks
                    // again.
                    hostList = null;
                    Share("");
                }
                return;
            }

            string list = RoomList();
            // The key is "list@round", so a change to either one re-filters while a popup is
            // showing.
            if (shown.Count > 0 && list + "@" + Round() != applied) {
                Filter(list);
            }
        }

        // Names the round: levels completed and the current level, or "menu" while
        // in the lobby menu.
        static string Round() {
            RunManager run = RunManager.instance;
            // The lobby menu is treated as a round of its own regardless of the level counts.
            if (run.levelCurrent != null && SemiFunc.RunIsLobbyMenu()) {
                return "menu";
            }
            // With 2 levels completed and current level L, this gives "2:L".
            return run.levelsCompleted + ":" + (run.levelCurrent != null ? run.levelCurrent.name : "");
        }

        static void Pick() {
            // The levels in the run's pool, by name, as Map Vote offers them.
            List<string> names = RunManager.instance.levels
                .Where(l => l != null)
                .Select(l => l.name)
                .Distinct()
                .ToList();

            // Maps not last played are preferred, as long as there are enough of them.
            List<string> unplayed = names
                .Where(n => lastPlayed == null || !(bool) lastPlayed.Invoke(null, new object[] { n }))
                .ToList();
            int choices = Plugin.MapChoices.Value;
            // If too few maps are unplayed, every map is eligible again. With MapChoices 3 and
            // only 2 unplayed, all names form the pool.
            List<string> pool = unplayed.Count >= choices ? unplayed : names;

            List<string> pick = new List<string>();
            // Drawn without repeats, so the pick is shorter when the pool has fewer maps than
            // choices. A zero count gives "round|", which Filter treats as no list, so every
            // option stays visible.
            while (pick.Count < choices && pool.Count > 0) {
                int at = UnityEngine.Random.Range(0, pool.Count);
                pick.Add(pool[at]);
                pool.RemoveAt(at);
            }

            hostList = Round() + "|" + string.Join("|", pick);
            Share(hostList);
        }

        // Setting these needs master-client rights, which is why the host is the one
        // that builds the list.
        static void Share(string value) {
            // Room properties are set only by the master client. In singleplayer the list lives
            // only in hostList.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, value } });
            }
        }

        static string RoomList() {
            return PhotonNetwork.InRoom
                ? PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] as string
                : null;
        }

        static void Filter(string list) {
            // Recorded before the early return, so a popup that is gone is not filtered again
            // until the list or round changes.
            applied = list + "@" + Round();
            if (shown.Any(o => !(buttonProp.GetValue(o) is UnityEngine.Object u) || u == null)) {
                // A button has been destroyed, so the popup is gone.
                shown.Clear();
                return;
            }

            HashSet<string> keep = null;
            if (!string.IsNullOrEmpty(list)) {
                string[] parts = list.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // A list from another round is ignored and everything is shown, so a stale room
                // value never hides the current maps.
                if (parts[0] == Round() && parts.Length > 1) {
                    keep = new HashSet<string>(parts.Skip(1));
                }
            }

            System.Collections.IList live = (System.Collections.IList) optionsField.GetValue(null);

            // The live list is rewritten to the visible options as well, unless it
            // has changed since it was last set.
            own = own && live.Count == left.Count && left.All(live.Contains);
            if (own) {
                live.Clear();
                left.Clear();
            }

            offered.Clear();
            foreach (object o in shown) {
                bool random = (bool) randomProp.GetValue(o);
                // Random always stays visible.
                bool visible = keep == null || random || keep.Contains((string) levelProp.GetValue(o));

                SetVisible(buttonProp.GetValue(o), visible);

                if (visible) {
                    if (!random) {
                        offered.Add((string) levelProp.GetValue(o));
                    }
                    if (own) {
                        live.Add(o);
                        left.Add(o);
                    }
                }
            }
        }

        // Leaves only Random eligible when it leads the vote, or when the won map is
        // no longer among the options while input is still disabled.
        static void Eligible(object __result) {
            try {
                System.Collections.IList list = __result as System.Collections.IList;
                if (list == null || randomOption == null) {
                    return;
                }
                string won = wonField.GetValue(null) as string;
                // The vote counts as settled when a map has won, input is disabled, and that map
                // is not among the eligible options. Random is then left as the only eligible
                // option.
                bool settled = won != null && (bool) busyField.GetValue(null)
                    && !list.Cast<object>().Any(o => (string) levelProp.GetValue(o) == won);
                if (!RandomOnTop() && !settled) {
                    return;
                }

                list.Clear();
                list.Add(randomOption);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Map Vote Random: " + ex.Message);
            }
        }

        static void Winner(ref string __result) {
            try {
                if (__result != RandomName) {
                    return;
                }
                // The offered maps, or every map with MapRandomAny, preferring those
                // not last played.
                List<string> all = RunManager.instance.levels
                    .Where(l => l != null).Select(l => l.name).Distinct().ToList();
                // Copied, so a later Filter cannot change the pool during the draw.
                List<string> pool = Plugin.MapRandomAny.Value ? all : offered.ToList();
                List<string> fresh = pool.Where(n => lastPlayed == null || !(bool) lastPlayed.Invoke(null, new object[] { n })).ToList();
                // Falls back from maps not last played, to the whole pool, to every map. With
                // three offered and one last played, the draw is from two.
                List<string> names = fresh.Count > 0 ? fresh : (pool.Count > 0 ? pool : all);
                __result = names[UnityEngine.Random.Range(0, names.Count)];
                Plugin.Log.LogInfo("Map Vote: Random won; next map " + __result + ", drawn from " + names.Count + " maps.");
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Map Vote Random: " + ex.Message);
            }
        }


        // True when Random has votes and no map has more.
        static bool RandomOnTop() {
            object votes = votesField.GetValue(null);
            if (!(votesValuesField.GetValue(votes) is System.Collections.IDictionary all) || all.Count == 0) {
                return false;
            }
            Dictionary<string, int> tally = new Dictionary<string, int>();
            foreach (object v in all.Values) {
                if (v is string name) {
                    tally[name] = tally.TryGetValue(name, out int c) ? c + 1 : 1;
                }
            }
            tally.TryGetValue(RandomName, out int random);
            // A tie counts as Random on top. With Random 2 and A 2 this is true; with A 3 it is
            // false.
            return random > 0 && tally.All(c => c.Key == RandomName || c.Value <= random);
        }

        // Through the scroll view element's visibility where there is one, otherwise
        // by activating the button's object.
        static void SetVisible(object button, bool visible) {
            if (button == null) {
                return;
            }
            object element = AccessTools.Property(button.GetType(), "repoScrollViewElement")?.GetValue(button);
            PropertyInfo vis = element == null ? null : AccessTools.Property(element.GetType(), "visibility");
            if (vis != null) {
                vis.SetValue(element, visible);
            } else if (button is Component c) {
                c.gameObject.SetActive(visible);
            }
        }
    }

    // Moves the lobby page's Mods and Map Vote buttons into its button bar. Once
    // they're moved, there's nothing left to find and it does nothing.
    internal static class LobbyButtons {
        const float GameSpacing = -12f;

        internal static void Tick() {
            MenuPageLobby lobby = MenuPageLobby.instance;
            if (lobby == null) {
                return;
            }

            // Find searches only the path under the page. Once a button is moved under the bar it
            // is no longer found here, which makes later calls return early.
            Transform vote = lobby.transform.Find("Button - Map Vote");
            Transform mods = lobby.transform.Find("Button - Mods");
            if (vote == null && mods == null) {
                // Nothing to move.
                return;
            }

            // The page's button bar.
            Transform bar = lobby.transform.Find("HorizontalLayoutGroup/CenterGroup");
            // Without the bar nothing is moved, and the search repeats on the next call.
            if (bar == null) {
                return;
            }

            // false keeps the buttons' local layout values rather than their world position.
            vote?.SetParent(bar, false);
            mods?.SetParent(bar, false);
            // Found again under the bar and put first, Mods then Map Vote.
            vote = bar.Find("Button - Map Vote");
            mods = bar.Find("Button - Mods");
            // Indexes 0 and 1 put both ahead of the bar's own buttons.
            int at = 0;
            if (mods != null) {
                mods.SetSiblingIndex(at++);
            }
            if (vote != null) {
                vote.SetSiblingIndex(at);
            }

            VerticalLayoutGroup grid = bar.GetComponent<VerticalLayoutGroup>();
            if (grid != null) {
                grid.spacing = GameSpacing;
            }
            // The layout is recalculated with the new children and spacing.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform) bar);
            Plugin.Log.LogInfo("Lobby buttons moved into the button bar, above Settings: "
                + string.Join(", ", new[] { mods != null ? "Mods" : null, vote != null ? "Map Vote" : null }
                    .Where(n => n != null)) + ".");
        }
    }

}
