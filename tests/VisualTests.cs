/*
 * Runs scripted sessions through HostRun and checks the scene dumps, which list each object's
 * path, active state and component values, for the lantern's look and light. Scene.Line picks the
 * line holding a path fragment from one numbered snapshot, and the assertions match text inside
 * it. The last two tests call the mask, sizing, resolution and transmission helpers directly with
 * hand-picked numbers.
 */
using OctoPack_addon_Lantern;
using UnityEngine;
using Xunit;

namespace OctoPackLantern.Tests;

public class VisualTests
{
    /// <summary>
    /// Shared prelude: a tagged Lantern and two Resin in pack slots, then the lantern is used and
    /// given 0.3 seconds to light.
    /// </summary>
    const string LitLantern = "give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1; give Resin 2 pack; use 1; wait 0.3";

    [Fact]
    public void LitLanternHangsFromTheStrapSwingsAndSettles()
    {
        // Snapshots are taken while lit, after two short teleports, after three seconds of rest,
        // and after LeftShift+L puts the lantern out.
        var output = HostRun.Run(LitLantern + "; scene; teleport 0.3 0 0; wait 0.1; teleport 0.6 0 0; wait 0.1; scene; wait 3; scene; "
            + "press LeftShift+L; wait 0.1; scene");
        Assert.Contains("Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/Frame active", output);
        var light = Scene.Line(output, 1, "OctoPack_LanternMount/OctoPack_LanternLight");
        // The intensity pattern accepts any value from 1.3 up to just under 1.5, so a flickering
        // light still matches.
        Assert.Matches(@"Light enabled=True color=\(1, 0.68, 0.3\) range=10 intensity=1\.[34]\d* shadows=Soft strength=0.75 mask=-1 cookie=OctoPack_LanternHousing \| ReflectionProbe enabled=True", light);
        Assert.Contains("OctoPack_ResinCandleFlame active", output);
        // The wax mesh is hidden while the flame object itself is active.
        Assert.Contains("MeshRenderer enabled=False", Scene.Line(output, 1, "OctoPack_ResinCandleFlame/wax"));
        // An upright value below 0.95 right after the teleports shows the mount is still tilted
        // from the swing.
        Assert.True(Scene.Upright(Scene.Line(output, 2, "BedrollSwing/OctoPack_LanternMount")) < .95f);
        // After three seconds the mount must be upright again to two decimal places.
        Assert.Equal(1f, Scene.Upright(Scene.Line(output, 3, "BedrollSwing/OctoPack_LanternMount")), 2);
        Assert.Contains("Light enabled=False", Scene.Line(output, 4, "OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("OctoPack_ResinCandleFlame inactive", Scene.Line(output, 4, "OctoPack_LanternMount/OctoPack_ResinCandleFlame"));
    }

    [Fact]
    public void HandCarryWearerShadowsAndGlassFollowTheirSettings()
    {
        // F9 moves the lantern to the left hand for snapshot 1. KeypadMultiply then toggles wearer
        // shadows twice, and the glass opacity is set to 0 before snapshot 3.
        var output = HostRun.Run(LitLantern + "; press F9; wait 0.1; scene; press F9; config \"00 Lighting Controls\" IncludeAllShadowLayers false; press KeypadMultiply; wait 1; scene; "
            + "press KeypadMultiply; wait 1; config Appearance GlassOpacity 0; wait 0.1; scene");
        // While hand-carried, the custom mount sits under the left hand and the native attach
        // object there is inactive.
        Assert.Contains("Tester/Spine/LeftHand/OctoPack_LanternMount active", Scene.Line(output, 1, "LeftHand/OctoPack_LanternMount"));
        Assert.Contains("Tester/Spine/LeftHand/attach(Clone) inactive", Scene.Line(output, 1, "LeftHand/attach(Clone)"));
        Assert.Contains("MESSAGE: Lantern wearer shadows excluded.", output);
        // Reads the body's layer from snapshot 2 so the light mask can be checked against that
        // exact bit.
        int layer = int.Parse(System.Text.RegularExpressions.Regex.Match(Scene.Line(output, 2, "Tester/body"), @"layer=(\d+)").Groups[1].Value);
        Assert.NotEqual(9, layer);
        // With the wearer excluded, the mask must be all layers minus the body's layer. For
        // example, layer 20 gives ~(1 << 20).
        Assert.Contains("mask=" + ~(1 << layer), Scene.Line(output, 2, "OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("MESSAGE: Lantern wearer shadows enabled.", output);
        // With shadows enabled again, the body is expected back on layer 9.
        Assert.Contains("layer=9", Scene.Line(output, 3, "Tester/body"));
        Assert.Contains("MeshRenderer enabled=False material=OctoPack_Lantern_ClearGlass", Scene.Line(output, 3, "OctoPack_LanternMount/Glass"));
        // After the second F9 the lantern is expected back on the backpack mount.
        Assert.Contains("Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount", Scene.Line(output, 3, "OctoPack_LanternMount"));
    }

    [Fact]
    public void AuraLanternsGlowCastShadowProxiesAndShowOnOtherPlayers()
    {
        // Variant 3 burns Eitr. An ally named Ally is lit nearby, and snapshots follow default
        // settings, ShowOnOtherPlayers off, then opacity 0 with the setting back on.
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Variant.v1=3; give Eitr 2 pack; use 1; player Ally 3 0 0 2 lit; wait 1; scene; "
            + "config General ShowOnOtherPlayers false; wait 0.1; scene; config Appearance GlassOpacity 0; config General ShowOnOtherPlayers true; wait 0.1; scene");
        Assert.Contains("Light enabled=True color=(0.83, 0.64, 1) range=15", Scene.Line(output, 1, "Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("emission=(1.75, 1.75, 1.75)", Scene.Line(output, 1, "Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/Crystal"));
        Assert.Contains("OctoPack_ShadowOnlyFrame active", Scene.Line(output, 1, "Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/OctoPack_ShadowOnlyFrame"));
        // The ally's light is expected in a different color from the local lantern's, at the same
        // range of 15.
        Assert.Contains("Light enabled=True color=(1, 0.55, 0.38) range=15", Scene.Line(output, 1, "Ally/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/OctoPack_LanternLight"));
        // Turning ShowOnOtherPlayers off hides only the ally's light and crystal. The local light
        // stays on, as the next checks show.
        Assert.Contains("Light enabled=False", Scene.Line(output, 2, "Ally/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("MeshRenderer enabled=False", Scene.Line(output, 2, "Ally/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/Crystal"));
        Assert.Contains("Light enabled=True", Scene.Line(output, 2, "Tester/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/OctoPack_LanternLight"));
        Assert.Contains("MeshRenderer enabled=False", Scene.Line(output, 3, "Ally/OctoPack_Backpack/BedrollSwing/OctoPack_LanternMount/Glass"));
    }

    [Fact]
    public void DroppedLanternShowsTheCustomModelWithAFittedCollider()
    {
        // The lantern is given to the main inventory, not a pack slot, and then dropped.
        var output = HostRun.Run("give Lantern 1 OctoPack_addon_Lantern.Item.v1=1; drop 1; wait 0.2; scene");
        Assert.Contains("Lantern(Clone)/OctoPack_DroppedLanternModel/Frame active", output);
        // The native collider is disabled and a fitted one is added. Its center y of 0.15 is half
        // its 0.3 height, so the box rests on the pivot.
        Assert.Contains("BoxCollider enabled=False center=(0, 0, 0) size=(0.2, 0.3, 0.2) | LanternColliderFit | DroppedLantern | BoxCollider enabled=True center=(0, 0.15, 0) size=(0.125, 0.3, 0.125)", output);
        Assert.Contains("MeshRenderer enabled=False", Scene.Line(output, 1, "Lantern(Clone)/model"));
        Assert.Contains("Light enabled=False", Scene.Line(output, 1, "Lantern(Clone)/model/Point light"));
    }

    [Theory]
    [InlineData("", "RightHand")]
    [InlineData("; give SwordIron 1; equip 3", "LeftHand")]
    public void MenuPreviewShowsTheCustomModelInsteadOfTheNativeLantern(string rightHand, string lanternHand)
    {
        // With nothing in the right hand the preview lantern goes to the right hand. With a sword
        // equipped it moves to the left.
        var output = HostRun.Run(LitLantern + rightHand + "; press F9; wait 0.2; menu; wait 0.2; scene");
        Assert.Contains($"Preview/Spine/{lanternHand}/OctoPack_MenuLantern/Frame active", Scene.Line(output, 1, "OctoPack_MenuLantern/Frame"));
        Assert.Contains($"Preview/Spine/{lanternHand}/attach(Clone) inactive", Scene.Line(output, 1, $"{lanternHand}/attach(Clone)"));
        // The sword case also checks that the native right-hand attachment stays visible.
        if (rightHand != "") Assert.Contains("Preview/Spine/RightHand/attach(Clone) active", Scene.Line(output, 1, "RightHand/attach(Clone)"));
    }

    [Fact]
    public void MaskPoliciesOnlyTouchTheOwnedBits()
    {
        // The expected value equals clearing the owned bits 0b0000_1100 from 0b1010_1010, which
        // leaves 0b1010_0010, and then setting 0b0000_0100, which gives 0b1010_0110.
        Assert.Equal(0b1010_0110, WearerMaskPolicy.Apply(0b1010_1010, 0b0000_1100, 0b0000_0100));
        // The world mask keeps every layer except bit 30.
        Assert.Equal(~(1 << 30), WearerMaskPolicy.World(1 << 30));
        int visual = 1 << 20, proxy = 1 << 21;
        // With the flag true the visual bit is swapped for the proxy bit, and the other bits are
        // left alone. With it false the proxy bit is swapped back.
        Assert.Equal(0b11 | proxy, ProxyMaskPolicy.Apply(0b11 | visual, 0b11, visual, proxy, 0b01, true));
        Assert.Equal(0b11 | visual, ProxyMaskPolicy.Apply(0b11 | proxy, 0b11, visual, proxy, 0b01, false));
        // The extra true argument makes both the visual and the proxy bit be added.
        Assert.Equal(0b11 | visual | proxy, ProxyMaskPolicy.Apply(0b11, 0b11, visual, proxy, 0b01, false, true));
        // When the second argument lacks bit 0b01, the visual bit is dropped and no proxy bit is
        // added.
        Assert.Equal(0b10, ProxyMaskPolicy.Apply(0b10 | visual, 0b10, visual, proxy, 0b01, false));
    }

    [Fact]
    public void SizesResolutionsAndCookieTransmission()
    {
        // The expected sizes follow dividing 0.3 by the absolute scale on each axis: 0.3 / 2 =
        // 0.15 and 0.3 / 0.5 = 0.6. A zero axis yields 300 instead of an infinity.
        var size = LanternSizing.Compensate(new Vector3(.3f, .3f, .3f), new Vector3(2f, -.5f, 0f));
        Assert.Equal(.15f, size.x, 4); Assert.Equal(.6f, size.y, 4); Assert.Equal(300f, size.z, 1);
        // The resolution rises with the argument: 64 at 10, 128 at 100 and 256 at 1000.
        Assert.Equal(64, LanternLight.Resolution(10));
        Assert.Equal(128, LanternLight.Resolution(100));
        Assert.Equal(256, LanternLight.Resolution(1000));
        // The expected values fit 1 − strength × (1 − alpha/255) floored at 0: full alpha gives 1,
        // zero alpha at 0.8 gives 0.2, and strength 3 would give −2 but yields 0.
        Assert.Equal(1f, HousingCookie.Transmission(255, .8f), 4);
        Assert.Equal(.2f, HousingCookie.Transmission(0, .8f), 4);
        Assert.Equal(0f, HousingCookie.Transmission(0, 3f), 4);
    }
}
