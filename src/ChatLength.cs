using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace DrataZa;

/// <summary>
/// Raises the chat's letter limit: in each of the chat manager's input
/// methods listed below, every 50 the game uses as the limit is replaced
/// by a call that returns the configured number of letters.
/// </summary>
internal static class ChatLength
{
    // the game's own letter limit
    private const int MaxLettersPerLine = 50;

    private static readonly string[] Places =
    {
        "ChatPasteLogic",
        "StateActive",
        "GamepadTextInputShow",
        "GamepadTextInputSubmitted",
    };

    internal static void Apply(Harmony harmony)
    {
        try
        {
            // At the game's own limit nothing is patched.
            if (Plugin.ChatLetters.Value == MaxLettersPerLine) return; // the game's own length
            var done = 0;
            foreach (var name in Places)
            {
                var method = AccessTools.Method(typeof(ChatManager), name);
                // A missing method is skipped and the others are still patched.
                if (method == null) { Plugin.Log.LogWarning($"Chat length: {name} not found."); continue; }
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ChatLength), nameof(Longer)));
                done++;
            }
            Plugin.Log.LogInfo($"Chat length ready: {Plugin.ChatLetters.Value} letters ({done} of {Places.Length} places).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Chat length failed: {e.Message}"); }
    }

    // the number every place reads
    internal static int Most() => Plugin.ChatLetters.Value;

    /// <summary>
    /// Swaps every constant 50, in short or long form, for a call to Most, so the limit is read
    /// each time the code runs. Labels and exception blocks move onto the call so jumps to that
    /// spot still land. Any other 50 in these methods is swapped too.
    /// </summary>
    private static IEnumerable<CodeInstruction> Longer(IEnumerable<CodeInstruction> code)
    {
        var most = AccessTools.Method(typeof(ChatLength), nameof(Most));
        foreach (var line in code)
            if ((line.opcode == OpCodes.Ldc_I4_S || line.opcode == OpCodes.Ldc_I4)
                && Convert.ToInt32(line.operand) == MaxLettersPerLine)
                yield return new CodeInstruction(OpCodes.Call, most).MoveLabelsFrom(line).MoveBlocksFrom(line);
            else
                yield return line;
    }
}
