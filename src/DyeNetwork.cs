/*
 * Publishes the dye state of the local player's equipped items to the player's networked object
 * data. Sync reads ten private equipment fields of Humanoid by reflection, packs each item with
 * DyeData.Pack and writes the result under a fixed key for that slot. It writes only when the
 * player's net view is valid and owned by this client, so a client never writes data for another
 * player's object.
 */
using HarmonyLib;
using System.Reflection;

namespace DyeYourGear
{
    internal static class DyeNetwork
    {
        /// <summary>
        /// Object-data keys, one per equipment slot; RightBack and LeftBack hold the hidden right
        /// and left hand items.
        /// </summary>
        internal const string Chest = "DYG.Chest";
        internal const string Legs = "DYG.Legs";
        internal const string Helmet = "DYG.Helmet";
        internal const string Shoulder = "DYG.Shoulder";
        internal const string Right = "DYG.Right";
        internal const string Left = "DYG.Left";
        internal const string RightBack = "DYG.RightBack";
        internal const string LeftBack = "DYG.LeftBack";
        internal const string Utility = "DYG.Utility";
        internal const string Trinket = "DYG.Trinket";

        /// <summary>
        /// Field handles are resolved once, when the class is first used, and reused on every Sync.
        /// </summary>
        internal static readonly FieldInfo UtilityItem = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        internal static readonly FieldInfo TrinketItem = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
        internal static readonly FieldInfo ChestItem = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        internal static readonly FieldInfo LegItem = AccessTools.Field(typeof(Humanoid), "m_legItem");
        internal static readonly FieldInfo HelmetItem = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        internal static readonly FieldInfo ShoulderItem = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
        internal static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        internal static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        internal static readonly FieldInfo HiddenRightItem = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        internal static readonly FieldInfo HiddenLeftItem = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");

        /// <summary>
        /// Every slot is written on each call, including empty ones; for those the cast yields null
        /// and Pack receives null.
        /// </summary>
        internal static void Sync(Player player)
        {
            if (!player) return;
            var netView = player.GetComponent<ZNetView>();
            // The owner check stops this client from writing into another player's object data.
            if (!netView || !netView.IsValid() || !netView.IsOwner()) return;

            var zdo = netView.GetZDO();
            zdo.Set(Utility, DyeData.Pack(UtilityItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Trinket, DyeData.Pack(TrinketItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Chest, DyeData.Pack(ChestItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Legs, DyeData.Pack(LegItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Helmet, DyeData.Pack(HelmetItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Shoulder, DyeData.Pack(ShoulderItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Right, DyeData.Pack(RightItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(Left, DyeData.Pack(LeftItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(RightBack, DyeData.Pack(HiddenRightItem.GetValue(player) as ItemDrop.ItemData));
            zdo.Set(LeftBack, DyeData.Pack(HiddenLeftItem.GetValue(player) as ItemDrop.ItemData));
        }
    }
}
