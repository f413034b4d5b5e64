// The host's part and no more: BepInEx loads the other plugins' stand-ins, then DrataZa, and the
// engine runs three seconds of frames. What it prints is the plugins' log.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    /// <summary>Loads the plugins, DrataZa last, with their .cfg files in the config folder.</summary>
    public static void Start(string configFolder) => Chainloader.Load(configFolder,
        typeof(REPOLib.REPOLibPlugin), typeof(REPOConfig.REPOConfigPlugin), typeof(REPOFidelity.FidelityPlugin),
        typeof(Zichen_LateJoinNow.LateJoinNowPlugin), typeof(WesleysEnemies.WesleysEnemiesPlugin),
        typeof(RobeStalker.RobeStalkerPlugin), typeof(Krild_CCTV_Stalk_Ur_Friends.CctvPlugin),
        typeof(MapVote.MapVotePlugin), typeof(Mimic.Plugin), typeof(DrataZa.Plugin));

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example <config folder>");
            return 2;
        }
        Start(args[0]);
        Engine.Run(3f, 60f);
        return 0;
    }
}
