using Xunit;

public class LuggageTests : Session
{
    private const string Ranges = "[Luggage]\nAlpine_LuggageBig_Min = 6\nAlpine_LuggageBig_Max = 6\n";

    [Fact]
    public void LuggageGivesItsRangeWithAPopupAndTheCoinSoundForThreeSeconds()
    {
        Configure(Ranges + "[Audio]\nCoinSoundVolume = 50\n");

        var output = Play("wait 2", "host", "biome Alpine", "luggage LuggageBig", "screen");

        Assert.Contains("Text \"+6 COINS\" size 60 colour #FFD700", output);
        Assert.Contains("Playing coin at volume 0.5", output);
        Assert.Contains("Text \"+6 COINS\"", Play("wait 2.5", "screen"));
        Assert.DoesNotContain("Text \"", Play("wait 0.5", "screen"));
        Assert.Contains("Total: 16", Play("keys PageDown"));
    }

    [Fact]
    public void SpecialLuggageGoesBySpawnPoolEpicAndOrdinaryByBiomeAndUnknownNamesOrZeroRollsGiveNothing()
    {
        Configure(Ranges + "LuggageCursed_Min = 17\nLuggageCursed_Max = 17\nAlpine_LuggageEpic_Min = 8\nAlpine_LuggageEpic_Max = 8\n" +
                  "Alpine_LuggageSmall_Min = 0\nAlpine_LuggageSmall_Max = 0\n");
        Play("wait 2", "host", "biome Alpine");

        Assert.Contains("+17 COINS", Play("luggage LuggageCursed", "screen"));
        Assert.Contains("+8 COINS", Play("luggage LuggageClimber", "screen"));
        Assert.Contains("+6 COINS", Play("luggage LuggageBig", "screen"));
        var nothing = Play("wait 3", "luggage LuggageHuge", "luggage LuggageSmall", "screen");
        Assert.DoesNotContain("Playing", nothing);
        Assert.DoesNotContain("Text \"", nothing);
        Assert.Contains("Total: 41", Play("keys PageDown"));
    }

    [Fact]
    public void FirstBiomeFoundIsKeptUntilTheNextScene()
    {
        Configure(Ranges);
        Play("wait 2", "host");

        Assert.DoesNotContain("COINS", Play("luggage LuggageBig", "biome Alpine", "luggage LuggageBig", "screen"));
        Assert.Contains("+6 COINS", Play("scene Mountain", "luggage LuggageBig", "screen"));
    }

    [Theory]
    [InlineData(false, "Total: 10")]
    [InlineData(true, "Total: 20")]
    public void AirportResetsTheCoinsUnlessTheyPersist(bool persist, string total)
    {
        Configure($"[General]\nPersistCoinsBetweenRuns = {persist}\n");

        var output = Play("wait 2", "host", "keys PageDown", "scene Airport", "keys PageDown", "keys PageDown");

        Assert.Equal(!persist, output.Contains("Coins reset to 0 at airport."));
        Assert.Contains(total, output);
    }

    [Fact]
    public void OutsideARoomLuggageGivesNothing()
    {
        var output = Play("wait 2", "biome Alpine", "luggage LuggageCursed", "screen");

        Assert.DoesNotContain("Playing", output);
        Assert.DoesNotContain("COINS", output);
    }

    [Fact]
    public void BadHexColourFallsBackToYellow()
    {
        Configure("[UI]\nCoinNotificationColor = #FFF\nCoinNotificationSize = 40\n");

        var output = Play("wait 2", "host", "luggage LuggageAncient", "screen");

        Assert.Contains("Failed to parse hex color '#FFF', using yellow as fallback.", output);
        Assert.Contains("size 40 colour #FFEB04", output);
    }
}
