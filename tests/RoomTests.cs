using System;
using System.IO;
using System.Text;
using Xunit;

public class RoomTests : Session
{
    private const string Debug = "Debug mode enabled, added 10 coins.";

    private static string Published(string props) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(props.Split("dratevia.PEAKShop_shopConfig = ")[1].Split('\n')[0].Trim()));

    [Fact]
    public void HostAllowsTheShopAndPublishesItsConfigAgainWhenAPlayerEnters()
    {
        Assert.DoesNotContain(Debug, Play("wait 2", "keys PageDown"));

        var output = Play("host", "props", "keys PageDown");
        var config = Published(output);
        foreach (var line in new[] { "PRICE_Antidote=25", "MIN_Shore_LuggageBig=3", "MAX_LuggageAncient=20", "ENABLE_Pirate's Compass=True", "PERSIST_COINS=False" })
            Assert.Contains(line, config);
        Assert.Contains(Debug + " Total: 10", output);

        Play("config stale");
        Assert.Equal(config, Published(Play("enter", "props")));
    }

    [Fact]
    public void ClientTakesTheHostsConfigForTheSessionWithoutSavingItAndRebuildsTheOpenShop()
    {
        Assert.DoesNotContain(Debug, Play("wait 2", "join", "keys PageDown"));

        var output = Play($"config {Encode("ENABLE_Antidote=True\nPRICE_Antidote=3\nPERSIST_COINS=True\n")}", "keys PageDown", "keys LeftAlt B", "screen");

        Assert.Contains(Debug, output);
        Assert.StartsWith("Label \"3 coins\"", Line(output, "Label", "Label \"Antidote\""));
        Assert.Contains("Label \"Items: 88\"", output);
        var config = File.ReadAllText(ConfigFile);
        Assert.Contains("Antidote_Price = 25", config);
        Assert.Contains("PersistCoinsBetweenRuns = false", config);

        output = Play($"config {Encode("ENABLE_Antidote=False\n")}", "screen");
        Assert.Contains("Label \"Items: 87\"", output);
        Assert.DoesNotContain("Label \"Antidote\"", output);
        Assert.Contains("Antidote_Enable = true", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void LosingMasterTurnsTheShopOffUntilItComesBackAndLeavingTurnsItOff()
    {
        Play("wait 2", "host", "enter", $"config {Encode("PRICE_Antidote=25\n")}");

        Assert.DoesNotContain(Debug, Play("master", "keys PageDown"));
        var output = Play("master", "keys PageDown", "props");
        Assert.Contains(Debug, output);
        Assert.Contains("MIN_Shore_LuggageBig=3", Published(output));
        Assert.DoesNotContain("Debug mode", Play("leave", "keys PageDown"));
    }

    [Fact]
    public void DebugKeyTogglesOncePerPressAndGivesCoinsOnlyWhenTurnedOn()
    {
        var output = Play("wait 2", "host", "keys PageDown", "keys PageDown", "keys PageDown");

        Assert.Equal(2, Count(output, Debug));
        Assert.Equal(1, Count(output, "Debug mode disabled."));
        Assert.Contains("Total: 20", output);
    }

    [Fact]
    public void UnpackIgnoresUnknownItemsAndMalformedLines()
    {
        var output = Play("wait 2", "join",
            $"config {Encode("PRICE_Nonexistent=5\nno separator\nPRICE_Antidote=abc\nENABLE_Bandages=maybe\nMIN_Shore_LuggageBig=9\n")}");

        Assert.DoesNotContain("Error", output);
        var config = Published(Play("master", "props"));
        Assert.Contains("MIN_Shore_LuggageBig=9", config);
        Assert.Contains("PRICE_Antidote=25", config);
        Assert.Contains("ENABLE_Bandages=True", config);
        Assert.DoesNotContain("Nonexistent", config);
    }
}
