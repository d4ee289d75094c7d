/*
 * Drives scripted sessions that equip, fuel, relight, carry and lose the lantern, and checks
 * messages, item lists and the published state. It also checks FuelState and HandCarryPolicy
 * directly with fixed inputs. Each expected message or item line is matched as text in the session
 * output.
 */
using System;
using OctoPack_addon_Lantern;
using Xunit;

namespace OctoPackLantern.Tests;

public class WearTests
{
    /// <summary>
    /// Unlike the visual prelude, this gives the lantern to the main inventory, so a pack move is
    /// needed before it can be used.
    /// </summary>
    const string Lantern = "give Lantern 1 OctoPack_addon_Lantern.Item.v1=1";

    [Fact]
    public void EquipsFromAPackSlotAndBurnsRelightsAndExtinguishes()
    {
        // The first use fails because the lantern is not in a pack slot. After two 600-second
        // waits the fuel runs out. L is pressed once with no light nearby and again after a light
        // is placed 3m away and resin added. The relight key is then changed to K between two
        // tooltip reads.
        var output = HostRun.Run(Lantern + "; give Resin 2 pack; use 1; move 1 pack; use 1; wait 0.2; items; zdo; wait 600; items; wait 600; press L; "
            + "light 3 0 0; give Resin 5 pack; press L; zdo; press LeftShift+L; tooltip 1; config General RelightKey K; tooltip 1; items; use 1; zdo; items; save");
        Assert.Contains("MESSAGE: Put the lantern in an unlocked OctoPack slot first.", output);
        Assert.Contains("MESSAGE: Lantern equipped. F9 switches to off-hand.", output);
        Assert.Contains("item 1: Lantern \"OctoPack Lantern\" x1 pack equipped", output);
        // Using the lantern consumed one of the two Resin.
        Assert.Contains("item 2: Resin \"$item_resin\" x1 pack", output);
        Assert.Contains("published variant=0 equipped=True lit=True carry=1", output);
        Assert.Contains("MESSAGE: Lantern is out. Add resin to backpack slots and press L near another light.", output);
        Assert.Contains("MESSAGE: Move within 10m of another active light to relight.", output);
        Assert.Contains("MESSAGE: Lantern relit.", output);
        Assert.Contains("MESSAGE: Lantern extinguished.", output);
        Assert.Contains("Out — add backpack resin, then press L near another light.", output);
        Assert.Contains("Out — add backpack resin, then press K near another light.", output);
        // 599.8 is a 600-second fuel load minus the 0.2 seconds waited before the zdo dump.
        Assert.Contains("OctoPack_addon_Lantern.Equipped.v1=1, OctoPack_addon_Lantern.Fuel.v1=599.8", output);
        Assert.Contains("OctoPack_addon_Lantern.Equipped.v1=0, OctoPack_addon_Lantern.Fuel.v1=599.8", output);
        Assert.Contains("published variant=0 equipped=False lit=False carry=0", output);
    }

    [Fact]
    public void AuraLanternBurnsEitrAndRelightsAnywhere()
    {
        // Variant 4 burns Eitr and is relit with no light placed nearby.
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Variant.v1=4; give Eitr 3 pack; use 1; wait 1500; items; press LeftShift+L; press L; items");
        Assert.Contains("item 2: Eitr \"$item_eitr\" x1 pack", output);
        Assert.Contains("MESSAGE: Lantern relit.", output);
        // The Eitr count is still 1 after the relight, so relighting with fuel left takes none.
        Assert.Contains("item 2: Eitr \"$item_eitr\" x1 pack", output.Substring(output.LastIndexOf("> items")));
    }

    [Fact]
    public void WantedLanternInAPackSlotIsActivatedAgain()
    {
        // Stored with Equipped=1 and fuel text 120|0, the lantern must come back equipped at start
        // and after the mod is disabled and enabled. Moved to the main inventory, it shows as a
        // plain Torch.
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Equipped.v1=1 OctoPack_addon_Lantern.Fuel.v1=120|0; wait 0.1; items; "
            + "config General Enabled false; wait 0.1; config General Enabled true; wait 0.1; items; move 1 main; wait 0.1; items");
        Assert.Contains("item 1: Lantern \"OctoPack Lantern\" x1 pack equipped", output);
        Assert.Contains("item 1: Lantern \"OctoPack Lantern\" x1 pack equipped", output.Substring(output.IndexOf("config General Enabled true")));
        Assert.Contains("item 1: Lantern \"OctoPack Lantern\" x1 main type=Torch", output);
    }

    [Fact]
    public void CarryModeMovesTheLanternBetweenMountAndLeftHand()
    {
        // F9 before equipping fails. A shield blocks hand carry until it is unequipped. The hammer
        // allows it, and the battleaxe sends the lantern back to the mount.
        var output = HostRun.Run("press F9; " + Lantern + "; move 1 pack; give Resin 2 pack; use 1; press F9; zdo; press F9; give ShieldWood; equip 3; press F9; unequip 3; "
            + "give Hammer; equip 4; press F9; zdo; give Battleaxe; equip 5; zdo");
        Assert.Contains("MESSAGE: Equip a lantern from a backpack slot first.", output);
        Assert.Contains("MESSAGE: Off-hand lantern equipped.", output);
        Assert.Contains("published variant=0 equipped=True lit=True carry=2", output);
        Assert.Contains("MESSAGE: Lantern returned to its mount.", output);
        Assert.Contains("MESSAGE: Put away shields and two-handed weapons.\\nUse fists, a one-handed weapon or the build hammer.", output);
        var afterHammer = output.Substring(output.IndexOf("> equip 4"));
        Assert.Contains("MESSAGE: Off-hand lantern equipped.", afterHammer);
        Assert.Contains("published variant=0 equipped=True lit=True carry=2", afterHammer);
        // carry=1 after the battleaxe means the lantern went back on the mount.
        Assert.Contains("published variant=0 equipped=True lit=True carry=1", output.Substring(output.IndexOf("> equip 5")));
    }

    [Theory]
    [InlineData("", "tombstone: Lantern \"OctoPack Lantern\" x1 main type=Torch icon=OctoPack_LanternIcon {OctoPack_addon_Lantern.Item.v1=1, OctoPack_addon_Lantern.Equipped.v1=0", "tombstone: Wishbone \"OctoPack Lantern Arm\" x1 main type=Material")]
    [InlineData("globalkey DeathKeepEquip; ", "item 1: Lantern \"OctoPack Lantern\" x1 pack equipped", "item 2: Wishbone \"OctoPack Lantern Arm\" x1 pack equipped")]
    [InlineData("globalkey DeathDeleteUnequipped; ", "item 1: Lantern \"OctoPack Lantern\" x1 pack equipped", "item 2: Wishbone \"OctoPack Lantern Arm\" x1 pack equipped")]
    public void DeathPutsTheLanternAwayUnlessTheWorldKeepsEquipment(string keys, string expected, string arm)
    {
        // A lantern and a tagged arm are equipped and lit, then the player dies. Without the world
        // keys both go to the tombstone, with the lantern marked Equipped=0. With either key both
        // stay equipped in the pack.
        var output = HostRun.Run(keys + Lantern + "; move 1 pack; give Resin 1 pack; use 1; give Wishbone 1 pack OctoPack_addon_LanternArm.Item.v1=1 OctoPack_addon_LanternArm.Equipped.v1=1; wait 0.3; die; items");
        Assert.Contains(expected, output);
        Assert.Contains(arm, output);
    }

    [Fact]
    public void FuelStateBurnsSeveralFuelsInOneAdvance()
    {
        int stock = 3;
        // Returns true for three calls. It keeps decrementing after that, so later calls return
        // false.
        Func<bool> take = () => stock-- > 0;
        var fuel = new FuelState();
        // Starting empty, burning 1500 seconds at 600 per unit takes all three units, 1800 seconds
        // in total, and leaves 300.
        Assert.True(fuel.Advance(1500, true, take, 600));
        Assert.Equal(0, stock);
        Assert.Equal(300, fuel.Remaining, 6);
        // The next 400 seconds use up the last 300, the take call finds no stock, and the lantern
        // needs a relight.
        Assert.True(fuel.Advance(400, true, take, 600));
        Assert.True(fuel.NeedsRelight);
        // The relight fails even though the first argument is true, because take has nothing left.
        Assert.False(fuel.Relight(true, take, 600));
        Assert.False(fuel.Advance(10, false, take, 600));
    }

    [Theory]
    [InlineData("abc|0")]
    [InlineData("700|0")]
    [InlineData("-5|0")]
    [InlineData("NaN|0")]
    [InlineData("30|2")]
    [InlineData("30")]
    public void CorruptFuelStartsExtinguished(string text)
    {
        // Each input is rejected: text that is not a number, 700 over the capacity of 600, a
        // negative value, NaN, a state digit of 2, or no separator. Each one decodes as out and
        // not burning.
        Assert.True(FuelState.Decode(text, 600).NeedsRelight);
        Assert.False(FuelState.Decode(text, 600).Burning);
    }

    [Fact]
    public void RelightNeedsNearbyLightAndKeepsRemainingFuel()
    {
        var fuel = FuelState.Decode("120|1");
        Assert.False(fuel.Relight(false, () => true));
        // The throwing take shows that a relight with 120 seconds still stored draws no new fuel.
        Assert.True(fuel.Relight(true, () => throw new InvalidOperationException("fuel left; nothing to take")));
        Assert.True(fuel.Burning);
    }

    [Theory]
    [InlineData(-1, false, false, true)]
    [InlineData(3, false, false, true)]
    [InlineData(19, false, true, true)]
    [InlineData(19, false, false, false)]
    [InlineData(3, true, false, false)]
    [InlineData(14, false, false, false)]
    public void HandCarryNeedsAFreeLeftHandAndASuitableRightHand(int right, bool left, bool hammer, bool allowed)
        => Assert.Equal(allowed, HandCarryPolicy.CanHold(right, left, hammer));

    [Theory]
    [InlineData(5, false, true)]
    [InlineData(4, false, true)]
    [InlineData(22, false, true)]
    [InlineData(19, false, true)]
    [InlineData(19, true, false)]
    [InlineData(3, false, false)]
    [InlineData(15, false, false)]
    public void IncompatibleItemsSendTheHeldLanternBack(int type, bool hammer, bool incompatible)
        => Assert.Equal(incompatible, HandCarryPolicy.Incompatible(type, hammer));
}
