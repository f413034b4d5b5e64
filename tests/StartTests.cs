/*
 * Reads the config file written at start and checks that every static non-public ConfigEntry field
 * of the plugin is bound as a "name = " line, that the chat letter setting is 80, and that the log
 * holds the ready line of every fix.
 */
using System.IO;
using Xunit;

[Collection("host")]
public class StartTests(Host host)
{
    [Fact]
    public void TheStartBindsEverySettingAndEachFixSaysItIsReady()
    {
        var cfg = File.ReadAllText(host.DrataZaConfig);
        foreach (var field in typeof(DrataZa.Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            if (field.FieldType.Name.StartsWith("ConfigEntry")) Assert.Contains("\n" + field.Name + " = ", cfg);
        Assert.Contains("ChatLetters = 80", cfg);
        foreach (var ready in new[]
                 {
                     "Chat length ready", "Late Join Now level-change fix ready", "Late Join Now room record fix ready", "Quiet sounds ready",
                     "Mod settings lock ready", "Voodoo sound fix ready", "Gusher and Roaster sound fix ready", "RobeStalker pace fix ready",
                     "Level panel fix ready", "CCTV monitor fix ready", "Map Vote short list ready", "Map Vote Random ready",
                     "REPO Fidelity: the game's own picture is kept", "Room merge ready", "Level pictures fix ready", "Enemy sound fix ready",
                     "Mimic fix ready", "Mimic voices ready", "Mimic looks fix ready",
                 })
            Assert.Contains(ready, host.Log);
    }
}
