/*
 * Tests the lantern arm in two ways. One host run drives crafting, equipping, movement, a config
 * change and death through a command script. Three tests call ArmGeometry, PackSkin and ArmMotion
 * directly with fixed numbers. Scene.Line picks a line by the count of earlier `scene` commands,
 * so the asserts depend on the script's order.
 */
using System.Linq;
using OctoPack_addon_LanternArm;
using Xunit;

namespace OctoPackLantern.Tests;

public class ArmTests
{
    [Fact]
    public void CraftedArmMountsOnThePackCarriesTheLanternAndFlexes()
    {
        // The first `use 1` runs while the arm is still in the main inventory, so it must give the
        // backpack-slot message. The five scenes come after lighting, right after the teleports,
        // after 3 s of rest, after PostHeight becomes 1.2, and after the arm is taken off.
        var output = HostRun.Run("wait 0.2; give RoundLog 1; give Iron 2; give DeerHide 2; craft Recipe_OctoPack_addon_LanternArm; use 1; move 1 pack; use 1; wait 0.3; items; zdo; "
            + "give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1; give Resin 2 pack; use 2; wait 0.3; scene; teleport 0.5 0 0; wait 0.1; teleport 1 0 0; wait 0.1; scene; "
            + "wait 3; scene; config Arm.Placement PostHeight 1.2; wait 0.2; scene; use 1; wait 0.3; scene; use 1; wait 0.2; die");
        Assert.Contains("MESSAGE: Move the lantern arm into a backpack slot first.", output);
        Assert.Contains("item 1: Wishbone \"OctoPack Lantern Arm\" x1 pack equipped type=Material icon=OctoPack_LanternArmIcon {OctoPack_addon_LanternArm.Item.v1=1, OctoPack_addon_LanternArm.Equipped.v1=1}", output);
        Assert.Contains("arm=True", output);
        foreach (var part in new[] { "OctoPack_LanternArmFlex/WoodPost", "OctoPack_LanternArm/PostInSleeve", "OctoPack_LanternArmFlex/IronArmAndHook", "OctoPack_LanternArm/SewnLeatherSleeve", "OctoPack_LanternArm/SleeveStitches" })
            Assert.Matches(@"BackpackSpring/OctoPack_LanternArm.* active .*MeshFilter vertices=[1-9]\d+", Scene.Line(output, 1, part));
        Assert.Contains("Custom lantern visible: optional attachment on Tester", output);
        Assert.Contains("OctoPack_LanternArmHook/OctoPack_LanternMount active", Scene.Line(output, 1, "OctoPack_LanternMount"));
        // The second scene comes only 0.1 s after the last teleport, so the flex part is still
        // tilted.
        Assert.NotEqual(0f, Scene.Up(Scene.Line(output, 2, "OctoPack_LanternArmFlex"))[0]);
        // After 3 s of rest the flex hangs upright again, to 3 decimals.
        Assert.Equal(0f, Scene.Up(Scene.Line(output, 3, "OctoPack_LanternArmFlex"))[0], 3);
        string before = Scene.Line(output, 3, "OctoPack_LanternArmHook"), after = Scene.Line(output, 4, "OctoPack_LanternArmHook");
        // The text before " up=" holds the path and position, so it must change once the post
        // height changes.
        Assert.NotEqual(before.Substring(0, before.IndexOf(" up=")), after.Substring(0, after.IndexOf(" up=")));
        Assert.Contains("OctoPack_LanternArm inactive", Scene.Line(output, 5, "BackpackSpring/OctoPack_LanternArm"));
        Assert.Contains("BedrollSwing/OctoPack_LanternMount active", Scene.Line(output, 5, "OctoPack_LanternMount"));
        Assert.Contains("tombstone: Wishbone \"OctoPack Lantern Arm\" x1 main type=Material", output);
        // Only the output after `die` is checked, because the arm was equipped earlier in the run.
        Assert.DoesNotContain("main equipped", output.Substring(output.IndexOf("> die")));
    }

    [Fact]
    public void GeometryHangsTheHingeAtTheReachAndBuildsValidSurfaces()
    {
        var g = ArmGeometry.Build(1.1f, .4f, -.25f, .02f);
        // With these arguments the hinge lands 0.04 beyond the third argument in x (-0.29), and at
        // the first argument less 0.06 plus the fourth in y (1.06).
        Assert.Equal(-.29f, g.Hinge.X, 4);
        Assert.Equal(1.1f - .06f + .02f, g.Hinge.Y, 4);
        Assert.Equal(.42f, g.Hinge.Z, 4);
        Assert.Equal(1.109f, g.CapTop, 4);
        var post = ArmGeometry.Post(-.25f, .595f);
        Assert.Equal(-.25f, post.X, 5); Assert.Equal(.02f, post.Z, 5);
        foreach (var surface in new[] { g.Wood, g.BaseWood, g.Iron, g.Leather, g.Thread })
        {
            Assert.NotEmpty(surface.Triangles);
            Assert.True(surface.Triangles.All(i => i >= 0 && i < surface.Vertices.Count));
        }
        Assert.True(ArmGeometry.Build(1.3f, .4f, -.25f).Wood.Vertices.Max(p => p.Y) > g.Wood.Vertices.Max(p => p.Y));
    }

    [Fact]
    public void PackSkinFindsTheOuterLeftSurfaceOrTheNearestLeftVertex()
    {
        // Two faces of a box seen along x: the left one at x = -0.2, the right at 0.2.
        var v = new[] { new Point(-.2f, 0, 0), new Point(-.2f, 1, 0), new Point(-.2f, 0, 1), new Point(.2f, 0, 0), new Point(.2f, 1, 0), new Point(.2f, 0, 1) };
        var uv = new[] { new Point(0, 0, 0), new Point(1, 0, 0), new Point(0, 1, 0), new Point(0, 0, 0), new Point(0, 0, 0), new Point(0, 0, 0) };
        var skin = new PackSkin(v, uv, new[] { 0, 1, 2, 3, 4, 5 });
        // The left face's u runs along y and its v along z, so (0.25, 0.25) maps to (-0.2, 0.25,
        // 0.25). The right face's UVs are all zero.
        var inside = skin.Sample(.25f, .25f);
        Assert.Equal(-.2f, inside.X, 5); Assert.Equal(.25f, inside.Y, 4); Assert.Equal(.25f, inside.Z, 4);
        // (2, -1) is outside every UV triangle. The nearest left UV is (1, 0), about 1.41 away, so
        // the result is that vertex at y = 1.
        var outside = skin.Sample(2f, -1f);
        Assert.Equal(-.2f, outside.X, 5); Assert.Equal(1f, outside.Y, 4);
    }

    [Fact]
    public void ArmMotionSpringsTowardItsTargetWithinItsLimit()
    {
        var motion = new ArmMotion();
        for (int i = 0; i < 100; i++) motion.Step(2, 0, 0, .02, 38, .72, 3.5);
        Assert.Equal(2, motion.X, 2);
        // A target of 10 lies beyond the limit of 3.5, and the offset's length must stay within
        // that limit.
        motion.Step(10, 0, 0, .1, 38, .72, 3.5);
        Assert.True(System.Math.Sqrt(motion.X * motion.X + motion.Y * motion.Y + motion.Z * motion.Z) <= 3.5 + 1e-9);
        motion.Step(1, 1, 1, 0, 38, .72, 3.5);
        motion.Step(1, 1, 1, .3, 38, .72, 3.5);
        Assert.Equal(0, motion.X);
    }
}
