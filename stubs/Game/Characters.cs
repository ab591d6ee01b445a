// Stand-in for the game: characters, the player, their equipment and how worn gear is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float GetHealth() => m_health;

    /// <summary>
    /// The game's Damage takes a HitData and goes through resistances; this stub only subtracts a
    /// raw amount, with no floor at zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(float damage) => m_health -= damage;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    // Sheathed hand items, worn on the back.
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equippable items go on or come off; food and drink are consumed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.IsEquipable()) { ToggleEquipped(item); return; }
        // Food and drink are removed here with no check at all; the game refuses food the player
        // cannot eat yet and applies its effects.
        if (item.m_shared.m_food > 0f || item.m_shared.m_isDrink)
        {
            (inventory ?? m_inventory).RemoveItem(item, 1);
            Message(MessageHud.MessageType.Center, "Consumed " + item.m_shared.m_name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (item.m_equipped) UnequipItem(item, true); else EquipItem(item);
        return true;
    }

    /// <summary>Puts the item in the slot for its type, taking off what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item); break;
            default:
                // Taking a hand item out puts the sheathed ones away for good.
                Unequip(ref m_hiddenRightItem); Unequip(ref m_hiddenLeftItem);
                bool left = item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                if (IsTwoHanded(item) || IsTwoHanded(left ? m_rightItem : m_leftItem)) { Unequip(ref m_rightItem); Unequip(ref m_leftItem); }
                if (left) Swap(ref m_leftItem, item); else Swap(ref m_rightItem, item);
                break;
        }
        SetupEquipment();
        return true;
    }

    static bool IsTwoHanded(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow
        or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir;
    static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item) { Unequip(ref slot); slot = item; item.m_equipped = true; }
    static void Unequip(ref ItemDrop.ItemData slot) { if (slot != null) slot.m_equipped = false; slot = null; }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item == null) return;
        foreach (var field in Slots()) if (field.GetValue(this) == item) field.SetValue(this, null);
        item.m_equipped = false;
        SetupEquipment();
    }

    static IEnumerable<System.Reflection.FieldInfo> Slots() => typeof(Humanoid).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
        .Where(f => f.FieldType == typeof(ItemDrop.ItemData));

    /// <summary>Sheathing moves the hand items to the back; sheathing again takes them out.</summary>
    public void ToggleSheathe()
    {
        if (m_rightItem != null || m_leftItem != null)
        {
            m_hiddenRightItem = m_rightItem; m_hiddenLeftItem = m_leftItem; m_rightItem = null; m_leftItem = null;
        }
        else { m_rightItem = m_hiddenRightItem; m_leftItem = m_hiddenLeftItem; m_hiddenRightItem = null; m_hiddenLeftItem = null; }
        SetupEquipment();
    }

    /// <summary>Drops some of an item in front of the character.</summary>
    public ItemDrop DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item.m_equipped && amount >= item.m_stack) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation);
        inventory.RemoveItem(item, amount);
        return drop;
    }

    /// <summary>Tells the equipment visuals which prefab each slot shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment()
    {
        var vis = GetComponent<VisEquipment>();
        if (!vis) return;
        vis.SetRightItem(Name(m_rightItem)); vis.SetLeftItem(Name(m_leftItem));
        vis.SetRightBackItem(Name(m_hiddenRightItem)); vis.SetLeftBackItem(Name(m_hiddenLeftItem));
        vis.SetChestItem(Name(m_chestItem)); vis.SetLegItem(Name(m_legItem)); vis.SetHelmetItem(Name(m_helmetItem));
        vis.SetShoulderItem(Name(m_shoulderItem)); vis.SetUtilityItem(Name(m_utilityItem)); vis.SetTrinketItem(Name(m_trinketItem));
    }
    static string Name(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    Dictionary<string, string> m_customData = new Dictionary<string, string>();
    readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>
    /// Prints to the console and ignores type, amount and icon; the game's player shows the message
    /// on the HUD instead.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine("[message] " + msg);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public IEnumerable<string> GetKnownRecipes() => m_knownRecipes.OrderBy(n => n);
    void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
            Message(MessageHud.MessageType.TopLeft, "New recipe: " + recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>The inventory holds every requirement of the recipe, amount times over.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount) =>
        recipe.m_resources.All(r => r.m_resItem && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);

    /// <summary>The player acts on input only while no menu or inventory is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // This layout has no leading version number and holds only custom data, recipes and
        // inventory, so it cannot read a real player save from the game.
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        m_inventory.Save(pkg);
    }

    /// <summary>Reads what Save wrote and puts the equipped items back on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_knownRecipes.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownRecipes.Add(pkg.ReadString());
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item); }
        SetupEquipment();
    }
}

/// <summary>Moves the player with the left stick while the player takes input.</summary>
public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        Player player = GetComponent<Player>();
        return player && player == Player.m_localPlayer && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    void Update()
    {
        if (!TakeInput()) return;
        var move = new Vector3(ZInput.GetJoyLeftStickX(), 0f, ZInput.GetJoyLeftStickY());
        if (move.sqrMagnitude > 0.01f) transform.position += move * m_speed * Time.unscaledDeltaTime;
    }
}

/// <summary>Shows worn gear: the owner publishes each slot's prefab hash, others read it; attaches the models.</summary>
public class VisEquipment : MonoBehaviour
{
    public static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
    public static readonly int s_legsTex = Shader.PropertyToID("_LegsTex");
    public bool m_isPlayer = true;
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand, m_rightHand, m_helmet, m_backRight, m_backLeft;

    string m_rightItem = "", m_leftItem = "", m_rightBackItem = "", m_leftBackItem = "", m_chestItem = "", m_legItem = "",
        m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "";
    int m_currentRightItemHash, m_currentLeftItemHash, m_currentRightBackItemHash, m_currentLeftBackItemHash, m_currentChestItemHash,
        m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentTrinketItemHash;
    GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance, m_helmetItemInstance;
    List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances, m_trinketItemInstances;
    Texture m_bodyChestTex, m_bodyLegsTex;
    bool m_bodyRead;

    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftItem(string name) => m_leftItem = name;
    public void SetRightBackItem(string name) => m_rightBackItem = name;
    public void SetLeftBackItem(string name) => m_leftBackItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name) => m_shoulderItem = name;
    public void SetUtilityItem(string name) => m_utilityItem = name;
    public void SetTrinketItem(string name) => m_trinketItem = name;

    void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        var view = GetComponent<ZNetView>();
        bool owner = !view || !view.IsValid() || view.IsOwner();
        int Hash(string key, string name)
        {
            if (!owner) return view.GetZDO().GetInt(key);
            int hash = name.GetStableHashCode();
            if (view && view.IsValid()) view.GetZDO().Set(key, hash);
            return hash;
        }
        int right = Hash("RightItem", m_rightItem), left = Hash("LeftItem", m_leftItem), rightBack = Hash("RightBackItem", m_rightBackItem),
            leftBack = Hash("LeftBackItem", m_leftBackItem), chest = Hash("ChestItem", m_chestItem), legs = Hash("LegItem", m_legItem),
            helmet = Hash("HelmetItem", m_helmetItem), shoulder = Hash("ShoulderItem", m_shoulderItem), utility = Hash("UtilityItem", m_utilityItem),
            trinket = Hash("TrinketItem", m_trinketItem);
        if (right != m_currentRightItemHash) { m_rightItemInstance = Attach(m_rightItemInstance, right, m_rightHand); m_currentRightItemHash = right; }
        if (left != m_currentLeftItemHash) { m_leftItemInstance = Attach(m_leftItemInstance, left, m_leftHand); m_currentLeftItemHash = left; }
        if (rightBack != m_currentRightBackItemHash) { m_rightBackItemInstance = Attach(m_rightBackItemInstance, rightBack, m_backRight); m_currentRightBackItemHash = rightBack; }
        if (leftBack != m_currentLeftBackItemHash) { m_leftBackItemInstance = Attach(m_leftBackItemInstance, leftBack, m_backLeft); m_currentLeftBackItemHash = leftBack; }
        if (helmet != m_currentHelmetItemHash) { m_helmetItemInstance = Attach(m_helmetItemInstance, helmet, m_helmet); m_currentHelmetItemHash = helmet; }
        if (chest != m_currentChestItemHash) { m_chestItemInstances = ReplaceArmor(m_chestItemInstances, chest); m_currentChestItemHash = chest; SetBodyTexture(s_chestTex, chest); }
        if (legs != m_currentLegItemHash) { m_legItemInstances = ReplaceArmor(m_legItemInstances, legs); m_currentLegItemHash = legs; SetBodyTexture(s_legsTex, legs); }
        if (shoulder != m_currentShoulderItemHash) { m_shoulderItemInstances = ReplaceArmor(m_shoulderItemInstances, shoulder); m_currentShoulderItemHash = shoulder; }
        if (utility != m_currentUtilityItemHash) { m_utilityItemInstances = ReplaceArmor(m_utilityItemInstances, utility); m_currentUtilityItemHash = utility; }
        if (trinket != m_currentTrinketItemHash) { m_trinketItemInstances = ReplaceArmor(m_trinketItemInstances, trinket); m_currentTrinketItemHash = trinket; }
    }

    /// <summary>Replaces what a mount holds with the prefab's "attach" model.</summary>
    GameObject Attach(GameObject old, int hash, Transform mount)
    {
        if (old) Destroy(old);
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach || !mount) return null;
        GameObject instance = Instantiate(attach.gameObject, mount, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        return instance;
    }

    List<GameObject> ReplaceArmor(List<GameObject> old, int hash)
    {
        if (old != null) foreach (GameObject obj in old) if (obj) Destroy(obj);
        return hash == 0 ? null : AttachArmor(hash, 0, 0);
    }

    /// <summary>Puts copies of the prefab's "attach_*" models on the body, on the given layer.</summary>
    public List<GameObject> AttachArmor(int itemHash, int variant, int layer)
    {
        // The variant argument is ignored here, whereas the game uses it to pick the item's style
        // on the attached models.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        var instances = new List<GameObject>();
        if (!prefab) return instances;
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_", StringComparison.Ordinal)) continue;
            GameObject instance = Instantiate(child.gameObject, transform, false);
            if (layer != 0) foreach (Transform t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            instances.Add(instance);
        }
        return instances;
    }

    /// <summary>The body wears the armour material's texture for the slot, or its own without armour.</summary>
    void SetBodyTexture(int property, int hash)
    {
        if (!m_bodyModel) return;
        if (!m_bodyRead)
        {
            m_bodyChestTex = m_bodyModel.sharedMaterial.GetTexture(s_chestTex);
            m_bodyLegsTex = m_bodyModel.sharedMaterial.GetTexture(s_legsTex);
            m_bodyRead = true;
        }
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Material armour = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial : null;
        Texture texture = armour && armour.HasProperty(property) ? armour.GetTexture(property) : property == s_chestTex ? m_bodyChestTex : m_bodyLegsTex;
        m_bodyModel.material.SetTexture(property, texture);
    }
}
