/*
 * Recognises arrow and bolt ammunition from its type or names, and keeps a per-player colour
 * preference for each ammunition type in the player's custom data. The key is the drop prefab
 * name, or the shared item name when there is no prefab. Set records a dye or a "default" marker
 * and then reapplies it to matching stacks in the inventory. Restore and Apply copy stored values
 * onto each item's colour entry, and Reset marks every stored type as default and strips colour
 * from the arrows held.
 */
using System.Collections.Generic; using System.Reflection; using HarmonyLib;
namespace DyeYourGear; 

static class AmmunitionKind {
  internal static bool IsArrowOrBolt(string ammoType, string prefabName, string itemName) {
    // Null becomes empty and the "$ammo_" token is removed, so "$ammo_Arrows" compares as
    // "arrows".
    var type = (ammoType ?? "").Replace("$ammo_", "").ToLowerInvariant();
    if (type == "arrows" || type == "arrow" || type == "bolts" || type == "bolt") return true;
    // When the type gives no match, the prefab and item names are checked by case-insensitive
    // prefix; for example "arrowwood" or "$item_bolt_iron" qualifies.
    foreach (var label in new[] { prefabName ?? "", itemName ?? "" }) {
      if (label.StartsWith("Arrow", System.StringComparison.OrdinalIgnoreCase) || label.StartsWith("Bolt", System.StringComparison.OrdinalIgnoreCase)
          || label.StartsWith("$item_arrow", System.StringComparison.OrdinalIgnoreCase) || label.StartsWith("$item_bolt", System.StringComparison.OrdinalIgnoreCase)) return true;
    }
    return false;
  }
}

static class ArrowColourPreferences {
  const string prefix = "DyeYourGear.ArrowType.";
  static readonly FieldInfo CustomData = AccessTools.Field(typeof(Player), "m_customData");
  static Dictionary<string, string> Data(Player player) => player ? CustomData.GetValue(player) as Dictionary<string, string> : null;
  /// <summary>
  /// Clones share their prefab's key because "(Clone)" is stripped.
  /// </summary>
  static string Key(ItemDrop.ItemData item) => prefix + (item.m_dropPrefab ? item.m_dropPrefab.name.Replace("(Clone)", "").Trim() : item.m_shared.m_name);
  internal static void Apply(Player player, ItemDrop.ItemData item) {
    if (!DyeYourGearPlugin.IsArrow(item)) return; var stored = Data(player); if (stored == null || !stored.TryGetValue(Key(item), out var value)) return;
    // The "default" marker removes the item's colour instead of writing a value, so a cleared
    // preference still overrides an earlier dye.
    if (value == "default") { item.m_customData.Remove(DyeYourGearPlugin.ColorKey); return; }
    item.m_customData[DyeYourGearPlugin.ColorKey] = value;
  }
  internal static void Set(Player player, ItemDrop.ItemData item, bool remove) {
    var stored = Data(player); if (stored == null) return;
    // When remove is false this reads the item's current colour, so the item must already carry
    // ColorKey or the indexer throws.
    stored[Key(item)] = remove ? "default" : item.m_customData[DyeYourGearPlugin.ColorKey];
    foreach (var other in player.GetInventory().GetAllItems()) if (DyeYourGearPlugin.IsArrow(other) && Key(other) == Key(item)) Apply(player, other);
  }
  internal static void Restore(Player player) { if (!player) return; foreach (var item in player.GetInventory().GetAllItems()) Apply(player, item); }
  internal static void Reset(Player player) {
    var stored = Data(player); if (stored == null) return;
    // The keys are copied first because assigning into the dictionary while enumerating its keys
    // would invalidate the enumerator.
    foreach (var key in new List<string>(stored.Keys)) if (key.StartsWith(prefix, System.StringComparison.Ordinal)) stored[key] = "default";
    // Arrow types that are held but were never stored also get a default entry here.
    foreach (var item in player.GetInventory().GetAllItems()) if (DyeYourGearPlugin.IsArrow(item)) { stored[Key(item)] = "default"; item.m_customData.Remove(DyeYourGearPlugin.ColorKey); }
  }
}
