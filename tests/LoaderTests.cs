using System.IO;
using System;
using HarmonyLib;
using Xunit;

public class LoaderTests : Session
{
    [Fact]
    public void LoadsReadsItsConfigAndTheCoinSoundAndUnpatchesOnQuit()
    {
        var output = Play("wait 2");

        Assert.Contains("[Info   :PEAKSHOP] Plugin PEAKSHOP is loaded! Press Alt+B to open the shop.", output);
        Assert.Contains($"Looking for audio files in: {Path.GetDirectoryName(typeof(PEAKSHOP.Plugin).Assembly.Location)}", output);
        Assert.Contains("coin.wav", output);
        Assert.Contains("Audio system ready!", output);
        var config = File.ReadAllText(ConfigFile);
        foreach (var part in new[] { "[Keybinds]", "[General]", "[Audio]", "[UI]", "[Items]", "[Luggage]", "OpenSummitSupplyShop = B",
                     "Pirates Compass_Enable = true", "Pirates Compass_Price = 10", "LuggageCursed_Max = 20", "Kiln_LuggageEpic_Min = 10" })
            Assert.Contains(part, config);

        var luggageEvent = AccessTools.Method(typeof(GlobalEvents), nameof(GlobalEvents.TriggerLuggageOpened));
        Assert.Single(Harmony.GetPatchInfo(luggageEvent)!.Postfixes);
        Play("quit");
        Assert.Empty(Harmony.GetPatchInfo(luggageEvent)?.Postfixes ?? []);
    }

    [Fact]
    public void CustomItemsLoadInTriplesAndAnyOtherCountIsRejected()
    {
        Configure("[General]\nCustomItems = Rope,10,65,Torch,5,109\n");
        Assert.Contains("Loaded 2 custom items.", Play("wait 0.1"));
        Game.Stop();

        Configure("[General]\nCustomItems = a,b\n");
        var output = Play("wait 2");
        Assert.Contains("[Warning:PEAKSHOP] Custom items CSV format invalid.", output);
        Assert.Contains("Plugin PEAKSHOP is loaded!", output);
    }

    [Fact]
    public void MissingCoinSoundIsTriedThreeTimesAndThePluginKeepsRunning()
    {
        var sound = Path.Combine(AppContext.BaseDirectory, "coin.wav");
        var aside = Path.Combine(Path.GetTempPath(), $"coin-{Guid.NewGuid()}.wav");
        File.Move(sound, aside);
        try
        {
            var output = Play("wait 8", "host", "keys PageDown");

            Assert.Contains("No .wav or .ogg files found", output);
            for (var attempt = 1; attempt <= 3; attempt++)
                Assert.Contains($"Audio loading attempt {attempt} failed, retrying...", output);
            Assert.Contains("[Error  :PEAKSHOP] Failed to load audio after all attempts.", output);
            Assert.Contains("Debug mode enabled, added 10 coins. Total: 10", output);
        }
        finally
        {
            File.Move(aside, sound);
        }
    }
}
