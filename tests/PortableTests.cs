/*
 * Tests the placed backpack. Host runs check what the pack shows, how its lantern burns and
 * blesses, and what pickup returns. Direct calls check PortableContacts encoding and validation
 * and the PortableFuelClock burn accounting.
 */
using OctoPack_addon_Lantern;
using UnityEngine;
using Xunit;

namespace OctoPackLantern.Tests;

public class PortableTests
{
    [Fact]
    public void PlacedPackShowsTheLanternOnTheArmBurnsItsResinAndGivesItBack()
    {
        // Two Resin at 600 s each keep the light on at the second scene but out at the third, and
        // no Resin comes back.
        var output = HostRun.Run("give Wishbone 1 pack OctoPack_addon_LanternArm.Item.v1=1 OctoPack_addon_LanternArm.Equipped.v1=1; give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1; "
            + "give Resin 2 pack; use 2; wait 0.5; place; wait 0.2; items; scene; wait 600; scene; wait 600; scene; pickup; items");
        Assert.Contains("pack placed with 3 items; shown on the pack: OctoPack Lantern Arm, OctoPack Lantern", output);
        Assert.Matches(@"OctoPack\.WorldContacts\.v1=C\|.*B\|", output);
        Assert.Contains("OctoPack_PortablePack/OctoPack_Backpack/BackpackSpring/OctoPack_LanternArm/OctoPack_LanternArmFlex/OctoPack_LanternArmHook active", output);
        string hook = Scene.Line(output, 1, "OctoPack_LanternArmHook"), mount = Scene.Line(output, 1, "OctoPack_PortableLanternMount");
        // Everything from " pos=" on must match, so the placed lantern sits exactly at the arm
        // hook.
        Assert.Equal(hook.Substring(hook.IndexOf(" pos=")), mount.Substring(mount.IndexOf(" pos=")));
        Assert.Contains("OctoPack_PortableLanternMount/Frame active", Scene.Line(output, 1, "OctoPack_PortableLanternMount/Frame"));
        Assert.Contains("Light enabled=True", Scene.Line(output, 2, "OctoPack_PortableLanternMount/OctoPack_LanternLight"));
        Assert.Contains("Light enabled=False", Scene.Line(output, 3, "OctoPack_PortableLanternMount/OctoPack_LanternLight"));
        var after = output.Substring(output.IndexOf("> pickup"));
        Assert.Contains("pack picked up", after);
        Assert.Contains("item 1: Wishbone \"OctoPack Lantern Arm\" x1 pack equipped", after);
        Assert.Matches(@"item 2: Lantern ""OctoPack Lantern"" x1 pack .*OctoPack_addon_Lantern\.Fuel\.v1=0\|1", after);
        Assert.DoesNotContain("Resin", after);
    }

    [Fact]
    public void PlacedAuraLanternBlessesOnlyWithinItsRange()
    {
        // Variant 5 with 300 s of fuel gives +20% armor beside the pack but nothing 20 m away.
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Variant.v1=5 OctoPack_addon_Lantern.Fuel.v1=300|0; use 1; wait 0.5; "
            + "place; wait 1; status; teleport 20 0 0; wait 1; status");
        var statuses = output.Split("> status\n");
        Assert.Contains("armor 100 -> 120", statuses[1]);
        Assert.Contains("armor 100 -> 100", statuses[2]);
    }

    static PortableContacts.GroundSettings Settings() => new PortableContacts.GroundSettings
    {
        Arm = true, Lamp = true, Variant = 3, LampHeight = .3f, ArmHeight = 1.1f, ArmReach = .4f, ArmSide = -.25f, ArmLift = .01f,
        ArmOffset = new Vector3(.01f, -.02f, .03f), LampPosition = new Vector3(-.29f, 1.05f, .42f)
    };

    [Fact]
    public void ContactSettingsRoundTripAndRefuseUnsupportedDimensions()
    {
        var text = PortableContacts.Encode(Settings());
        Assert.True(PortableContacts.TryRead(text, out var read));
        Assert.Equal(text, PortableContacts.Encode(read));
        Assert.True(read.Arm && read.Lamp);
        Assert.Equal(3, read.Variant);
        Assert.Equal(new Vector3(-.29f, 1.05f, .42f), read.LampPosition);
        // Each pair puts a value TryRead must refuse into one '|' field.
        foreach (var (index, value) in new[] { (3, "7"), (4, "2"), (5, "0.5"), (6, "0.9"), (7, "-0.1"), (8, "0.05"), (12, "4"), (1, "2"), (0, "2"), (9, "NaN") })
        {
            var parts = text.Split('|');
            parts[index] = value;
            Assert.False(PortableContacts.TryRead(string.Join("|", parts), out _), "field " + index + " = " + value);
        }
        Assert.False(PortableContacts.TryRead(text + "|0", out _));
        // Apply validates too, and throws on an ArmHeight of 2.
        var settings = Settings(); settings.ArmHeight = 2f;
        Assert.Throws<System.ArgumentException>(() => PortableContacts.Apply(new ItemDrop.ItemData(), settings));
    }

    [Fact]
    public void PortableFuelClockBurnsOnlyWhileOwnedAndRunning()
    {
        int resin = 1;
        // Advance returns true when it takes a fuel item. Its first call only sets the reference
        // time; the second burns 50 of the 100 s.
        var clock = new PortableFuelClock("100|0", 0);
        Assert.False(clock.Advance(1000, true, () => resin-- > 0));
        Assert.False(clock.Advance(1050, true, () => resin-- > 0));
        Assert.Equal(50d, clock.Fuel.Remaining, 6);
        // A false call burns nothing, and the 1000 s up to the next call are not charged.
        Assert.False(clock.Advance(5000, false, () => resin-- > 0));
        Assert.False(clock.Advance(6000, true, () => resin-- > 0));
        Assert.Equal(50d, clock.Fuel.Remaining, 6);
        // Going back to 5990 resets the reference. 6060 is then 70 s later, past the 50 left, so
        // one Resin is taken: 50 + 600 − 70 = 580.
        Assert.False(clock.Advance(5990, true, () => resin-- > 0));
        Assert.True(clock.Advance(6060, true, () => resin-- > 0));
        Assert.Equal(0, resin);
        Assert.Equal(580d, clock.Fuel.Remaining, 6);
        // After Pause, the next call only resets the reference, so 580 stays.
        clock.Pause();
        Assert.False(clock.Advance(9000, true, () => resin-- > 0));
        Assert.Equal(580d, clock.Fuel.Remaining, 6);
        var wisp = new PortableFuelClock(null, 6);
        wisp.Advance(0, true, () => false);
        Assert.True(wisp.Fuel.Burning);
    }
}
