using System.Linq;
using HarmonyLib;
using Xunit;

namespace DyeYourGear.Tests;

public class LoadTests
{
    static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(DyeYourGearPlugin.PluginId));

    [Fact]
    public void LoadsPatchesAndUnloadsCleanly()
    {
        using var host = new Host();
        Assert.Contains("[Info   : Dye Your Gear] Dye Your Gear 0.1.25 loaded (client-only; server mod not required).", host.Output);
        // Every game method that a patch names is patched: 26 in all.
        Assert.Equal(26, Patched());
        host.Run("wait 1", "craft Dye Bottle", "use Dye Bottle", "wait 0.1");
        Assert.True(host.World.WindowOpen);
        UnityEngine.Object.Destroy(host.World.PluginObject);
        host.Run("frame");
        Assert.False(host.World.WindowOpen);
        Assert.Equal(0, Patched());
        // Unpatched, the bottle is only an item again: using it opens nothing.
        host.Run("use Dye Bottle", "frame");
        Assert.False(host.World.WindowOpen);
        Assert.Null(DyeYourGearPlugin.Instance);
    }
}
