using Xunit;

namespace DyeYourGear.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsPatchesAndUnloadsCleanly()
    {
        using var host = new Host();
        Assert.Contains("[Info   : Dye Your Gear] Dye Your Gear 0.1.25 loaded (client-only; server mod not required).", host.Output);
        host.Run("wait 1", "craft Dye Bottle", "use Dye Bottle", "wait 0.1");
        Assert.True(host.World.WindowOpen);
        UnityEngine.Object.Destroy(host.World.PluginObject);
        host.Run("frame");
        Assert.False(host.World.WindowOpen);
        // Unpatched, the bottle is only an item again: using it opens nothing.
        host.Run("use Dye Bottle", "frame");
        Assert.False(host.World.WindowOpen);
        Assert.Null(DyeYourGearPlugin.Instance);
    }
}
