// Stand-in for the game: items, drops, the inventory, the object database, recipes and save packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run (FNV-1a over the UTF-16 code units); "" and null give 0.</summary>
    public static int GetStableHashCode(this string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        unchecked
        {
            // This stub hashes with FNV-1a; the game's own stable hash uses a different mixing
            // scheme, so a value computed here matches only this stub's lookups by hash and not
            // hashes taken from the game.
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Version
{
    /// <summary>The format of a saved item.</summary>
    public enum Item { First = 1, Current = First }
}

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => x + "," + y;
}

public class StatusEffect : ScriptableObject { }

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public bool m_isDrink;
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect, m_setStatusEffect, m_attackStatusEffect;
            public float m_attackStatusEffectChance;
            public ItemDrop m_appendToolTip;
            public bool m_projectileToolTip;
            public Sprite[] m_icons = new Sprite[0];
            public string m_ammoType = "";
            public Material m_armorMaterial;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest:
                case ItemType.Legs: case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shoulder: case ItemType.Utility:
                case ItemType.Tool: case ItemType.Attach_Atgeir: case ItemType.TwoHandedWeaponLeft: case ItemType.Trinket:
                    return true;
                default: return false;
            }
        }

        /// <summary>Items stack when they are the same item at the same quality and world level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        /// <summary>The prefab is saved by name, so loading finds it in the object database again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name : "");
            pkg.Write(m_stack); pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_worldLevel);
            pkg.Write(m_equipped); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }

        /// <summary>Reads an item saved by Save into item; an unknown prefab leaves it without one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            string prefabName = pkg.ReadString();
            item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_customData = new Dictionary<string, string>();
            for (int i = pkg.ReadInt(); i > 0; i--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            item.m_dropPrefab = prefab;
            if (prefab) item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
    }

    /// <summary>Spawns the item's prefab holding a copy of the item, then merges it with drops beside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.AutoStackItems();
        return drop;
    }

    /// <summary>Moves this drop's stack onto other live drops of the same item that have room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        // This stub scans every live drop in the scene, however far away it is. The game only
        // considers drops within a short radius of this one.
        foreach (ItemDrop other in FindObjectsOfType<ItemDrop>())
        {
            ItemData item = other.m_itemData;
            if (other == this || item.m_shared.m_name != m_itemData.m_shared.m_name || item.m_quality != m_itemData.m_quality) continue;
            int room = item.m_shared.m_maxStackSize - item.m_stack;
            if (room <= 0) continue;
            int moved = Math.Min(room, m_itemData.m_stack);
            item.m_stack += moved;
            m_itemData.m_stack -= moved;
            if (m_itemData.m_stack == 0) { Destroy(gameObject); return; }
        }
    }
}

public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// This stub drops the name. The game's inventory keeps it and can report it.
    /// </summary>
    public Inventory(string name, int width, int height) { m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Stacks onto free stacks of the same item first, then takes the first free cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
            for (ItemDrop.ItemData stack; item.m_stack > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null;)
            {
                int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                stack.m_stack += moved; item.m_stack -= moved;
            }
        if (item.m_stack <= 0) { Changed(false, true); return true; }
        Vector2i? cell = FindEmptySlot();
        if (cell == null) return false;
        item.m_gridPos = cell.Value;
        m_inventory.Add(item);
        Changed(false, true);
        return true;
    }

    /// <summary>Puts the item in a cell; an occupied cell takes it only onto a stack of the same type with room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed(false, true);
            return true;
        }
        if (there == item || !there.IsSameType(item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
        there.m_stack += item.m_stack;
        Changed(false, true);
        return true;
    }

    /// <summary>Puts amount of the item in a cell: a copy in an empty cell, or onto a stack of the same type with room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        else if (there.IsSameType(item) && there.m_stack + amount <= there.m_shared.m_maxStackSize) there.m_stack += amount;
        else return false;
        if (notify) Changed(false, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, true);
        return true;
    }

    /// <summary>Tells listeners the contents changed.</summary>
    public void Changed(bool moved, bool contents) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, true);

    /// <summary>Reads what Save wrote; items whose prefab the database does not know are lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool clear)
    {
        if (clear) m_inventory.Clear();
        var version = (Version.Item)pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var item = new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            if (item.m_dropPrefab) m_inventory.Add(item);
        }
        Changed(false, true);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();
    readonly Dictionary<int, GameObject> byHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Takes the items and recipes of another database, as when a world's database is rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    void UpdateRegisters()
    {
        byName.Clear(); byHash.Clear();
        foreach (GameObject item in m_items)
            if (item) { byName[item.name] = item; byHash[item.name.GetStableHashCode()] = item; }
    }

    public GameObject GetItemPrefab(string name) => byName.TryGetValue(name, out GameObject prefab) && prefab ? prefab : null;
    public GameObject GetItemPrefab(int hash) => byHash.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : null;
    public Recipe GetRecipe(string itemName) => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == itemName);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_noCraftOnlyUpgrade;
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A buffer that values are written to and read back from in the same order.</summary>
public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public void Write(int value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}
