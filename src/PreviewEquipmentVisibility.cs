/*
 * Disables the renderers of held and back-slot items, and of the worn helmet when an unequipped
 * helmet is previewed. It returns the renderers it turned off.
 */
using System.Collections; using System.Collections.Generic; using UnityEngine; using HarmonyLib;
namespace DyeYourGear; 

static class PreviewEquipmentVisibility {
  internal static List<Renderer> HideUnselectedEquipment(VisEquipment equipment, ItemDrop.ItemData item) {
    var hidden = new List<Renderer>(); var seen = new HashSet<Renderer>();
    // Each field is looked up by name and skipped when it is absent.
    foreach (var name in new[] { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" }) { var field = AccessTools.Field(typeof(VisEquipment), name); if (field != null) HideRenderers(field.GetValue(equipment), hidden, seen); }
    // The worn helmet is hidden only when the previewed helmet is not the equipped one.
    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet && !item.m_equipped) { var field = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance"); if (field != null) HideRenderers(field.GetValue(equipment), hidden, seen); }
    return hidden;
  }
  static void HideRenderers(object value, List<Renderer> hidden, HashSet<Renderer> seen) {
    // Only enabled renderers are taken, and the seen set keeps a renderer reached through several
    // instances from being listed twice.
    if (value is GameObject obj && obj) { foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true)) if (renderer && renderer.enabled && seen.Add(renderer)) { renderer.enabled = false; hidden.Add(renderer); } return; }
    // Values that are not GameObjects, such as collections of instances, are walked recursively,
    // and anything else is ignored.
    if (!(value is IEnumerable list)) return;
    foreach (var child in list) HideRenderers(child, hidden, seen);
  }
}
