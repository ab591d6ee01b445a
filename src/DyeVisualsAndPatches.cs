/*
 * Recolours equipped gear and projectiles from packed dye values and patches the game so dyed
 * arrows and dye bottles behave differently from ordinary items. For players, a per-frame Update
 * on DyeVisuals reads each slot's dye either from the local item or from the networked ZDO and
 * retints every attached mesh and the body skin. It skips the work when nothing has changed since
 * the last pass. Tinted textures are cached per source texture and colour until DisposeTextures
 * destroys them and restores plain armour textures. Separate Harmony patches keep arrows of
 * different dyes apart in stacks, carry bottle items through save, load and drop, and route bottle
 * use to the plugin's dye window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DyeYourGear;

/// <summary>
/// Reaches private VisEquipment state through cached reflection handles and keeps three static
/// caches that DisposeTextures empties together.
/// </summary>
internal static class DyeVisuals
{
    /// <summary>
    /// One reusable downscaled copy of a source texture for live previews, recoloured in place
    /// whenever the preview colour changes.
    /// </summary>
    private sealed class PreviewTextureData
    {
        internal Texture2D Texture;
        /// <summary>
        /// Untinted pixels read back once, kept so each recolour starts from the original rather
        /// than from an earlier tint.
        /// </summary>
        internal Color32[] SourcePixels;
        /// <summary>
        /// Scratch buffer the same length as SourcePixels, reused so a colour change allocates no
        /// new array.
        /// </summary>
        internal Color32[] WorkPixels;
        /// <summary>
        /// Dye value currently baked into Texture; 0 means the plain copy.
        /// </summary>
        internal int Packed;
    }
    /// <summary>
    /// Field handles resolved once by name; a missing field gives null, which Value and the
    /// PlayerFlag, ChestTexture and LegTexture checks treat as absent.
    /// </summary>
    private static readonly FieldInfo UtilityObjects = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
    private static readonly FieldInfo TrinketObjects = AccessTools.Field(typeof(VisEquipment), "m_trinketItemInstances");
    private static readonly FieldInfo UtilityHash = AccessTools.Field(typeof(VisEquipment), "m_currentUtilityItemHash");
    private static readonly FieldInfo TrinketHash = AccessTools.Field(typeof(VisEquipment), "m_currentTrinketItemHash");
    private static readonly FieldInfo PlayerFlag = AccessTools.Field(typeof(VisEquipment), "m_isPlayer");
    private static readonly FieldInfo Body = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
    private static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
    private static readonly FieldInfo LegHash = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
    private static readonly FieldInfo HelmetHash = AccessTools.Field(typeof(VisEquipment), "m_currentHelmetItemHash");
    private static readonly FieldInfo ShoulderHash = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
    private static readonly FieldInfo RightHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
    private static readonly FieldInfo LeftHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
    private static readonly FieldInfo RightBackHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash");
    private static readonly FieldInfo LeftBackHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash");
    private static readonly FieldInfo HelmetObject = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
    private static readonly FieldInfo RightObject = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    private static readonly FieldInfo LeftObject = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    private static readonly FieldInfo RightBackObject = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
    private static readonly FieldInfo LeftBackObject = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
    private static readonly FieldInfo ChestObjects = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
    private static readonly FieldInfo LegObjects = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
    private static readonly FieldInfo ShoulderObjects = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
    /// <summary>
    /// Static fields read with a null instance and cast to int, used as shader property ids when
    /// swapping body textures.
    /// </summary>
    private static readonly FieldInfo ChestTexture = AccessTools.Field(typeof(VisEquipment), "s_chestTex");
    private static readonly FieldInfo LegTexture = AccessTools.Field(typeof(VisEquipment), "s_legsTex");
    /// <summary>
    /// Full-resolution tinted textures keyed by "sourceInstanceId:packed", so each source and
    /// colour pair is built only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();
    private static readonly Dictionary<int, PreviewTextureData> PreviewTextures = new();
    /// <summary>
    /// Last 20-value snapshot applied per VisEquipment; an equal snapshot makes UpdateSafe return
    /// without touching any renderer.
    /// </summary>
    private static readonly Dictionary<VisEquipment, int[]> LastSignatures = new();
    /// <summary>
    /// Set after the first reported failure and never reset, so a failing render logs at most one
    /// warning.
    /// </summary>
    private static bool warned;
    /// <summary>
    /// Entry point for every equipment refresh; any exception is swallowed so a render problem
    /// cannot break the caller, and only the first one is logged, and only once the plugin instance
    /// exists.
    /// </summary>
    internal static void Update(VisEquipment equipment)
    {
        try { UpdateSafe(equipment); }
        catch (Exception exception)
        {
            if (!warned && DyeYourGearPlugin.Instance)
            {
                warned = true;
                DyeYourGearPlugin.Instance.Warn($"Dye rendering skipped safely: {exception.Message}");
            }
        }
    }
    /// <summary>
    /// Forgets the stored snapshot before updating, so the next pass reapplies every tint even when
    /// dyes and items look unchanged.
    /// </summary>
    internal static void Refresh(Player player)
    {
        if (!player) return;
        var equipment = player.GetComponent<VisEquipment>();
        if (!equipment) return;
        LastSignatures.Remove(equipment);
        Update(equipment);
    }
    /// <summary>
    /// Shows the item in the packed colour only for the duration of render, then puts back the
    /// item's own dye in the finally block so the original look returns even if render throws.
    /// </summary>
    internal static void RenderPreview(Player player, ItemDrop.ItemData item, int packed, Action render)
    {
        if (!player || item == null || render == null) return;
        var equipment = player.GetComponent<VisEquipment>();
        // Without a VisEquipment there is nothing to tint, but the caller's render still runs.
        if (!equipment) { render(); return; }
        var original = DyeData.Pack(item);
        // The preview pass uses the downscaled TintPreview textures; the restore pass passes false
        // and uses the cached full-size Tint textures.
        try { ApplySelected(equipment, player, item, packed, true); render(); }
        finally { ApplySelected(equipment, player, item, original, false); }
    }
    /// <summary>
    /// Finds which slot holds this exact item instance by reference comparison, checking slots in a
    /// fixed order and stopping at the first match, then tints only that slot's objects. Returns
    /// false when the item is not equipped.
    /// </summary>
    private static bool ApplySelected(VisEquipment equipment, Player player, ItemDrop.ItemData item, int packed, bool preview)
    {
        if (DyeNetwork.UtilityItem.GetValue(player) == item)
        {
            ApplyObjects(UtilityObjects.GetValue(equipment) as List<GameObject>, packed, preview);
            return true;
        }
        if (DyeNetwork.TrinketItem.GetValue(player) == item)
        {
            ApplyObjects(TrinketObjects.GetValue(equipment) as List<GameObject>, packed, preview);
            return true;
        }
        // Chest and leg armour also draw onto the body skin, so besides the attached objects the
        // body texture for that property is swapped.
        if (DyeNetwork.ChestItem.GetValue(player) == item)
        {
            ApplyObjects(ChestObjects.GetValue(equipment) as List<GameObject>, packed, preview);
            if (ChestTexture != null) ApplyBody(equipment, Value(ChestHash, equipment), (int)ChestTexture.GetValue(null), packed, preview);
            return true;
        }
        if (DyeNetwork.LegItem.GetValue(player) == item)
        {
            ApplyObjects(LegObjects.GetValue(equipment) as List<GameObject>, packed, preview);
            if (LegTexture != null) ApplyBody(equipment, Value(LegHash, equipment), (int)LegTexture.GetValue(null), packed, preview);
            return true;
        }
        if (DyeNetwork.ShoulderItem.GetValue(player) == item) { ApplyObjects(ShoulderObjects.GetValue(equipment) as List<GameObject>, packed, preview); return true; }
        if (DyeNetwork.HelmetItem.GetValue(player) == item) { ApplyObject(HelmetObject.GetValue(equipment) as GameObject, packed, preview); return true; }
        if (DyeNetwork.RightItem.GetValue(player) == item) { ApplyObject(RightObject.GetValue(equipment) as GameObject, packed, preview); return true; }
        if (DyeNetwork.LeftItem.GetValue(player) == item) { ApplyObject(LeftObject.GetValue(equipment) as GameObject, packed, preview); return true; }
        if (DyeNetwork.HiddenRightItem.GetValue(player) == item) { ApplyObject(RightBackObject.GetValue(equipment) as GameObject, packed, preview); return true; }
        if (DyeNetwork.HiddenLeftItem.GetValue(player) == item) { ApplyObject(LeftBackObject.GetValue(equipment) as GameObject, packed, preview); return true; }
        return false;
    }
    /// <summary>
    /// Does nothing unless the VisEquipment belongs to a player. A player counts as local when it
    /// is the local player or has no valid network view; local dyes are read from the items
    /// themselves, remote ones from ints stored on the ZDO.
    /// </summary>
    private static void UpdateSafe(VisEquipment equipment)
    {
        if (equipment == null || PlayerFlag == null || !(bool)PlayerFlag.GetValue(equipment)) return;
        var player = equipment.GetComponent<Player>();
        var view = equipment.GetComponent<ZNetView>();
        bool local = player && (!view || !view.IsValid() || player == Player.m_localPlayer);
        // A remote player without a valid view has no readable dye data, so it is left alone.
        if (!local && (!view || !view.IsValid())) return;
        int utility;
        int trinket;
        int chest;
        int leg;
        int helmet;
        int shoulder;
        int right;
        int left;
        int hiddenRight;
        int hiddenLeft;
        if (local)
        {
            utility = DyeData.Pack(DyeNetwork.UtilityItem.GetValue(player) as ItemDrop.ItemData);
            trinket = DyeData.Pack(DyeNetwork.TrinketItem.GetValue(player) as ItemDrop.ItemData);
            chest = DyeData.Pack(DyeNetwork.ChestItem.GetValue(player) as ItemDrop.ItemData);
            leg = DyeData.Pack(DyeNetwork.LegItem.GetValue(player) as ItemDrop.ItemData);
            helmet = DyeData.Pack(DyeNetwork.HelmetItem.GetValue(player) as ItemDrop.ItemData);
            shoulder = DyeData.Pack(DyeNetwork.ShoulderItem.GetValue(player) as ItemDrop.ItemData);
            right = DyeData.Pack(DyeNetwork.RightItem.GetValue(player) as ItemDrop.ItemData);
            left = DyeData.Pack(DyeNetwork.LeftItem.GetValue(player) as ItemDrop.ItemData);
            hiddenRight = DyeData.Pack(DyeNetwork.HiddenRightItem.GetValue(player) as ItemDrop.ItemData);
            hiddenLeft = DyeData.Pack(DyeNetwork.HiddenLeftItem.GetValue(player) as ItemDrop.ItemData);
        }
        else
        {
            var zdo = view.GetZDO();
            utility = zdo.GetInt(DyeNetwork.Utility);
            trinket = zdo.GetInt(DyeNetwork.Trinket);
            chest = zdo.GetInt(DyeNetwork.Chest);
            leg = zdo.GetInt(DyeNetwork.Legs);
            helmet = zdo.GetInt(DyeNetwork.Helmet);
            shoulder = zdo.GetInt(DyeNetwork.Shoulder);
            right = zdo.GetInt(DyeNetwork.Right);
            left = zdo.GetInt(DyeNetwork.Left);
            hiddenRight = zdo.GetInt(DyeNetwork.RightBack);
            hiddenLeft = zdo.GetInt(DyeNetwork.LeftBack);
        }
        // The snapshot holds 10 dye values and 10 equipped item hashes, so either a new dye or a
        // swapped item forces a reapply; index 8 is the chest hash and 9 the leg hash, which
        // ApplyBody reads below, so reordering this array changes which hashes those calls get.
        var signature = new[] { chest, leg, helmet, shoulder, right, left, hiddenRight, hiddenLeft, Value(ChestHash, equipment), Value(LegHash, equipment), Value(HelmetHash, equipment), Value(ShoulderHash, equipment), Value(RightHash, equipment), Value(LeftHash, equipment), Value(RightBackHash, equipment), Value(LeftBackHash, equipment), utility, trinket, Value(UtilityHash, equipment), Value(TrinketHash, equipment) };
        // Update is called repeatedly, and this early return keeps unchanged frames down to
        // reflection reads and one array comparison.
        if (LastSignatures.TryGetValue(equipment, out var old) && Equal(old, signature)) return;
        ApplyObjects(UtilityObjects.GetValue(equipment) as List<GameObject>, utility);
        ApplyObjects(TrinketObjects.GetValue(equipment) as List<GameObject>, trinket);
        ApplyObjects(ChestObjects.GetValue(equipment) as List<GameObject>, chest);
        ApplyObjects(LegObjects.GetValue(equipment) as List<GameObject>, leg);
        ApplyObjects(ShoulderObjects.GetValue(equipment) as List<GameObject>, shoulder);
        ApplyObject(HelmetObject.GetValue(equipment) as GameObject, helmet);
        ApplyObject(RightObject.GetValue(equipment) as GameObject, right);
        ApplyObject(LeftObject.GetValue(equipment) as GameObject, left);
        ApplyObject(RightBackObject.GetValue(equipment) as GameObject, hiddenRight);
        ApplyObject(LeftBackObject.GetValue(equipment) as GameObject, hiddenLeft);
        if (ChestTexture != null) ApplyBody(equipment, signature[8], (int)ChestTexture.GetValue(null), chest);
        if (LegTexture != null) ApplyBody(equipment, signature[9], (int)LegTexture.GetValue(null), leg);
        // Stored only after every apply succeeded; if one throws, no snapshot is saved and the
        // next call tries again.
        LastSignatures[equipment] = signature;
    }
    /// <summary>
    /// Missing fields read as 0, which ApplyBody treats as no item.
    /// </summary>
    private static int Value(FieldInfo field, object instance) => field == null ? 0 : (int)field.GetValue(instance);
    /// <summary>
    /// A null or length-mismatched pair counts as different, so a first pass always applies.
    /// </summary>
    private static bool Equal(int[] left, int[] right)
    {
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }
    private static void ApplyObjects(List<GameObject> objects, int packed, bool preview = false)
    {
        if (objects == null) return;
        foreach (GameObject obj in objects) ApplyObject(obj, packed, preview);
    }
    /// <summary>
    /// A packed value of 0 means undyed: the tint becomes white and the dyed flag passed on is
    /// false. Inactive children are included so hidden parts are already tinted when shown, and
    /// only mesh and skinned mesh renderers are touched, which skips particle, line and similar
    /// renderers.
    /// </summary>
    internal static void ApplyObject(GameObject obj, int packed, bool preview = false)
    {
        if (!obj) return;
        Color tint = packed == 0 ? Color.white : DyeData.Unpack(packed);
        foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
        {
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
            // Reading renderer.materials makes per-renderer material instances in Unity, so
            // tinting one player's gear does not recolour the shared asset. The lambda hands over
            // the texture builder, picking the preview or full-size one.
            foreach (var material in renderer.materials)
                AttachmentDyeMaterials.Apply(material, packed != 0, tint, source => preview ? TintPreview(source, packed) : Tint(source, packed));
        }
    }
    /// <summary>
    /// Retints the body skin by looking up the equipped item's prefab from its hash and taking the
    /// armour material's texture for the given property; with packed 0 the untouched base texture
    /// is put back. No body, a zero hash, no ObjectDB, or no texture on that property leaves the
    /// body as it is.
    /// </summary>
    private static void ApplyBody(VisEquipment equipment, int hash, int property, int packed, bool preview = false)
    {
        var body = Body.GetValue(equipment) as SkinnedMeshRenderer;
        if (!body || hash == 0 || !ObjectDB.instance) return;
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        var armor = item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
        var baseTexture = armor ? armor.GetTexture(property) : null;
        if (!baseTexture) return;
        body.material.SetTexture(property, packed == 0 ? baseTexture : (preview ? TintPreview(baseTexture, packed) : Tint(baseTexture, packed)));
    }
    /// <summary>
    /// Preview path: at most one cached copy per source, capped at 512 pixels per side by the blit;
    /// a 2048x1024 source, for example, becomes 512x512. Repeating the same colour returns the
    /// cached texture without any pixel work.
    /// </summary>
    private static Texture2D TintPreview(Texture source, int packed)
    {
        int sourceId = source.GetInstanceID();
        if (!PreviewTextures.TryGetValue(sourceId, out var entry) || !entry.Texture)
        {
            int width = Mathf.Min(512, source.width);
            int height = Mathf.Min(512, source.height);
            // Blitting through a temporary render texture allows reading back sources that are not
            // CPU-readable; ReadPixels copies from RenderTexture.active, so the previous active
            // target is restored right after.
            var temp = RenderTexture.GetTemporary(width, height);
            Graphics.Blit(source, temp);
            var previous = RenderTexture.active;
            RenderTexture.active = temp;
            var readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            // Passing false for makeNoLongerReadable keeps the CPU copy, which the later
            // SetPixels32 calls need.
            readable.Apply(false, false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            // A new entry starts at Packed 0, so an undyed request returns the plain copy, while
            // any non-zero colour falls through to the recolour loop below.
            entry = new PreviewTextureData { Texture = readable, SourcePixels = readable.GetPixels32(), Packed = 0 };
            entry.WorkPixels = new Color32[entry.SourcePixels.Length];
            readable.name = "DYG_Preview_" + sourceId;
            PreviewTextures[sourceId] = entry;
        }
        if (entry.Packed == packed) return entry.Texture;
        var tint = DyeData.Unpack(packed);
        for (int i = 0; i < entry.SourcePixels.Length; i++)
            entry.WorkPixels[i] = DyeData.Colorize(entry.SourcePixels[i], tint);
        entry.Texture.SetPixels32(entry.WorkPixels);
        entry.Texture.Apply(false, false);
        entry.Packed = packed;
        return entry.Texture;
    }
    /// <summary>
    /// Full-resolution path: builds a new texture per source and colour pair and caches it. A
    /// cached entry whose texture Unity has already destroyed fails the check and is rebuilt.
    /// </summary>
    private static Texture2D Tint(Texture source, int packed)
    {
        string key = source.GetInstanceID() + ":" + packed;
        if (Textures.TryGetValue(key, out var cached) && cached) return cached;
        var temp = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, temp);
        var previous = RenderTexture.active;
        RenderTexture.active = temp;
        var readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        var pixels = readable.GetPixels32();
        var tint = DyeData.Unpack(packed);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = DyeData.Colorize(pixels[i], tint);
        readable.SetPixels32(pixels);
        // The second argument true drops the CPU-side pixel copy; cached tinted textures are never
        // rewritten, so they do not need it.
        readable.Apply(false, true);
        readable.name = "DYG_" + key;
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temp);
        Textures[key] = readable;
        return readable;
    }
    /// <summary>
    /// Clears the attachment material state, returns every tracked body to its armour's untinted
    /// textures, then destroys all tinted textures and empties the caches.
    /// </summary>
    internal static void DisposeTextures()
    {
        AttachmentDyeMaterials.Clear();
        // Bodies get their armour's own textures back, as the attached pieces do above.
        foreach (var equipment in LastSignatures.Keys) if (equipment) { if (ChestTexture != null) ApplyBody(equipment, Value(ChestHash, equipment), (int)ChestTexture.GetValue(null), 0); if (LegTexture != null) ApplyBody(equipment, Value(LegHash, equipment), (int)LegTexture.GetValue(null), 0); }
        foreach (var value in Textures.Values) if (value) UnityEngine.Object.Destroy(value);
        foreach (var value in PreviewTextures.Values) if (value.Texture) UnityEngine.Object.Destroy(value.Texture);
        // LastSignatures is cleared as well, so the next Update reapplies everything instead of
        // pointing at destroyed textures.
        Textures.Clear(); PreviewTextures.Clear(); LastSignatures.Clear();
    }
}

/// <summary>
/// Tints a projectile from a packed colour kept on its ZDO, so every client that sees the
/// projectile shows the shooter's arrow dye.
/// </summary>
internal sealed class DyedProjectileVisual : MonoBehaviour
{
    internal const string ColourKey = "DYG.ProjectileColour";
    private ZNetView view;
    /// <summary>
    /// Last colour applied here; LateUpdate recolours only when the ZDO value differs.
    /// </summary>
    private int applied;
    private void Awake() => view = GetComponent<ZNetView>();
    /// <summary>
    /// Polls the ZDO each frame because the colour may be written after this component is created;
    /// a value of 0 is ignored, so an undyed projectile keeps its original look.
    /// </summary>
    private void LateUpdate()
    {
        if (!view || !view.IsValid()) return;
        int packed = view.GetZDO().GetInt(ColourKey);
        if (packed == 0 || packed == applied) return;
        Apply(gameObject, packed);
        applied = packed;
    }
    /// <summary>
    /// Colours through MaterialPropertyBlocks per material slot instead of editing materials, so
    /// shared materials used by other projectiles stay unchanged; with packed 0 the blocks get the
    /// materials' own colours back.
    /// </summary>
    internal static void Apply(GameObject target, int packed)
    {
        Color tint = packed == 0 ? Color.white : DyeData.Unpack(packed);
        var renderers = target.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
            var shared = renderer.sharedMaterials;
            for (int i = 0; i < shared.Length; i++)
            {
                var material = shared[i];
                if (!material) continue;
                var block = new MaterialPropertyBlock();
                // Reading the existing block first keeps any other per-renderer overrides that are
                // already set.
                renderer.GetPropertyBlock(block, i);
                // Both the _Color and _BaseColor names are set when present, so shaders using
                // either one get tinted.
                if (material.HasProperty("_Color"))
                    block.SetColor("_Color", packed == 0 ? material.color : DyeData.Colorize(material.color, tint));
                if (material.HasProperty("_BaseColor"))
                    block.SetColor("_BaseColor", packed == 0 ? material.GetColor("_BaseColor") : DyeData.Colorize(material.GetColor("_BaseColor"), tint));
                renderer.SetPropertyBlock(block, i);
            }
        }
    }
}

[HarmonyPatch(typeof(Projectile), "Awake")]
internal static class ProjectileDyeAwakePatch
{
    /// <summary>
    /// Every projectile gets the visual component, whether or not it is ever dyed.
    /// </summary>
    private static void Postfix(Projectile __instance) => __instance.gameObject.AddComponent<DyedProjectileVisual>();
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class ProjectileDyeSetupPatch
{
    /// <summary>
    /// __5 is the item the projectile was set up with; only arrows are coloured. The owner writes
    /// the colour to the ZDO for other clients and colours its own copy straight away instead of
    /// waiting for LateUpdate.
    /// </summary>
    private static void Postfix(Projectile __instance, ItemDrop.ItemData __5)
    {
        if (!DyeYourGearPlugin.IsArrow(__5)) return;
        int packed = DyeData.Pack(__5);
        var view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(DyedProjectileVisual.ColourKey, packed);
        DyedProjectileVisual.Apply(__instance.gameObject, packed);
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
internal static class ArrowStackTypePatch
{
    /// <summary>
    /// Only narrows a true result: two arrows count as the same type only when their packed dyes
    /// match, so differently dyed arrows do not merge.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData __0, ref bool __result)
    {
        if (__result && DyeYourGearPlugin.IsArrow(__instance)) __result = DyeData.Pack(__instance) == DyeData.Pack(__0);
    }
}

/// <summary>
/// Tracks the item being added across the three Inventory.AddItem overloads so FindFreeStackItem
/// can see its dye, and undoes colour changes on items that end up outside the inventory.
/// </summary>
[HarmonyPatch]
internal static class ArrowStackContextPatch
{
    /// <summary>
    /// ThreadStatic so additions on different threads keep separate values; State.Previous lets
    /// nested AddItem calls restore the outer item when they finish.
    /// </summary>
    [ThreadStatic]
    internal static ItemDrop.ItemData Incoming;
    internal sealed class State
    {
        internal ItemDrop.ItemData Previous;
        internal ItemDrop.ItemData Item;
        internal string OldColour;
    }
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });
        yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
        yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
    }
    /// <summary>
    /// Records the item's colour entry (null when absent) before anything can change it; items
    /// entering the local player's inventory are handed to ArrowColourPreferences first.
    /// </summary>
    private static void Prefix(Inventory __instance, ItemDrop.ItemData __0, out State __state)
    {
        string oldColour = null;
        if (__0 != null) __0.m_customData.TryGetValue(DyeYourGearPlugin.ColorKey, out oldColour);
        __state = new State { Previous = Incoming, Item = __0, OldColour = oldColour };
        Incoming = __0;
        if (Player.m_localPlayer && __instance == Player.m_localPlayer.GetInventory())
            ArrowColourPreferences.Apply(Player.m_localPlayer, __0);
    }
    /// <summary>
    /// A finalizer, so it runs even when AddItem throws. If this exact item object is not in the
    /// inventory afterwards, its colour entry goes back to the recorded value, or is removed when
    /// there was none.
    /// </summary>
    private static void Finalizer(Inventory __instance, State __state)
    {
        if (__state == null) return;
        Incoming = __state.Previous;
        if (__state.Item != null && !__instance.GetAllItems().Contains(__state.Item))
        {
            if (__state.OldColour == null) __state.Item.m_customData.Remove(DyeYourGearPlugin.ColorKey);
            else __state.Item.m_customData[DyeYourGearPlugin.ColorKey] = __state.OldColour;
        }
    }
}

[HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
internal static class ArrowStackSearchPatch
{
    /// <summary>
    /// For arrows, replaces the game's stack search: the first item with the same name, quality and
    /// world level, room left in the stack, and the same packed dye as the incoming item wins. When
    /// nothing matches, the result stays null and the arrows take a new slot.
    /// </summary>
    private static void Postfix(Inventory __instance, string __0, int __1, float __2, ref ItemDrop.ItemData __result)
    {
        var incoming = ArrowStackContextPatch.Incoming;
        if (!DyeYourGearPlugin.IsArrow(incoming) && !DyeYourGearPlugin.IsArrow(__result)) return;
        int packed = DyeData.Pack(incoming);
        __result = null;
        foreach (var item in __instance.GetAllItems())
        {
            if (item.m_shared.m_name == __0 && item.m_quality == __1 && item.m_worldLevel == __2
                && item.m_stack < item.m_shared.m_maxStackSize && DyeData.Pack(item) == packed)
            { __result = item; return; }
        }
    }
}

[HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
internal static class ArrowGroundStackPatch
{
    /// <summary>
    /// Returning false skips the original, so dropped arrows never merge on the ground regardless
    /// of dye.
    /// </summary>
    private static bool Prefix(ItemDrop __instance) => !DyeYourGearPlugin.IsArrow(__instance.m_itemData);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), "Save")]
internal static class BottleSaveCarrierPatch
{
    /// <summary>
    /// Swaps the drop prefab through DyeBottle.UseCarrier for the duration of Save; any non-null
    /// object it returns is written back as m_dropPrefab afterwards, even if Save throws.
    /// </summary>
    private static void Prefix(ItemDrop.ItemData __instance, out GameObject __state) => __state = DyeBottle.UseCarrier(__instance);
    private static void Finalizer(ItemDrop.ItemData __instance, GameObject __state) { if (__state) __instance.m_dropPrefab = __state; }
}
/// <summary>
/// __1 is the item being filled by Load; after loading, it is passed to RestoreBottle.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "Load", typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item))]
internal static class BottleLoadCarrierPatch { private static void Postfix(ItemDrop.ItemData __1) => DyeBottle.RestoreBottle(__1); }
[HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))]
internal static class BottleInventoryLoadPatch
{
    /// <summary>
    /// Registers with ObjectDB before the inventory loads, then runs RestoreBottle on every loaded
    /// item.
    /// </summary>
    private static void Prefix() => DyeBottle.Register(ObjectDB.instance);
    private static void Postfix(Inventory __instance) { foreach (var item in __instance.GetAllItems()) DyeBottle.RestoreBottle(item); }
}
[HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))]
internal static class BottleInventoryDefaultLoadPatch
{
    private static void Prefix() => DyeBottle.Register(ObjectDB.instance);
    private static void Postfix(Inventory __instance) { foreach (var item in __instance.GetAllItems()) DyeBottle.RestoreBottle(item); }
}
[HarmonyPatch(typeof(ItemDrop), "DropItem")]
internal static class BottleWorldCarrierPatch
{
    /// <summary>
    /// Same prefab swap as on save, but around spawning a world drop: the postfix runs
    /// RestoreBottle on the spawned item's data, and the finalizer puts the prefab back on the
    /// source item.
    /// </summary>
    private static void Prefix(ItemDrop.ItemData __0, out GameObject __state) => __state = DyeBottle.UseCarrier(__0);
    private static void Postfix(ItemDrop __result) { if (__result) DyeBottle.RestoreBottle(__result.m_itemData); }
    private static void Finalizer(ItemDrop.ItemData __0, GameObject __state) { if (__state) __0.m_dropPrefab = __state; }
}
/// <summary>
/// Registration runs again after ObjectDB.CopyOtherDB, so the object database set up through either
/// path has it.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDbPatch { private static void Postfix(ObjectDB __instance) => DyeBottle.Register(__instance); }
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDbCopyPatch { private static void Postfix(ObjectDB __instance) => DyeBottle.Register(__instance); }
/// <summary>
/// For the local player, using a bottle opens the dye window and skips the game's own use handling;
/// other items and other characters go through unchanged.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UseItem")]
internal static class UseBottlePatch { private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1) { if (__instance != Player.m_localPlayer || !DyeYourGearPlugin.IsBottle(__1)) return true; if (DyeYourGearPlugin.Instance) DyeYourGearPlugin.Instance.Open(__1); return false; } }
/// <summary>
/// Same for toggling equipment: the bottle is never equipped, the window opens instead, and the
/// result reports false.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "ToggleEquipped")]
internal static class PreventBottleEquipPatch { private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result) { if (__instance != Player.m_localPlayer || !DyeYourGearPlugin.IsBottle(__0)) return true; if (DyeYourGearPlugin.Instance) DyeYourGearPlugin.Instance.Open(__0); __result = false; return false; } }
/// <summary>
/// While the dye window is open, TakeInput reports false.
/// </summary>
[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class BlockPlayerInputPatch { private static void Postfix(ref bool __result) { if (DyeYourGearPlugin.Instance && DyeYourGearPlugin.Instance.IsOpen) __result = false; } }
