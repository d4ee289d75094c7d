/*
 * Tests the aura lanterns. Host runs check blessings, abilities, the HUD and sounds through
 * `status` and `scene` output. Direct calls check AuraRules, AbilityRules, AbilityFeedbackGate and
 * the sound reader with worked numbers. Wave builds sound files whose header can be bent to reach
 * each reader error.
 */
using System;
using System.IO;
using OctoPack_addon_Lantern;
using Xunit;

namespace OctoPackLantern.Tests;

public class AuraTests
{
    /// <summary>
    /// Equips a variant 4 lantern with Eitr in the pack, then waits 1 s so its stride blessing is
    /// applied.
    /// </summary>
    const string Skadi = "give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Variant.v1=4; give Eitr 3 pack; use 1; wait 1";

    /// <summary>
    /// Piece 0 is the output before the first `status`, so n counts from 1.
    /// </summary>
    static string Status(string output, int n) => output.Split("> status\n")[n].Split("\n> ")[0];

    [Fact]
    public void LitAurasInRangeAndSightBlessTheStrongestOfEachKind()
    {
        // Ally's lit variant 4 at 5 m raises the stride reduction from 20% to 29%. Bob's variant 2
        // adds Thor's Fury until the wall cuts him off. Cid at 16 m is out of reach. After
        // LeftShift+L and the move to x 30, Cid is 14 m away, so his armor blessing applies while
        // the stride is gone.
        var output = HostRun.Run(Skadi + "; status; stamina 10; player Ally 5 0 0 4 lit arm; wait 1; status; player Bob 3 0 -3 2 lit; wait 1; status; "
            + "wall 1.5 1 -1.5 0.2 3 3; player Cid 16 0 0 5 lit; wait 1; status; press LeftShift+L; teleport 30 0 0; wait 1; status");
        Assert.Contains("MESSAGE: Skadi's light guides your stride.\\nStamina consumption -20%", output);
        Assert.Contains("effect Skadi's Stride: Skadi's Stride\\n20% stamina cost reduction", Status(output, 1));
        Assert.Contains("stamina spent 8", output);
        Assert.Contains("MESSAGE: Skadi's light guides your stride.\\nStamina consumption -29%", output);
        Assert.Contains("29% stamina cost reduction", Status(output, 2));
        Assert.Contains("hit 100 -> 115 (lightning 0, stagger x1.15)", Status(output, 3));
        Assert.DoesNotContain("Thor's Fury", Status(output, 4));
        Assert.DoesNotContain("Heimdall's Ward", Status(output, 4));
        Assert.DoesNotContain("Skadi's Stride", Status(output, 5));
        Assert.Contains("armor 100 -> 120", Status(output, 5));
        Assert.Contains("Blocking 30", Status(output, 5));
    }

    [Fact]
    public void MercyAndWisdomHealAndSaveEitr()
    {
        var output = HostRun.Run("give Lantern 1 pack OctoPack_addon_Lantern.Item.v1=1 OctoPack_addon_Lantern.Variant.v1=1; give Eitr 3 pack; use 1; hurt 50; "
            + "player Mim 3 0 0 3 lit; wait 1; press RightAlt; eitr 10; wait 8.5; status");
        Assert.Contains("MESSAGE: Mercy's Embrace!", output);
        Assert.Contains("regen x1.25", output);
        Assert.Contains("eitr spent 8", output);
        Assert.Matches(@"health (79|8[0-2])(\.\d+)? stamina 100 eitr 50", Status(output, 1));
    }

    [Fact]
    public void AnAllysAbilityReachesPlayersOutsidePvp()
    {
        // The player has no lantern, so only Eir's lit variant 1 with its ability flag can give
        // the effect.
        var output = HostRun.Run("hurt 50; player Eir 3 0 0 1 lit ability; wait 1; status");
        Assert.Contains("effect Mercy's Embrace: Allies: 50 health over 8 seconds.", Status(output, 1));
    }

    [Fact]
    public void ActivatedAbilityBlessesShowsBurstAndHudAndCoolsDown()
    {
        // RightAlt is pressed before any lantern and again after LeftShift+L, and each press must
        // give the equip-and-light message that the last assert counts twice. The press during
        // cooldown gives the 90 s message instead.
        var output = HostRun.Run("press RightAlt; " + Skadi + "; press RightAlt; wait 0.5; status; scene; press RightAlt; press LeftShift+L; press RightAlt");
        Assert.Contains("MESSAGE: Winter's Fleetness!", output);
        Assert.Contains("effect Winter's Fleetness: 15% movement speed and free sprinting/swimming for 30 seconds.", Status(output, 1));
        Assert.Contains("speed x1.15; run drain 10 -> 0; swim drain 10 -> 0", Status(output, 1));
        Assert.Contains("AudioSource clip=OctoPack_Activation_4 playing=True", Scene.Line(output, 1, "OctoPack_LanternActivation_4"));
        Assert.Matches(@"MeshFilter vertices=[1-9]\d+ \| MeshRenderer enabled=True material=OctoPack_AuraLuminous", Scene.Line(output, 1, "OctoPack_LanternActivation_4/Aura luminous particles"));
        // The icon is dimmed to 0.45 grey, and 1:30 is the same 90 s cooldown.
        Assert.Contains("Image sprite=OctoPack_LanternIcon color=(0.45, 0.45, 0.45)", Scene.Line(output, 1, "OctoPack_LanternAbility/Icon"));
        Assert.Contains("Text \"1:30\"", Scene.Line(output, 1, "OctoPack_LanternAbility/Cooldown"));
        Assert.Contains("MESSAGE: Lantern ability ready in 90s.", output);
        Assert.Equal(2, output.Split("MESSAGE: Equip and light an aura lantern first.").Length - 1);
    }

    [Fact]
    public void AuraRulesClampMergeAndReduceCosts()
    {
        // Strength goes 0.2 to 0.29 with true and 0.45, and 0.8 to 0.9 with true and 1; with false
        // it is unchanged. Merge keeps the largest of the three values.
        Assert.Equal(.29f, AuraRules.Strength(.2f, true, .45f), 4);
        Assert.Equal(.2f, AuraRules.Strength(.2f, false, .45f), 4);
        Assert.Equal(.9f, AuraRules.Strength(.8f, true, 1f), 4);
        Assert.Equal(.29f, AuraRules.Merge(AuraRules.Merge(.2f, .29f), .15f), 4);
        // The first argument works as a squared distance: 225 is exactly 15 squared and passes,
        // while 225.1 fails.
        Assert.True(AuraRules.InRange(225f, 15f));
        Assert.False(AuraRules.InRange(225.1f, 15f));
        // A 0.2 reduction makes 10 into 8. A reduction of 2 still leaves 1. A negative cost is
        // returned unchanged.
        Assert.Equal(8f, AuraRules.Cost(10f, .2f), 4);
        Assert.Equal(1f, AuraRules.Cost(10f, 2f), 4);
        Assert.Equal(-3f, AuraRules.Cost(-3f, .5f));
        // Kind "6" falls back to 0, although LanternVariants keeps 6.
        Assert.Equal(0, AuraRules.Kind("6"));
        Assert.Equal(5, AuraRules.Kind("5"));
        Assert.Equal("Heimdall's light watches over you.\nArmor +20%", AuraRules.BlessingMessage(5, .2f));
    }

    [Fact]
    public void AbilityRecoveryIsSpreadOverItsDuration()
    {
        // Remaining is the second argument less the first, floored at 0.
        Assert.Equal(0d, AbilityRules.Remaining(10, 5));
        Assert.Equal(2.5d, AbilityRules.Remaining(10, 12.5));
        // 20 over 8 s is 2.5 per second. So 1 s gives 2.5. Of 7.5 to 9, only 0.5 s falls before 8,
        // giving 1.25. From -1 to 1 only 0 to 1 counts. Time from 8 on gives 0.
        Assert.Equal(2.5f, AbilityRules.Recovery(1, 2, 8, 20), 4);
        Assert.Equal(1.25f, AbilityRules.Recovery(7.5, 9, 8, 20), 4);
        Assert.Equal(2.5f, AbilityRules.Recovery(-1, 1, 8, 20), 4);
        Assert.Equal(0f, AbilityRules.Recovery(8, 9, 8, 20));
    }

    [Fact]
    public void FeedbackPlaysOncePerFreshVisibleActivation()
    {
        // Only the call with the fourth argument true succeeds, and only once. Id 2 fails both
        // with 2 and with 0.1. Id 3 succeeds only with the new key "4|99".
        var gate = new AbilityFeedbackGate<int>();
        Assert.False(gate.TryMark(1, "4|10", .2, false, true));
        Assert.True(gate.TryMark(1, "4|10", .3, true, true));
        Assert.False(gate.TryMark(1, "4|10", .4, true, true));
        Assert.False(gate.TryMark(2, "4|10", 2, true, true));
        Assert.False(gate.TryMark(2, "4|10", .1, true, true));
        Assert.False(gate.TryMark(3, "4|10", .1, true, false));
        Assert.False(gate.TryMark(3, "4|10", .2, true, true));
        Assert.True(gate.TryMark(3, "4|99", .2, true, true));
    }

    /// <summary>
    /// Builds a 16-bit 44100 Hz WAV in memory holding dataBytes of silence plus extra trailing
    /// bytes. riffAdjust skews the overall length field, and Position is reset so the reader starts
    /// at the header.
    /// </summary>
    static MemoryStream Wave(int dataBytes, int channels = 1, int extra = 0, int riffAdjust = 0)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(1179011410u); w.Write((uint)(36 + dataBytes + riffAdjust)); w.Write(1163280727u); w.Write(544501094u); w.Write(16u);
        w.Write((ushort)1); w.Write((ushort)channels); w.Write(44100u); w.Write(88200u); w.Write((ushort)2); w.Write((ushort)16);
        w.Write(1635017060u); w.Write((uint)dataBytes); w.Write(new byte[dataBytes + extra]);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void ActivationSoundsMustBeCompleteMonoPcm()
    {
        Assert.Equal(44100, AbilityActivationSound.ReadWave(Wave(88200)).Length);
        Assert.Equal("Activation sound must be mono PCM16 at 44100 Hz", Assert.Throws<InvalidDataException>(() => AbilityActivationSound.ReadWave(Wave(88200, 2))).Message);
        Assert.Equal("Activation sound has trailing data", Assert.Throws<InvalidDataException>(() => AbilityActivationSound.ReadWave(Wave(88200, extra: 2))).Message);
        var truncated = Wave(88200); truncated.SetLength(1000);
        Assert.Equal("Activation sound is truncated", Assert.Throws<InvalidDataException>(() => AbilityActivationSound.ReadWave(truncated)).Message);
        Assert.Equal("Activation sound length is invalid or unbounded", Assert.Throws<InvalidDataException>(() => AbilityActivationSound.ReadWave(Wave(88200, riffAdjust: 2))).Message);
        // 400000 data bytes fail even with a consistent header, so the reader's length cap lies
        // between 88200 and 400000 bytes.
        Assert.Equal("Activation sound length is invalid or unbounded", Assert.Throws<InvalidDataException>(() => AbilityActivationSound.ReadWave(Wave(400000))).Message);
    }
}
