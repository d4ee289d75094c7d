/*
 * Checks the wisp lantern: a crafted one lit in a session, its flight, pulse and rest math, and
 * the gate that starts its looping sound. The session needs no fuel item and reads snapshots taken
 * lit, a second later, and after it is put out.
 */
using System;
using OctoPack_addon_Lantern;
using Xunit;

namespace OctoPackLantern.Tests;

public class WispTests
{
    [Fact]
    public void WispLanternShinesWithoutFuelClearsMistAndRests()
    {
        var output = HostRun.Run("give YggdrasilWood 10; give BlackMetal 5; give Wisp 3; craft Recipe_OctoPack_WispLantern; move 1 pack; use 1; wait 0.3; items; scene; wait 1; scene; "
            + "press LeftShift+L; wait 0.2; scene; press L; press RightAlt; tooltip 1");
        Assert.Contains("item 1: Lantern \"Wisp Lantern\" x1 pack equipped", output);
        // No second item means no fuel was added or consumed.
        Assert.DoesNotContain("item 2:", output.Substring(output.IndexOf("> items")));
        var light = Scene.Line(output, 1, "OctoPack_LanternMount/OctoPack_LanternLight");
        Assert.Matches(@"Light enabled=True color=\(0.55, 0.82, 1\) range=20 intensity=0\.[678]", light);
        Assert.Contains("ParticleSystemForceField enabled=True range=0-25 | Demister", Scene.Line(output, 1, "OctoPack_WispMist25m"));
        Assert.Contains("OctoPack_WispMist25m active", Scene.Line(output, 1, "OctoPack_WispMist25m"));
        Assert.Contains("AudioSource clip=sfx_wisplight_loop playing=True", Scene.Line(output, 1, "OctoPack_NativeWisplightSound"));
        string first = Scene.Line(output, 1, "OctoPack_WispBody"), second = Scene.Line(output, 2, "OctoPack_WispBody");
        // The body's position text before " up=" must change between snapshots one second apart,
        // so the wisp is moving.
        Assert.NotEqual(first.Substring(0, first.IndexOf(" up=")), second.Substring(0, second.IndexOf(" up=")));
        Assert.Contains("OctoPack_WispMist25m inactive", Scene.Line(output, 3, "OctoPack_WispMist25m"));
        Assert.Contains("playing=False", Scene.Line(output, 3, "OctoPack_NativeWisplightSound"));
        // When put out, the main light is off and only a faint rest light of range 1.2 remains.
        Assert.Contains("Light enabled=True color=(0.55, 0.82, 1) range=1.2 intensity=0.025", Scene.Line(output, 3, "OctoPack_WispRestLight"));
        Assert.Contains("Light enabled=False", Scene.Line(output, 3, "OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("MESSAGE: The wisp shines again.", output);
        Assert.Contains("MESSAGE: The wisp clears mist within 25m while lit. It has no activated ability.", output);
        Assert.Contains("No fuel required.", output);
    }

    [Fact]
    public void WispRulesKeepTheWispInsideItsCageAndLitWithoutFuel()
    {
        // Samples a minute of flight in 0.37-second steps. The horizontal distance must stay
        // within about 0.095, and the height within 0.024 of −0.2.
        for (double time = 0; time < 60; time += .37)
        {
            WispRules.Flight(time, WispRules.ReferenceHeight, out var x, out var y, out var z);
            Assert.True(Math.Sqrt(x * x + z * z) <= .0951);
            Assert.InRange(y, -.224f, -.176f);
            // The pulse stays within 2 percent of 1 when the first flag is true, and within 10
            // percent otherwise.
            Assert.InRange(WispRules.Pulse(time, true), .98f, 1.02f);
            Assert.InRange(WispRules.Pulse(time, false), .9f, 1.1f);
        }
        // At twice the reference height the rest height doubles to −0.4.
        Assert.Equal(-.4f, WispRules.RestHeight(0, WispRules.ReferenceHeight * 2), 4);
        Assert.Equal(0f, WispRules.Brightness(-2f, .37f, 0, false));
        // Stored fuel of 0 still relights, since the wisp burns no fuel.
        var fuel = FuelState.Decode("0|1");
        Assert.True(WispRules.Relight(fuel));
        Assert.True(fuel.Burning);
    }

    [Fact]
    public void WispSoundStartsOncePerLitPeriodWhenReady()
    {
        var gate = new WispSoundGate();
        // Order traced: not ready gives false, then the first ready call starts the sound. A
        // repeat gives false, and going unlit resets the gate. The next lit and ready call starts
        // it again.
        Assert.False(gate.Start(true, false));
        Assert.True(gate.Start(true, true));
        Assert.False(gate.Start(true, true));
        Assert.False(gate.Start(false, true));
        Assert.True(gate.Start(true, true));
    }
}
