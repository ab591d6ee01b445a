/*
 * Stores up to six favourite dye colours in the player's custom data as six-digit hex RGB strings
 * under numbered keys. Set writes a slot, TryGet parses it back into an opaque colour, and
 * FirstEmpty scans the slots in order for one that does not parse.
 */
using System.Reflection; using UnityEngine; using System.Globalization; using System.Collections.Generic;
using HarmonyLib;
namespace DyeYourGear;

static class DyeFavourites {
  internal const int Slots = 6;
  static readonly FieldInfo CustomData = AccessTools.Field(typeof(Player), "m_customData");
  const string Prefix = "DyeYourGear.Favourite.";

  static Dictionary<string, string> Data(Player player) => player && CustomData != null ? CustomData.GetValue(player) as Dictionary<string, string> : null;
  internal static bool TryGet(Player player, int slot, out Color colour) {
    colour = Color.white;
    if (slot < 0 || slot >= Slots) return false;
    // Only exactly six characters count, so any other stored text makes the slot read as empty.
    var data = Data(player); if (data == null || !data.TryGetValue(Prefix + slot, out string value) || value == null || value.Length != 6) return false;
    if (!int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return false;
    // For example, "FF8000" parses to 0xFF8000 and gives (1, 0.502, 0, 1); alpha is always 1.
    colour = new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
    return true;
  }
  /// <summary>
  /// The Color32 cast clamps each channel to the 0–255 range, and alpha is dropped.
  /// </summary>
  internal static void Set(Player player, int slot, Color colour) { if (slot < 0 || slot >= Slots) return; var data = Data(player); if (data == null) return; var c = (Color32)colour; data[Prefix + slot] = c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"); }
  internal static void Remove(Player player, int slot) { var data = Data(player); if (slot >= 0 && slot < Slots && data != null) data.Remove(Prefix + slot); }
  /// <summary>
  /// When all six slots are filled it returns 0, so a new favourite overwrites the first slot.
  /// </summary>
  internal static int FirstEmpty(Player player) { for (var i = 0; i < Slots; i++) if (!TryGet(player, i, out _)) return i; return 0; }
}
