using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class BottleTests
{
    [Fact]
    public void BottleAndFreeRecipeComeWithEveryDatabase()
    {
        // The bottle and its recipe are made once a process; forgetting them makes this world's database clone its own mead.
        foreach (var name in new[] { "prefab", "recipe" }) typeof(DyeBottle).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        using (var host = new Host())
        {
            var db = host.World.Db;
            var shared = db.GetItemPrefab("DyeBottle")!.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(("Dye Bottle", ItemDrop.ItemData.ItemType.Tool, 1, 0f, 0f, false), (shared.m_name, shared.m_itemType, shared.m_maxStackSize, shared.m_weight, shared.m_food, shared.m_isDrink));
            // The icon is the embedded PNG: 2x2 opaque white, where a blank texture is all zero.
            Assert.Equal("DyeBottleIcon", shared.m_icons.Single().texture.name);
            Assert.All(shared.m_icons[0].texture.GetPixels32(), p => Assert.Equal(new Color32(255, 255, 255, 255), p));
            // The mead it was cloned from is left as it was.
            var mead = db.GetItemPrefab("MeadTasty")!.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal(("Tasty mead", ItemDrop.ItemData.ItemType.Consumable, 10, 10f, true, false), (mead.m_shared.m_name, mead.m_shared.m_itemType, mead.m_shared.m_maxStackSize, mead.m_shared.m_food, mead.m_shared.m_isDrink, mead.m_customData.ContainsKey("DyeYourGear.Bottle")));
            var recipe = db.GetRecipe("Dye Bottle")!;
            Assert.Equal((0, "$piece_workbench", 1, true), (recipe.m_resources.Length, recipe.m_craftingStation.m_name, recipe.m_minStationLevel, recipe.m_enabled));

            host.Run("wait 1");
            Assert.True(host.Player.IsRecipeKnown("Dye Bottle"));
            Assert.Contains("[craft] Dye Bottle\n", host.Run("craft Dye Bottle"));
            Assert.Equal(1, host.Player.GetInventory().CountItems("Dye Bottle"));

            // A rebuilt database copies one that never had the bottle and gets it and its recipe again.
            var old = new GameObject("old database"); old.SetActive(false);
            var source = old.AddComponent<ObjectDB>();
            source.m_items.AddRange(db.m_items.Where(i => i.name != "DyeBottle"));
            var rebuilt = new GameObject("rebuilt database");
            var copy = rebuilt.AddComponent<ObjectDB>();
            Assert.Null(copy.GetItemPrefab("DyeBottle"));
            copy.CopyOtherDB(source);
            Assert.NotNull(copy.GetItemPrefab("DyeBottle"));
            Assert.True(copy.GetRecipe("Dye Bottle")!.m_enabled);
            Object.Destroy(rebuilt); Object.Destroy(old);
        }
        using (var host = new Host(workbench: false))
        {
            host.Run("wait 1");
            Assert.False(host.World.Db.GetRecipe("Dye Bottle")!.m_enabled);
            Assert.Contains("not crafted", host.Run("craft Dye Bottle"));
        }
    }
}
