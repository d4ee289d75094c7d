/*
 * Tests lantern items. Host runs check recipe unlocking, crafted custom data, tooltips, and
 * retired and legacy items. Direct calls check LanternFuelRules, and check that LanternVariants.Of
 * reads bad stored text as 0.
 */
using OctoPack_addon_Lantern;
using Xunit;

namespace OctoPackLantern.Tests;

public class ItemTests
{
    const string ThorResources = "give Iron 10; give Chain 1; give Crystal 6; give YggdrasilWood 10; give Eitr 15; give Thunderstone 1; give SurtlingCore 5";

    [Fact]
    public void AuraRecipesOpenOnceEitrIsKnownAndCraftingMarksTheLantern()
    {
        // The first craft prints nothing crafted because no lantern materials were given. After
        // learning Eitr and waiting 2.5 s, the Thor's Fury recipe turns on and ThorResources pays
        // for it.
        var output = HostRun.Run("wait 0.5; recipes; craft Recipe_OctoPack_addon_Lantern; learn Eitr; wait 2.5; recipes; " + ThorResources
            + "; craft Recipe_OctoPack_AuraLantern_2; tooltip 1");
        Assert.Contains("recipe Recipe_OctoPack_AuraLantern_2 \"Thor's Fury\" station=blackforge enabled=False", output);
        Assert.Contains("recipe Recipe_OctoPack_AuraLantern_2 \"Thor's Fury\" station=blackforge enabled=True", output);
        Assert.Contains("recipe Recipe_OctoPack_addon_Lantern \"OctoPack Lantern\" station=piece_artisanstation enabled=True available=False needs 10 Iron + 1 Chain + 4 Crystal + 1 CandleWick + 20 Resin", output);
        Assert.Contains("nothing crafted", output);
        // The crafted lantern carries variant 2 and an empty 0|0 fuel record, and it is not
        // equipped.
        Assert.Contains("crafted item 1: Lantern \"Thor's Fury\" x1 main type=Torch icon=OctoPack_LanternIcon {OctoPack_addon_Lantern.Variant.v1=2, OctoPack_addon_Lantern.Item.v1=1, OctoPack_addon_Lantern.Fuel.v1=0|0, OctoPack_addon_Lantern.Equipped.v1=0}", output);
        Assert.Contains("Ready for first lighting with backpack refined Eitr.", output);
        Assert.Contains("Uses refined Eitr from your backpack slots. One refined Eitr from your backpack slots lasts 25 minutes.", output);
        Assert.DoesNotContain("item 2:", output.Substring(output.LastIndexOf("craft Recipe_OctoPack_AuraLantern_2")));
    }

    [Fact]
    public void RetiredHookCannotBeEquippedAndLegacyLanternKeepsItsFuel()
    {
        // The first item carries only the retired BeltItem key, so it can be neither used nor
        // equipped. The second carries Evtemex keys, which are rewritten to OctoPack keys, and its
        // 300 s of fuel shows as 5 min.
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.BeltItem.v1=1; give Lantern 1 pack Evtemex.BackpackLantern.Item.v1=1 Evtemex.BackpackLantern.Fuel.v1=300|0; "
            + "wait 0.2; use 1; equip 1; items; tooltip 2");
        Assert.Contains("item 1: Lantern \"Retired Lantern Hook\" x1 pack type=Material icon=none {OctoPack_addon_Lantern.BeltItem.v1=1}", output);
        Assert.Contains("equipped: False", output);
        Assert.Contains("OctoPack_addon_Lantern.Item.v1=1, OctoPack_addon_Lantern.Fuel.v1=300|0}", output);
        Assert.Contains("Loaded fuel: 5 min", output);
        Assert.Contains("A resin-fed hanging lantern. Equip using an unlocked backpack slot.", output);
    }

    [Fact]
    public void FuelRulesFollowTheVariant()
    {
        // 600 s and 1500 s are the 10 and 25 minutes of one fuel item. Variant 6 has no fuel
        // resource.
        Assert.Equal("Resin", LanternFuelRules.Resource(0));
        Assert.Equal("Eitr", LanternFuelRules.Resource(3));
        Assert.Null(LanternFuelRules.Resource(6));
        Assert.Equal(600d, LanternFuelRules.Duration(0));
        Assert.Equal(1500d, LanternFuelRules.Duration(5));
        Assert.True(LanternFuelRules.NeedsNearbyLight(0));
        Assert.False(LanternFuelRules.NeedsNearbyLight(1));
        // The same 900|0 record needs relighting for variant 0 but not for variant 2.
        Assert.True(LanternFuelRules.Decode("900|0", 0).NeedsRelight);
        Assert.False(LanternFuelRules.Decode("900|0", 2).NeedsRelight);
    }

    [Theory]
    [InlineData("6", 6)]
    [InlineData("3", 3)]
    [InlineData("7", 0)]
    [InlineData("-1", 0)]
    [InlineData("three", 0)]
    [InlineData("", 0)]
    public void VariantOfBadDataIsPlain(string stored, int kind)
    {
        // Per the inline data, out-of-range numbers, words and empty text all read as the plain
        // variant 0.
        var item = new ItemDrop.ItemData();
        item.m_customData[LanternVariants.Key] = stored;
        Assert.Equal(kind, LanternVariants.Of(item));
    }
}
