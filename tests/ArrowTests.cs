/*
 * Checks that dyed arrows and bolts keep their colour through stacking, shooting and dropping. A
 * dye chosen in the bottle's window is stored per arrow type in the player data and carried on
 * each stack's custom data. Stacks merge only with stacks of the same colour, and a shot carries
 * its colour through the projectile's ZDO to the peer's copy. Each test builds a fresh Host world
 * and drives it either by command lines or through the inventory directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class ArrowTests
{
    const string Dye = "DyeYourGear.Color";
    /// <summary>
    /// Builds an item from the database prefab with the given stack size; passing no dye leaves the
    /// colour key absent, which these tests treat as undyed.
    /// </summary>
    static ItemDrop.ItemData New(Host host, string prefab, int stack, string? dye = null)
    {
        var item = host.World.Db.GetItemPrefab(prefab)!.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        if (dye != null) item.m_customData[Dye] = dye;
        return item;
    }
    /// <summary>
    /// Matches by shared display name, not prefab name, so dyed and plain stacks of one arrow type
    /// are returned together.
    /// </summary>
    static List<ItemDrop.ItemData> Held(Host host, string name) => host.Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).ToList();

    [Fact]
    public void DyedArrowsKeepTheirColourInStacksFlightAndDrops()
    {
        using var host = new Host();
        // 20 + 90 wood arrows make a full stack and one of 10; dyeing one (cell 5 of the list) dyes both.
        host.Run("wait 1", "craft Dye Bottle", "give ArrowWood 90", "use Dye Bottle", "wait 0.3", "click 417 427", "click 1150 392", "click 817 760", "key Escape");
        // The choice is kept per arrow prefab in the player data, so it outlives the stacks that
        // were dyed.
        Assert.Equal("FF1C1C", host.World.PlayerData["DyeYourGear.ArrowType.ArrowWood"]);
        host.Run("give ArrowWood 5");
        // The five new arrows take the stored red and join the red stack of 10, giving 100 and 15.
        Assert.Equal(new[] { (100, "FF1C1C"), (15, "FF1C1C") }, Held(host, "Wood arrow").Select(i => (i.m_stack, i.m_customData[Dye])));
        // The colour is per arrow type, so the fire arrows held from the start stay undyed.
        Assert.False(host.Item("ArrowFire").m_customData.ContainsKey(Dye));

        host.Run("shoot ArrowWood");
        // The expected tint is white colourised by the same packed value the ZDO must carry, so
        // the check follows DyeData rather than fixed RGB numbers.
        var tint = DyeData.Colorize(Color.white, DyeData.Unpack(0x01FF1C1C));
        Assert.Equal(0x01FF1C1C, host.World.LastShot.GetComponent<ZNetView>().GetZDO().GetInt("DYG.ProjectileColour"));
        // The tint goes through a property block, while the shared material keeps its name and
        // white colour; other users of that material are therefore not recoloured, on the local
        // shot or the remote one.
        foreach (var shot in new[] { host.World.LastShot, host.World.RemoteShot })
        {
            var renderer = shot.GetComponentInChildren<Renderer>();
            Assert.Equal(tint, renderer.PropertyBlock(0).GetColor("_Color"));
            Assert.Equal("projectile_arrow_mat", renderer.sharedMaterial.name);
            Assert.Equal(Color.white, renderer.sharedMaterial.color);
        }
        Assert.DoesNotContain("merged", host.Run("drop ArrowWood"));

        // Removing the dye (the list is now helmet … shield, fire arrows, wood arrows) stores "default".
        host.Run("use Dye Bottle", "wait 0.3", "click 521 427", "click 1005 760", "key Escape", "give ArrowWood 5");
        Assert.Equal("default", host.World.PlayerData["DyeYourGear.ArrowType.ArrowWood"]);
        // Removing the dye also cleared the held red stack of 15, so the five new plain arrows
        // join it at 20.
        Assert.Equal(new[] { (20, false) }, Held(host, "Wood arrow").Select(i => (i.m_stack, i.m_customData.ContainsKey(Dye))));
        host.Run("shoot ArrowWood");
        // An undyed shot writes 0 to the ZDO, and its renderer gets no property block.
        Assert.Equal(0, host.World.RemoteShot.GetComponent<ZNetView>().GetZDO().GetInt("DYG.ProjectileColour"));
        Assert.Null(host.World.RemoteShot.GetComponentInChildren<Renderer>().PropertyBlock(0));

        // Red and plain arrows lie as separate drops, neither taking from the other; wood still merges.
        Assert.DoesNotContain("merged", host.Run("drop ArrowWood"));
        // Undyed (null) sorts first. The 19 are the plain 20 less the last shot; the 99 are the
        // red 100 less the shot fired before the first drop.
        var drops = Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "Wood arrow").Select(d => (d.m_itemData.m_customData.GetValueOrDefault(Dye), d.m_itemData.m_stack)).OrderBy(d => d.Item1);
        Assert.Equal(new[] { ((string?)null, 19), ("FF1C1C", 99) }, drops);
        // Plain wood still merges with its earlier drop, so the arrow drops lying apart comes from
        // their colours, not from merging being off.
        Assert.Contains("merged into a drop beside it", host.Run("drop Wood", "give Wood 5", "drop Wood"));
    }

    [Fact]
    public void ArrowsStackOnlyWithTheirColourOtherItemsAsBefore()
    {
        using var host = new Host();
        var inventory = host.Player.GetInventory();
        // The host starts with a plain stack of 20 wood arrows.
        var plain = host.Item("ArrowWood");
        // With no position given, the blue stack goes to a new slot rather than onto the plain
        // one.
        Assert.True(inventory.AddItem(New(host, "ArrowWood", 5, "0000FF")));
        var blue = Held(host, "Wood arrow").Single(i => i != plain);
        Assert.Equal((20, 5), (plain.m_stack, blue.m_stack));
        // Adding onto a slot fails when the colours differ in either direction and succeeds when
        // they match.
        Assert.False(inventory.AddItem(New(host, "ArrowWood", 5), blue.m_gridPos));
        Assert.False(inventory.AddItem(New(host, "ArrowWood", 5, "0000FF"), plain.m_gridPos));
        Assert.True(inventory.AddItem(New(host, "ArrowWood", 5, "0000FF"), blue.m_gridPos));
        Assert.True(inventory.AddItem(New(host, "ArrowWood", 5), plain.m_gridPos));
        // Without a position, blue finds the blue stack: 5 + 5 + 5 = 15, while plain got one 5 for
        // 25.
        Assert.True(inventory.AddItem(New(host, "ArrowWood", 5, "0000FF")));
        Assert.Equal((25, 15), (plain.m_stack, blue.m_stack));
        // Wood is not ammunition and merges by slot and by search as before: 10 + 5 + 5 = 20 in
        // one stack.
        var wood = host.Item("Wood");
        Assert.True(inventory.AddItem(New(host, "Wood", 5), wood.m_gridPos));
        Assert.True(inventory.AddItem(New(host, "Wood", 5)));
        Assert.Equal((20, 1), (wood.m_stack, Held(host, "Wood").Count));
    }

    [Fact]
    public void FailedPickupLeavesTheArrowsColourAsItWas()
    {
        using var host = new Host();
        // A red preference for wood arrows, which given arrows took on in the first test.
        host.World.PlayerData["DyeYourGear.ArrowType.ArrowWood"] = "FF0000";
        // Fills every free slot until Give reports that nothing more fits.
        while (host.World.Give("HelmetLeather", 1)) { }
        foreach (var before in new[] { "0000FF", null })
        {
            var arrow = New(host, "ArrowWood", 5, before);
            Assert.False(host.Player.GetInventory().AddItem(arrow));
            Assert.Equal(before, arrow.m_customData.GetValueOrDefault(Dye));
        }
    }

    [Fact]
    public void NestedAddItemGivesTheOuterItemBack()
    {
        using var host = new Host();
        var inventory = new Inventory("chest", 4, 1);
        var outer = New(host, "ArrowWood", 5);
        ItemDrop.ItemData? seen = null;
        // The handler acts only once. It records the outer item, runs a nested AddItem, then reads
        // Incoming, which must be back to the outer item once the nested call returns.
        inventory.m_onChanged = () => { if (seen != null) return; seen = outer; inventory.AddItem(New(host, "Wood", 5)); seen = ArrowStackContextPatch.Incoming; };
        Assert.True(inventory.AddItem(outer));
        Assert.Same(outer, seen);
        // Cleared once the outermost call ends.
        Assert.Null(ArrowStackContextPatch.Incoming);
    }

    [Fact]
    public void IsArrowOrBoltByAmmoTypePrefabOrName()
    {
        (string?, string?, string?)[] arrows = { ("$ammo_arrows", null, null), ("$ammo_Bolts", "", ""), ("bolt", "Wood", "Wood"), (null, "arrowWood", null),
            ("", "BoltIron", ""), (null, null, "$item_arrow_fire"), ("$ammo_baits", "Wood", "$ITEM_BOLT_carapace") };
        (string?, string?, string?)[] others = { (null, null, null), ("$ammo_baits", "SpearArrow", "$item_wood"), ("$ammo_arrowsx", "Wood", "$item_fire_arrow") };
        // A match on any one of the three strings counts, and case is ignored. Nulls and empty
        // strings match nothing, and SpearArrow, $item_fire_arrow and $ammo_arrowsx are rejected
        // although they contain the word.
        Assert.All(arrows, c => Assert.True(AmmunitionKind.IsArrowOrBolt(c.Item1!, c.Item2!, c.Item3!)));
        Assert.All(others, c => Assert.False(AmmunitionKind.IsArrowOrBolt(c.Item1!, c.Item2!, c.Item3!)));
    }
}
