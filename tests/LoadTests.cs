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
        // Every game method that a patch names is patched: 27 in all.
        Assert.Equal(27, Patched());
        DyeData.Set(host.Item("Leather tunic"), new UnityEngine.Color(1f, 0f, 0f));
        host.Run("wait 1", "equip Leather tunic", "craft Dye Bottle", "use Dye Bottle", "wait 0.1");
        Assert.True(host.World.WindowOpen);
        UnityEngine.Object.Destroy(host.World.PluginObject);
        host.Run("frame");
        Assert.False(host.World.WindowOpen);
        Assert.Equal(0, Patched());
        // Worn dyes go with it: the bodies wear the armour's own texture, not a destroyed tint.
        foreach (var who in new[] { host.Player, host.World.Peer })
            Assert.Equal("LeatherChestTex", who.GetComponent<VisEquipment>().m_bodyModel.sharedMaterial.GetTexture("_ChestTex").name);
        // Unpatched, the bottle is only an item again: using it opens nothing.
        host.Run("use Dye Bottle", "frame");
        Assert.False(host.World.WindowOpen);
        Assert.Null(DyeYourGearPlugin.Instance);
    }
}
