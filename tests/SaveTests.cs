using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class SaveTests
{
    const string Dye = "DyeYourGear.Color";

    [Fact]
    public void RelogKeepsDyesFavouritesArrowPreferencesAndBacksUpExactlyTheDyedItems()
    {
        using var host = new Host();
        // The wood arrows (down, right in the list) are dyed and the colour saved in favourite 1 through the window.
        host.Run("wait 1", "equip Leather tunic", "craft Dye Bottle", "use Dye Bottle", "wait 0.3", "key DownArrow", "key RightArrow", "click 1160 392", "click 815 760", "click 860 900", "key Escape");
        string arrows = host.Item("Wood arrow").m_customData[Dye];
        DyeData.Set(host.Item("Leather tunic"), new Color(0f, 0f, 1f));
        host.World.PlayerData["DyeYourGear.Item.7:3:Gone"] = "123456";
        host.Run("relog", "frame");

        var data = host.World.PlayerData;
        Assert.Equal(new[] { "DyeYourGear.Item.1:0:ArmorLeatherChest", "DyeYourGear.Item.5:0:ArrowWood" },
            data.Keys.Where(k => k.StartsWith("DyeYourGear.Item.")).OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(arrows, data["DyeYourGear.ArrowType.ArrowWood"]);
        Assert.Equal(arrows, data["DyeYourGear.Favourite.0"]);
        Assert.Equal(arrows, host.Item("Wood arrow").m_customData[Dye]);
        Assert.Equal("0000FF", host.Item("Leather tunic").m_customData[Dye]);
        // The new player's looks show the dye.
        Assert.EndsWith(":" + DyeData.Pack(new Color(0f, 0f, 1f)), host.Player.GetComponent<VisEquipment>().m_bodyModel.sharedMaterial.GetTexture("_ChestTex").name);

        // An item that comes back without its colour takes it from the backup; an item's own colour wins.
        host.Item("Leather tunic").m_customData.Remove(Dye);
        DyeData.Set(host.Item("Wood arrow"), new Color(1f, 0f, 0f));
        host.Run("equip Iron sword");
        Assert.Equal("0000FF", host.Item("Leather tunic").m_customData[Dye]);
        Assert.Equal("FF0000", host.Item("Wood arrow").m_customData[Dye]);
        // A dyed item that leaves takes its backup along: a tunic given into its cell stays undyed.
        host.Run("drop Leather tunic", "give ArmorLeatherChest", "equip Leather tunic");
        Assert.False(host.Item("Leather tunic").m_customData.ContainsKey(Dye));
    }

    [Fact]
    public void BottleIsSavedAndDroppedAsTheCarrierWithItsMarkerAndComesBackAsABottle()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle");
        var bottle = host.Item("Dye Bottle");
        var package = new ZPackage();
        host.Player.Save(package);
        string saved = Encoding.UTF8.GetString(package.GetArray());
        Assert.DoesNotContain("DyeBottle", saved);
        Assert.Contains("DyeYourGear.Bottle", saved);
        // The mead and the bottle's carrier.
        Assert.Equal(2, Regex.Matches(saved, "MeadTasty").Count);
        Assert.Equal("DyeBottle", bottle.m_dropPrefab.name);
        Assert.ThrowsAny<Exception>(() => bottle.Save(null!));
        Assert.Equal("DyeBottle", bottle.m_dropPrefab.name);

        host.Run("relog", "use Dye Bottle", "wait 0.1");
        Assert.True(host.World.WindowOpen);
        bottle = host.Item("Dye Bottle");
        Assert.Equal("DyeBottle", bottle.m_dropPrefab.name);
        Assert.Contains("[drop] MeadTasty(Clone) holding Dye Bottle x1", host.Run("key Escape", "drop Dye Bottle"));
        Assert.Equal("DyeBottle", bottle.m_dropPrefab.name);
        Assert.Equal("DyeBottle", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "MeadTasty(Clone)").m_itemData.m_dropPrefab.name);

        // A drop that throws (a carrier with no item on it) leaves the bottle its own prefab.
        host.Run("craft Dye Bottle");
        bottle = host.Item("Dye Bottle");
        var carrier = DyeBottle.CarrierPrefab;
        var broken = new GameObject("Broken");
        broken.SetActive(false);
        DyeBottle.CarrierPrefab = broken;
        try { Assert.ThrowsAny<Exception>(() => host.Run("drop Dye Bottle")); }
        finally { DyeBottle.CarrierPrefab = carrier; UnityEngine.Object.Destroy(broken); }
        Assert.Equal("DyeBottle", bottle.m_dropPrefab.name);
    }
}
