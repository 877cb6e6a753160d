using System.Linq;
using Xunit;

public class ShopTests : Session
{
    private string OpenShop(int debugPresses = 1) =>
        Play(new[] { "wait 2", "host" }.Concat(Enumerable.Repeat("keys PageDown", debugPresses)).Concat(new[] { "keys LeftAlt B", "screen" }).ToArray());

    [Fact]
    public void AltBOpensTheWindowAndFreesTheCursorAndAltBOrCloseShutsItAgain()
    {
        var screen = OpenShop();

        foreach (var part in new[] { "Box \"Summit Supply Shop\"", "Label \"Your Coins: 10\"", "Label \"Items: 88\"", "Button \"Close\"", "Cursor None, visible True" })
            Assert.Contains(part, screen);
        Assert.EndsWith("colour #4C4C4CCC", Line(screen, "Button \"Buy\"", "Label \"Antidote\""));
        Assert.EndsWith("colour #FFFFFF", Line(screen, "Button \"Buy\"", "Label \"Bandages\""));

        var closed = Play("keys LeftAlt B", "screen");
        Assert.DoesNotContain("Summit Supply Shop", closed);
        Assert.Contains("Cursor Locked, visible False", closed);

        Assert.Contains("Summit Supply Shop", Play("keys LeftAlt B", "screen"));
        closed = Play(ClickOn(screen, "Button \"Close\""), "screen");
        Assert.DoesNotContain("Summit Supply Shop", closed);
        Assert.Contains("Cursor Locked, visible False", closed);
        Assert.DoesNotContain("Summit Supply Shop", Play("keys B", "screen"));
    }

    [Fact]
    public void WithoutTheModifierTheShopKeyAloneOpensTheShop()
    {
        Configure("[Keybinds]\nUseModifierKey = false\n");

        Assert.Contains("Summit Supply Shop", Play("wait 2", "host", "keys B", "screen"));
    }

    [Fact]
    public void BuyingTakesTheCoinsAndPutsTheItemInAPocketButNotWhenUnaffordable()
    {
        var buy = BuyClick(OpenShop(5), "Antidote");

        var output = Play(buy, "screen", "inv");
        Assert.Contains("Item Antidote (ID: 2) added to inventory/backpack.", output);
        Assert.Contains("Playing coin", output);
        Assert.Contains("Label \"Your Coins: 5\"", output);
        Assert.Contains("Pockets: Antidote, empty, empty", output);

        output = Play(buy, "screen", "inv");
        Assert.DoesNotContain("Antidote (ID: 2)", output);
        Assert.Contains("Label \"Your Coins: 5\"", output);
        Assert.Contains("Pockets: Antidote, empty, empty", output);
    }

    [Fact]
    public void ItemsGoToPocketsThenTheBackpackThenTheHand()
    {
        Configure("[Items]\nBandages_Price = 0\n");
        var buy = BuyClick(OpenShop(), "Bandages");

        var output = Play(Enumerable.Repeat(buy, 8).Append("inv").ToArray());

        Assert.Equal(4, Count(output, "RPC SyncInventoryRPC to Others (10 bytes)"));
        Assert.Contains("Item Bandages added to backpack slot 3.", output);
        Assert.Contains("Item Bandages (ID: 7) spawned above head (inventory full).", output);
        Assert.Contains("Pockets: Bandages, Bandages, Bandages", output);
        Assert.Contains("Backpack: Bandages, Bandages, Bandages, Bandages", output);
        Assert.Contains("Hand: Bandages", output);
    }

    [Fact]
    public void BackpackTypeItemsGoToTheHand()
    {
        Configure("[Items]\nBackpack_Price = 0\n");

        var output = Play(BuyClick(OpenShop(), "Backpack"), "inv");

        Assert.Contains("Pockets: empty, empty, empty", output);
        Assert.Contains("Hand: Backpack", output);
    }

    [Fact]
    public void AnItemTheDatabaseLacksShowsAQuestionMarkAndTakesTheCoinsButGivesNothing()
    {
        var screen = OpenShop(5);
        Assert.StartsWith("Box \"?\"", Line(screen, "Box \"?\"", "Label \"Airline Food\""));
        Assert.StartsWith("Texture \"Antidote\"", Line(screen, "Texture", "Label \"Anti-Rope Spool\""));

        var output = Play(BuyClick(screen, "Anti-Rope Spool"), "screen", "inv");

        Assert.Contains("Item with ID 1 not found in database.", output);
        Assert.Contains("Could not find prefab name for itemID 1.", output);
        Assert.Contains("Label \"Your Coins: 5\"", output);
        Assert.Contains("Pockets: empty, empty, empty", output);
    }

    [Fact]
    public void ScrollingBringsLaterRowsIntoViewAndHidesEarlierOnes()
    {
        Assert.DoesNotContain("Label \"Rope Spool\"", OpenShop(5));

        var screen = Play("scroll 600", "screen");
        Assert.DoesNotContain("Label \"Antidote\"", screen);
        Assert.Contains("Pockets: Rope Spool", Play(BuyClick(screen, "Rope Spool"), "inv"));
    }

    [Fact]
    public void DisabledAndRepricedItemsShowSoInTheGrid()
    {
        Configure("[Items]\nAntidote_Enable = false\nBandages_Price = 3\n");

        var screen = OpenShop();

        Assert.Contains("Label \"Items: 87\"", screen);
        Assert.DoesNotContain("Label \"Antidote\"", screen);
        Assert.StartsWith("Label \"3 coins\"", Line(screen, "Label", "Label \"Bandages\""));
    }
}
