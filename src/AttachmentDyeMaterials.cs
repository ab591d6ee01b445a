/*
 * Dyes attachment materials in place while remembering each material's undyed albedo textures and
 * colours. The first dyed Apply on a material records those originals, and every later call works
 * from them, so repeated dyeing never compounds. Textures are tinted through the supplied
 * function, and plain colours are colourised. Forget drops a record without restoring the
 * material, while Clear restores every surviving material and then empties the cache.
 */
using System.Collections.Generic; using UnityEngine;
namespace DyeYourGear; 

static class AttachmentDyeMaterials {
  static readonly string[] AlbedoProperties = { "_MainTex", "_BaseMap", "_BaseColorMap", "_ChestTex", "_LegsTex" };
  static readonly string[] ColourProperties = { "_Color", "_BaseColor" };
  static readonly Dictionary<Material, Original> Originals = new Dictionary<Material, Original>();
  sealed class Original { internal readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>(); internal readonly Dictionary<string, Color> Colours = new Dictionary<string, Color>(); }
  internal static void Apply(Material material, bool dyed, Color dye, System.Func<Texture, Texture> tint) {
    if (!material) return;
    if (!Originals.TryGetValue(material, out var original)) {
      // A material that was never dyed has nothing to restore, so an undyed call records nothing.
      if (!dyed) return;
      original = new Original();
      foreach (var property in AlbedoProperties) if (material.HasProperty(property) && material.GetTexture(property)) original.Textures[property] = material.GetTexture(property);
      foreach (var property in ColourProperties) if (material.HasProperty(property)) original.Colours[property] = material.GetColor(property);
      Originals[material] = original;
    }
    foreach (var pair in original.Textures) material.SetTexture(pair.Key, dyed ? tint(pair.Value) : pair.Value);
    foreach (var pair in original.Colours) {
      var colour = pair.Value;
      // When the material has textures, the colour becomes a grey of the same brightness so that
      // the tinted texture carries the hue; for example, (1, 0.5, 0, 1) has a grayscale of about
      // 0.59 and becomes (0.59, 0.59, 0.59, 1).
      if (dyed) { var brightness = colour.grayscale; colour = original.Textures.Count > 0 ? new Color(brightness, brightness, brightness, colour.a) : DyeData.Colorize(colour, dye); }
      material.SetColor(pair.Key, colour);
    }
  }
  internal static void Forget(Material material) { if (material) Originals.Remove(material); }
  internal static void Clear() {
    // Materials that have been destroyed fail Unity's null check and are skipped.
    foreach (var entry in Originals) { if (!entry.Key) continue; foreach (var pair in entry.Value.Textures) entry.Key.SetTexture(pair.Key, pair.Value); foreach (var pair in entry.Value.Colours) entry.Key.SetColor(pair.Key, pair.Value); }
    Originals.Clear();
  }
}
