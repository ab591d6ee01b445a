/*
 * Creates and keeps alive a custom inventory item and a free recipe for it. The item is a
 * single-stack, weightless tool cloned from an existing mead prefab, and the recipe is tied to a
 * workbench station. Maintain is polled, throttled to twice per second, and re-registers the
 * prefab and recipe whenever the object database no longer holds them. It then repairs marked
 * items in the local player's inventory and teaches the recipe once its requirements are met.
 * UseCarrier marks a bottle and points its drop prefab at the carrier mead, while RestoreBottle
 * points any marked item back at the bottle's shared data and prefab.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DyeYourGear
{
    internal static class DyeBottle
    {
        /// <summary>
        /// Only the presence of this custom-data key is checked by RestoreBottle; the stored value
        /// "1" is never read here.
        /// </summary>
        internal const string MarkerKey = "DyeYourGear.Bottle";
        /// <summary>
        /// Mead prefab the bottle was cloned from; UseCarrier returns null while this is unset.
        /// </summary>
        internal static GameObject CarrierPrefab;
        private static GameObject prefab;
        /// <summary>
        /// Inactive parent kept across scene loads; the clone lives under it so it exists as a
        /// template without being active in the world.
        /// </summary>
        private static GameObject prefabRoot;
        private static Recipe recipe;
        /// <summary>
        /// Unscaled time before which Maintain returns immediately.
        /// </summary>
        private static float nextMaintenance;
        /// <summary>
        /// Set after the first caught exception so only that one is logged.
        /// </summary>
        private static bool warned;

        internal static void Maintain()
        {
            // Unscaled time keeps the half-second throttle running even when the game's time scale
            // is zero.
            if (Time.unscaledTime < nextMaintenance) return;
            nextMaintenance = Time.unscaledTime + 0.5f;
            try
            {
                var db = ObjectDB.instance;
                if (!db) return;
                // Re-register when the prefab is gone, when the database maps the bottle name to a
                // different object, or when the recipe has dropped out of the recipe list.
                if (!prefab || db.GetItemPrefab(DyeYourGearPlugin.BottlePrefab) != prefab || !recipe || !db.m_recipes.Contains(recipe))
                    Register(db);
                // ConfigureRecipe leaves the recipe disabled if no workbench is found, so this
                // retries on every throttled tick until one appears.
                if (!recipe || !recipe.m_enabled) ConfigureRecipe(db);

                var player = Player.m_localPlayer;
                if (!player) return;
                foreach (var item in player.GetInventory().GetAllItems()) RestoreBottle(item);
                // The name checked matches the display name set in Register; the private
                // AddKnownRecipe is found by reflection and invoked each time this condition
                // holds.
                if (recipe && recipe.m_enabled && !player.IsRecipeKnown("Dye Bottle") && player.HaveRequirements(recipe, true, 1, 1))
                {
                    var add = AccessTools.Method(typeof(Player), "AddKnownRecipe", new Type[] { typeof(Recipe) });
                    add.Invoke(player, new object[] { recipe });
                }
            }
            catch (Exception ex)
            {
                // Later failures are silent, but Maintain still retries every half second.
                if (!warned && DyeYourGearPlugin.Instance) DyeYourGearPlugin.Instance.Warn("Dye Bottle registration will retry: " + ex);
                warned = true;
            }
        }

        /// <summary>
        /// Returns without effect when no carrier mead exists, so Maintain keeps retrying; the
        /// prefab and recipe are built once and then re-added to whichever database is passed.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            if (!db) return;
            // The first of the three mead prefabs found becomes the carrier.
            var carrier = db.GetItemPrefab("MeadTasty") ?? db.GetItemPrefab("MeadHealthMinor") ?? db.GetItemPrefab("MeadBaseTasty");
            if (!carrier) return;
            CarrierPrefab = carrier;

            if (!prefab)
            {
                prefabRoot = new GameObject("DyeBottle_PrefabRoot");
                // The root is deactivated before Instantiate and kept across loads; the clone's
                // own active flag is then set so it stays active within the inactive root.
                prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
                prefab = UnityEngine.Object.Instantiate(carrier, prefabRoot.transform, false);
                prefab.name = DyeYourGearPlugin.BottlePrefab;
                prefab.SetActive(true);
                var drop = prefab.GetComponent<ItemDrop>();
                var source = drop.m_itemData.m_shared;
                // Copies every field of the carrier's shared data into a new instance, so the
                // edits below change a separate object from the one read here.
                var shared = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) field.SetValue(shared, field.GetValue(source));
                drop.m_itemData.m_shared = shared;
                drop.m_itemData.m_dropPrefab = prefab;
                // The custom-data dictionary is copied before the marker is added, so the marker
                // goes into a new dictionary rather than the one it was copied from.
                drop.m_itemData.m_customData = new Dictionary<string, string>(drop.m_itemData.m_customData);
                drop.m_itemData.m_customData[MarkerKey] = "1";
                shared.m_name = "Dye Bottle";
                shared.m_description = "A reusable bottle for colouring armor, clothing and weapons. Use it from your inventory. Dyeing is free.";
                // Tool type, stack size 1, zero weight and cleared food and status-effect fields
                // stop the clone from behaving like the mead it came from.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                shared.m_maxStackSize = 1;
                shared.m_weight = 0f;
                shared.m_questItem = false;
                shared.m_useDurability = false;
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 0f;
                shared.m_foodRegen = 0f;
                shared.m_isDrink = false;
                shared.m_consumeStatusEffect = null;
                shared.m_equipStatusEffect = null;
                shared.m_setStatusEffect = null;
                shared.m_attackStatusEffect = null;
                shared.m_attackStatusEffectChance = 0f;
                shared.m_appendToolTip = null;
                shared.m_projectileToolTip = false;
                var icon = LoadIcon();
                // If the embedded icon fails to load, the carrier's icons are kept.
                if (icon) shared.m_icons = new[] { icon };
            }

            var item = prefab.GetComponent<ItemDrop>();
            // Repeated Register calls add the prefab and recipe only once per database list.
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            if (!recipe)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_DyeBottle";
                recipe.m_item = item;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_noCraftOnlyUpgrade = false;
                recipe.m_requireOnlyOneIngredient = false;
                // An empty requirement array makes the bottle cost nothing to craft.
                recipe.m_resources = new Piece.Requirement[0];
                // Kept across scene loads so the same recipe instance can be re-added to a new
                // database.
                UnityEngine.Object.DontDestroyOnLoad(recipe);
            }
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            ConfigureRecipe(db);
            // Invoked only when that method exists, after the item and recipe lists have changed.
            var updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (updateRegisters != null) updateRegisters.Invoke(db, null);
        }

        internal static void ConfigureRecipe(ObjectDB db)
        {
            if (!recipe || !db) return;
            // Never let a missing workbench count as "no requirement". Invalidate
            // it first, then choose a discovered real workbench or disable it.
            recipe.m_enabled = false;
            // First choice is the station object already used by any other recipe whose station is
            // named "$piece_workbench".
            foreach (Recipe candidate in db.m_recipes)
            {
                if (!candidate || candidate == recipe || !candidate.m_craftingStation) continue;
                if (candidate.m_craftingStation.m_name != "$piece_workbench") continue;
                recipe.m_craftingStation = candidate.m_craftingStation;
                recipe.m_minStationLevel = 1;
                recipe.m_enabled = true;
                return;
            }

            // Fallback: look for a workbench among the hammer's build pieces.
            var hammerPrefab = db.GetItemPrefab("Hammer");
            var hammer = hammerPrefab ? hammerPrefab.GetComponent<ItemDrop>() : null;
            var pieceTable = hammer ? hammer.m_itemData.m_shared.m_buildPieces : null;
            // Without a hammer or piece table the recipe stays disabled until a later call.
            if (!pieceTable) return;
            foreach (GameObject piecePrefab in pieceTable.m_pieces)
            {
                var station = piecePrefab ? piecePrefab.GetComponent<CraftingStation>() : null;
                if (!station || station.m_name != "$piece_workbench") continue;
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = 1;
                recipe.m_enabled = true;
                return;
            }
        }

        /// <summary>
        /// Does nothing before the prefab exists; otherwise any item carrying the marker is pointed
        /// back at the bottle's shared data and drop prefab.
        /// </summary>
        internal static void RestoreBottle(ItemDrop.ItemData item)
        {
            if (item == null || !prefab || !item.m_customData.ContainsKey(MarkerKey)) return;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
        }

        /// <summary>
        /// Returns the previous drop prefab so the caller can put it back; null means the item was
        /// not changed.
        /// </summary>
        internal static GameObject UseCarrier(ItemDrop.ItemData item)
        {
            if (!DyeYourGearPlugin.IsBottle(item) || !CarrierPrefab) return null;
            item.m_customData[MarkerKey] = "1";
            GameObject oldDrop = item.m_dropPrefab;
            item.m_dropPrefab = CarrierPrefab;
            return oldDrop;
        }

        /// <summary>
        /// Returns null on any failure, which leaves the carrier's icons in place.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (var stream = typeof(DyeYourGearPlugin).Assembly.GetManifestResourceStream("DyeYourGear.icon.png"))
                {
                    if (stream == null) return null;
                    var bytes = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    // LoadImage resizes this 2x2 texture to the decoded image size.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "DyeBottleIcon";
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // The sprite covers the whole texture, with its pivot at the centre and 100
                    // pixels per unit.
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch { return null; }
        }
    }
}
