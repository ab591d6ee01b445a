/*
 * Backs up each inventory item's dye colour into the player's own custom data and puts it back on
 * items that have lost it. Snapshot deletes all earlier backup entries and writes one entry per
 * item whose colour is six characters long. Restore copies a backed-up colour onto any uncoloured
 * item with the same key and then signals a single inventory change.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DyeYourGear
{
    internal static class DyePersistence
    {
        private const string BackupPrefix = "DyeYourGear.Item.";
        /// <summary>
        /// Private dictionary on Player read by reflection; Data returns null if the field or
        /// player is missing.
        /// </summary>
        private static readonly FieldInfo PlayerCustomData = AccessTools.Field(typeof(Player), "m_customData");

        private static Dictionary<string, string> Data(Player player)
        {
            return player != null && PlayerCustomData != null ? PlayerCustomData.GetValue(player) as Dictionary<string, string> : null;
        }

        /// <summary>
        /// For example, an item at grid (3,1) whose drop prefab is "ArmorIronChest(Clone)" gets
        /// "DyeYourGear.Item.3:1:ArmorIronChest"; two items with the same position and name would
        /// share one key.
        /// </summary>
        private static string ItemKey(ItemDrop.ItemData item)
        {
            string itemName = item.m_dropPrefab ? item.m_dropPrefab.name.Replace("(Clone)", "").Trim() : item.m_shared.m_name;
            return BackupPrefix + item.m_gridPos.x + ":" + item.m_gridPos.y + ":" + itemName;
        }

        internal static void Snapshot(Player player)
        {
            if (!player) return;
            var data = Data(player);
            if (data == null) return;
            var stale = new List<string>();
            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            foreach (string key in data.Keys) if (key.StartsWith(BackupPrefix, StringComparison.Ordinal)) stale.Add(key);
            foreach (string key in stale) data.Remove(key);

            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (!item.m_customData.TryGetValue(DyeYourGearPlugin.ColorKey, out string color) || color.Length != 6) continue;
                data[ItemKey(item)] = color;
            }
        }

        internal static void Restore(Player player)
        {
            if (!player) return;
            var data = Data(player);
            if (data == null) return;
            bool restored = false;
            foreach (var item in player.GetInventory().GetAllItems())
            {
                // An existing colour always wins; the backup only fills in missing ones.
                if (!item.m_customData.ContainsKey(DyeYourGearPlugin.ColorKey) && data.TryGetValue(ItemKey(item), out string color) && color.Length == 6)
                {
                    item.m_customData[DyeYourGearPlugin.ColorKey] = color;
                    restored = true;
                }
            }
            if (restored)
            {
                // Called once after the loop, and only if at least one colour was restored.
                var changed = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
                if (changed != null) changed.Invoke(player.GetInventory(), new object[] { false, false });
            }
        }
    }
}
