using System;
using BepInEx;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// With REPO-Fidelity installed, keeps the game's own picture while Fidelity's
/// Pixelation switch is on, by reporting Fidelity's VR compatibility as active
/// for that time.  With the switch off, Fidelity's own picture is used.
///
/// The first time this runs, Fidelity's Pixelation, motion blur override,
/// chromatic aberration, lens distortion and film grain settings are switched on.
/// </summary>
internal static class FidelityLook
{
    /// <summary>
    /// Read by the postfix on every call; it is set before the patch is applied, so the postfix
    /// never sees it null.
    /// </summary>
    private static Func<bool> pixelation;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            if (!Plugin.FidelityGameLook.Value) return;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "Vippy.REPOFidelity", out var info)) return;
            var asm = info.Instance.GetType().Assembly;
            var settings = asm.GetType("REPOFidelity.Settings");
            var vrCompat = asm.GetType("REPOFidelity.VRCompat");
            var getPixel = settings != null
                ? AccessTools.PropertyGetter(settings, "Pixelation") : null;
            var getActive = vrCompat != null
                ? AccessTools.PropertyGetter(vrCompat, "Active") : null;
            if (getPixel == null || getActive == null)
            {
                Plugin.Log.LogWarning("REPO Fidelity not found as expected; its picture is left as it is.");
                return;
            }
            // Made into a delegate once, so each read of VR compatibility calls the getter without
            // reflection.
            pixelation = AccessTools.MethodDelegate<Func<bool>>(getPixel);
            // Done only on the first start: once the flag is saved, later starts leave the
            // player's own choices for these settings alone.
            if (!Plugin.FidelityLookSet.Value) SetOnce(settings);
            harmony.Patch(getActive,
                postfix: new HarmonyMethod(typeof(FidelityLook), nameof(GameLook)));
            Plugin.Log.LogInfo("REPO Fidelity: the game's own picture is kept while Fidelity's Pixelation switch is on (it is " +
                               (pixelation() ? "on" : "off, so Fidelity's HD picture is used") + ").");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("REPO Fidelity look failed: " + e.Message);
        }
    }

    /// <summary>Reports Fidelity's VR compatibility as active while its Pixelation switch is on.</summary>
    private static void GameLook(ref bool __result)
    {
        try
        {
            // Only turns false into true; an already active VR compatibility is left as it is.
            if (!__result && pixelation()) __result = true;
        }
        catch { }
    }

    /// <summary>
    /// The Fidelity settings switched on once, so that the game's own settings
    /// decide these effects.
    /// </summary>
    private static readonly string[] GameDecides =
        { "Pixelation", "MotionBlurOverride", "ChromaticAberration", "LensDistortion", "FilmGrain" };

    private static void SetOnce(Type settings)
    {
        var push = AccessTools.Method(settings, "PushPresetRevertSuppression");
        var pop = AccessTools.Method(settings, "PopPresetRevertSuppression");

        if (push != null) push.Invoke(null, null);
        try
        {
            foreach (var name in GameDecides)
                AccessTools.Property(settings, name)?.SetValue(null, true);
        }
        finally
        {
            // Popped in finally so the suppression is always released, even when a setter throws.
            pop?.Invoke(null, null);
        }
        // Set only after every setter has run: if one throws, the flag stays unset and the
        // settings are tried again on the next start.
        Plugin.FidelityLookSet.Value = true;
        Plugin.Log.LogInfo("REPO Fidelity: Pixelation turned on; motion blur, chromatic aberration, lens distortion and film grain follow the game's settings.");
    }
}
