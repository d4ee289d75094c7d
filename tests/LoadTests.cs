using System.IO;
using Xunit;

namespace OctoPackLantern.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsThroughTheChainloaderWithHooksArmAndRecipes()
    {
        var config = HostRun.NewConfig();
        var output = HostRun.Run("wait 1; scene", config);
        Assert.Contains("Lantern add-on hooks ready. Existing backpack DLL remains unchanged.", output);
        Assert.Contains("Lantern arm ready. Equip the crafted arm from a backpack slot to use the hook; F9 off-hand carry stays available.", output);
        Assert.Contains("Portable backpack lantern and arm bridge ready; only network owners consume stored fuel.", output);
        Assert.Contains("OctoPack Lantern recipe ready: ", output);
        Assert.Contains("Wisp Lantern recipe ready: ", output);
        Assert.DoesNotMatch("(?i)failed|deferred|unavailable|exception", output);
        Assert.True(File.Exists(Path.Combine(config, "OctoPack_addon_Lantern.cfg")));
    }
}
