/*
 * Harmony patches tie the dye menu and the dye state to game events. While the menu is open,
 * controller and hotbar input is suppressed and the cursor is kept visible, and damage to the
 * local player closes the menu. Equipment setup and player load restore stored dyes and refresh
 * visuals, while saves and inventory removals take snapshots. Every equipment visual update
 * reapplies dye.
 */
using HarmonyLib;

namespace DyeYourGear; 

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
static class BlockControllerInputPatch {
  static void Postfix(ref bool __result) { if (DyeYourGearPlugin.Instance && DyeYourGearPlugin.Instance.IsOpen) __result = false; }
}

[HarmonyPatch(typeof(HotkeyBar), "Update")]
static class BlockHotbarInputPatch {
  /// <summary>
  /// Returning false skips the game's hotbar update.
  /// </summary>
  static bool Prefix() => !DyeYourGearPlugin.Instance || !DyeYourGearPlugin.Instance.IsOpen;
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
static class KeepDyeCursorVisiblePatch {
  static void Postfix() { if (DyeYourGearPlugin.Instance) DyeYourGearPlugin.Instance.KeepCursorVisible(); }
}

[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
static class EquipmentSyncPatch {
  static void Postfix(Humanoid __instance) {
    // Equipment setup also runs for other humanoids, so only the local player is handled. The
    // restore runs before the network sync and the visual refresh.
    if (__instance != Player.m_localPlayer) return;
    var player = (Player)__instance;
    DyePersistence.Restore(player);
    DyeBottle.ConfigureRecipe(ObjectDB.instance);
    DyeNetwork.Sync(player);
    DyeVisuals.Refresh(player);
  }
}

[HarmonyPatch(typeof(Player), "Save")]
static class SaveDyePersistencePatch {
  /// <summary>
  /// A prefix, so the snapshot is taken before the game's save runs.
  /// </summary>
  static void Prefix(Player __instance) => DyePersistence.Snapshot(__instance);
}

/// <summary>
/// Backups follow the inventory when an item leaves it, so a later item in the same cell does not
/// take the colour of the one that left.
/// </summary>
[HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(ItemDrop.ItemData), typeof(int))]
static class RemoveDyePersistencePatch {
  /// <summary>
  /// Removals from other inventories, such as containers, are ignored.
  /// </summary>
  static void Postfix(Inventory __instance) { if (Player.m_localPlayer && __instance == Player.m_localPlayer.GetInventory()) DyePersistence.Snapshot(Player.m_localPlayer); }
}

[HarmonyPatch(typeof(Player), "Load")]
static class LoadDyePersistencePatch {
  static void Postfix(Player __instance) {
    DyePersistence.Restore(__instance);
    // Arrow preferences are applied after the general restore and before the refresh.
    ArrowColourPreferences.Restore(__instance);
    DyeVisuals.Refresh(__instance);
  }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
static class EquipmentVisualPatch {
  static void Postfix(VisEquipment __instance) => DyeVisuals.Update(__instance);
}

[HarmonyPatch(typeof(Character), "Damage")]
static class CloseDyeMenuOnDamagePatch {
  static void Prefix(Character __instance) {
    if (__instance == Player.m_localPlayer) DyeYourGearPlugin.CloseForInterruption();
  }
}
