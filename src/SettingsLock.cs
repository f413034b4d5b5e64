using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace DrataZa;

/// <summary>
/// Stops anyone but the host reaching the mods' settings while they are in a
/// multiplayer game, so nobody can change them under the others.
///
/// The settings are opened through REPOConfig: opening a mod's menu is refused
/// with a message, and the menu's buttons are not laid out.
/// </summary>
internal static class SettingsLock
{
    internal static void Apply(Harmony harmony)
    {
        try
        {
            // Nothing is locked unless REPOConfig is loaded.
            if (!Chainloader.PluginInfos.ContainsKey("nickklmao.repoconfig")) return;
            var menu = AccessTools.TypeByName("REPOConfig.ConfigMenu");
            var create = menu == null ? null : AccessTools.Method(menu, "CreateModMenu");
            if (create == null)
            {
                Plugin.Log.LogWarning("Mod settings menu not found; it stays unlocked.");
                return;
            }
            harmony.Patch(create, prefix: new HarmonyMethod(typeof(SettingsLock), nameof(BlockOpen)));

            // The programs REPOConfig fills its menus with lay each button out
            // themselves: those are skipped while locked.
            int hidden = 0;
            foreach (var host in menu.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                foreach (var m in host.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                             | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var pars = m.GetParameters();
                    // Only methods whose name contains <Initialize>, that return nothing and take
                    // a single Transform are taken as button layouts.
                    if (!m.Name.Contains("<Initialize>") || m.ReturnType != typeof(void) || pars.Length != 1 || pars[0].ParameterType != typeof(Transform)) continue;
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(SettingsLock), nameof(HideButton)));
                    hidden++;
                }
            Plugin.Log.LogInfo($"Mod settings lock ready ({hidden} buttons).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Mod settings lock failed: " + e.Message);
        }
    }

    /// <summary>
    /// Checked again on every call, so the lock follows the player joining, leaving or becoming
    /// host.
    /// </summary>
    private static bool Locked() => Game.InMultiplayer() && !PhotonNetwork.IsMasterClient;

    /// <summary>
    /// A prefix returning false skips the original, so the button is not laid out while locked.
    /// </summary>
    private static bool HideButton() => !Locked();

    private static bool BlockOpen()
    {
        if (!Locked()) return true;
        try
        {
            // If the message cannot be shown, opening the menu is still refused.
            MenuManager.instance?.PagePopUp("Locked", new Color(1f, 0.55f, 0f),
                "Only the host can change mod settings during a multiplayer game.", "OK", true);
        }
        catch { }
        // False skips CreateModMenu, so the menu is never opened.
        return false;
    }
}
