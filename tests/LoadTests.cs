/*
 * Tests loading and config handling. Host runs check startup messages, the unload count, the
 * merged config file, and how other installed plug-ins change what loads. Direct calls check
 * ArmConfigMigration and LegacyMigration.Item. Each run starts from a fresh config folder.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using OctoPack_addon_Lantern;
using OctoPack_addon_LanternArm;
using Xunit;

namespace OctoPackLantern.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsThroughTheChainloaderWithHooksArmAndRecipesAndUnloadsCleanly()
    {
        var config = HostRun.NewConfig();
        // The script ends with quit, so the unload line with zero recipes and zero patched methods
        // appears in this same output.
        var output = HostRun.Run("wait 1; scene", config);
        Assert.Contains("Lantern add-on hooks ready. Existing backpack DLL remains unchanged.", output);
        Assert.Contains("Lantern arm ready. Equip the crafted arm from a backpack slot to use the hook; F9 off-hand carry stays available.", output);
        Assert.Contains("Portable backpack lantern and arm bridge ready; only network owners consume stored fuel.", output);
        Assert.Contains("OctoPack Lantern recipe ready: ", output);
        Assert.Contains("Wisp Lantern recipe ready: ", output);
        Assert.Contains("unloaded: 0 recipes in ObjectDB, 0 patched methods", output);
        // The match ignores case, so any of these words anywhere in the output fails the test.
        Assert.DoesNotMatch("(?i)failed|deferred|unavailable|exception", output);
        Assert.True(File.Exists(Path.Combine(config, "OctoPack_addon_Lantern.cfg")));
    }

    [Fact]
    public void FirstStartWritesBakedDefaultsAndImportsLegacyConfigs()
    {
        var config = HostRun.NewConfig();
        // Two older config files exist before the first start. Their values must reach the single
        // new file beside the defaults, with the import marked done.
        File.WriteAllText(Path.Combine(config, "Evtemex.BackpackLantern.cfg"), "[Lighting]\nRangeMetres = 7\nShadowStrength = 0.3\n[Auras]\nBalanceRevision = 1\nStrength4 = 0.33\n");
        File.WriteAllText(Path.Combine(config, "OctoPack_addon_LanternArm.cfg"), "[Placement]\nPostHeight = 1.1\n");
        HostRun.Run("wait 0.2", config);
        var text = File.ReadAllText(Path.Combine(config, "OctoPack_addon_Lantern.cfg"));
        // Each line is wrapped in line breaks so it matches a whole line, not the tail of a longer
        // key.
        foreach (var line in new[] { "RangeMetres = 7", "Strength4 = 0.33", "FlickerSpeed = 15", "Mass = 0.1", "BalanceRevision = 1", "PostHeight = 1.1", "ImportedLegacyConfig = true", "Standard = 0.3", "HeimdallsWard = 0.3" })
            Assert.Contains("\n" + line + "\n", text);
        Assert.DoesNotContain("\nShadowStrength =", text);
        Assert.DoesNotContain("\nSharpShadows =", text);
    }

    [Theory]
    [InlineData("--batchmode", "Client-only lantern add-on; no headless server work.", "hooks ready")]
    [InlineData("--installed OctoPack_addon_LanternArm", "Standalone Lantern Arm DLL detected.", "Lantern arm ready")]
    [InlineData("--installed Evtemex.BackpackLantern", "Could not load [OctoPack_addon_Lantern 1.2.3] because it is incompatible with: Evtemex.BackpackLantern", "hooks ready")]
    public void OtherInstallationsChangeWhatLoads(string options, string expected, string absent)
    {
        var output = HostRun.Run("wait 0.5", null, options.Split(' '));
        Assert.Contains(expected, output);
        Assert.DoesNotContain(absent, output);
    }

    [Fact]
    public void ArmImportKeepsExistingKeysAndRunsOnce()
    {
        var folder = HostRun.NewConfig();
        string target = Path.Combine(folder, "target.cfg"), legacy = Path.Combine(folder, "arm.cfg");
        File.WriteAllText(legacy, "[Placement]\nPostHeight = 1.1\nForwardReach = 0.5\n");
        File.WriteAllText(target, "[Arm.Placement]\nForwardReach = 0.3\n");
        ConfigEntry<float> height, reach;
        // The target already holds ForwardReach 0.3 under Arm.Placement, so that wins over the
        // legacy 0.5. PostHeight, absent there, comes from the legacy file.
        var migration = new ArmConfigMigration(new ConfigFile(target, false), legacy);
        height = migration.Bind("Placement", "PostHeight", 1f, "");
        reach = migration.Bind("Placement", "ForwardReach", .36f, "");
        migration.Complete();
        Assert.Equal(1.1f, height.Value);
        Assert.Equal(.3f, reach.Value);

        // A second migration ignores the changed legacy file and keeps 1.1, so the import runs
        // only once per target.
        File.WriteAllText(legacy, "[Placement]\nPostHeight = 1.3\n");
        var again = new ArmConfigMigration(new ConfigFile(target, false), legacy);
        Assert.Equal(1.1f, again.Bind("Placement", "PostHeight", 1f, "").Value);
    }

    [Fact]
    public void LegacyItemDataFillsOnlyMissingKeys()
    {
        var data = new Dictionary<string, string>
        {
            ["Evtemex.BackpackLantern.Item.v1"] = "1", ["Evtemex.BackpackLantern.Fuel.v1"] = "300|0",
            ["Evtemex.BackpackLantern.Equipped.v1"] = "1", ["OctoPack_addon_Lantern.Equipped.v1"] = "0"
        };
        // Legacy keys fill only missing keys: Item and Fuel are copied, but the existing Equipped
        // 0 is kept.
        LegacyMigration.Item(data);
        Assert.Equal("1", data["OctoPack_addon_Lantern.Item.v1"]);
        Assert.Equal("300|0", data["OctoPack_addon_Lantern.Fuel.v1"]);
        Assert.Equal("0", data["OctoPack_addon_Lantern.Equipped.v1"]);
    }
}
