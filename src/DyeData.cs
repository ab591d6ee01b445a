/*
 * Keeps a dye colour in an item's custom data as six hex digits, reads it back, packs it into an
 * int, and tints a colour by a dye. Pack sets bit 24 as a dyed flag above the 0xRRGGBB bits, and
 * Unpack ignores that flag.
 */
using System.Globalization;
using UnityEngine;

namespace DyeYourGear {
internal static class DyeData {
  internal static void Set(ItemDrop.ItemData item, Color color) {
    Color32 c = color;
    // Each channel is quantised to a byte, so pure red is stored as "FF0000", and alpha is
    // dropped.
    item.m_customData[DyeYourGearPlugin.ColorKey] = c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
  }

  internal static bool TryGet(ItemDrop.ItemData item, out Color color) {
    color = Color.white;
    // A null item, a missing key, or any length other than six yields white and false.
    if (item == null || !item.m_customData.TryGetValue(DyeYourGearPlugin.ColorKey, out string value) || value.Length != 6) return false;
    if (!int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int result)) return false;
    color = new Color(((result >> 16) & 0xff) / 255f, ((result >> 8) & 0xff) / 255f, (result & 0xff) / 255f, 1f);
    return true;
  }

  internal static int Pack(ItemDrop.ItemData item) {
    if (!TryGet(item, out Color color)) return 0;
    Color32 c = color;
    // Alpha distinguishes black dye from an undyed item.
    return (1 << 24) | (c.r << 16) | (c.g << 8) | c.b;
  }

  /// <summary>
  /// Same layout as the item overload, but it never returns 0, so pure red gives 0x1FF0000.
  /// </summary>
  internal static int Pack(Color color) {
    Color32 c = color;
    return (1 << 24) | (c.r << 16) | (c.g << 8) | c.b;
  }
  internal static Color Unpack(int value) {
    return new Color(((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f, 1f);
  }

  internal static Color Colorize(Color original, Color dye) {
    float detail = Mathf.Clamp01(original.grayscale);
    // Preserve the original armour contrast by multiplying dye by its luminance.
    float value = 0.22f + (0.86f * Mathf.Pow(detail, 0.85f));
    return new Color(
      Mathf.Clamp01(dye.r * value),
      Mathf.Clamp01(dye.g * value),
      Mathf.Clamp01(dye.b * value), original.a);
  }
}
}
