// Stand-in for the game: network objects, game input and cursor, menus, the hotbar, the camera and projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A networked object's values by key, and the client that owns it.</summary>
public class ZDO
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    public long m_owner;
    public ZDO(long owner) { m_owner = owner; }
    public int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out int value) ? value : defaultValue;
    public void Set(string key, int value) => ints[key] = value;
    public IEnumerable<KeyValuePair<string, int>> GetInts() => ints.OrderBy(p => p.Key, StringComparer.Ordinal);
}

/// <summary>One client's view of a networked object; it owns the object when the ZDO's owner is its client.</summary>
public class ZNetView : MonoBehaviour
{
    public const long LocalClient = 1;
    ZDO m_zdo;
    long m_client = LocalClient;

    // A new object is created by this client, which owns it.
    void Awake() { if (m_zdo == null) m_zdo = new ZDO(m_client); }

    /// <summary>Shows an existing ZDO as the given client sees it.</summary>
    public void SetZDO(ZDO zdo, long client) { m_zdo = zdo; m_client = client; }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_client;
}

/// <summary>Game input: buttons by name and the gamepad's sticks and triggers, set by the host each frame.</summary>
public static class ZInput
{
    static readonly HashSet<string> down = new HashSet<string>(), held = new HashSet<string>(), reset = new HashSet<string>(), tapped = new HashSet<string>();
    static float leftX, leftY, rightX, rightY, leftTrigger, rightTrigger;
    static bool mouseActive = true;

    public static bool GetButtonDown(string name) => down.Contains(name) && !reset.Contains(name);
    public static bool GetButton(string name) => held.Contains(name) && !reset.Contains(name);
    /// <summary>Clears a press for the rest of the frame, so later readers do not act on it too.</summary>
    public static void ResetButtonStatus(string name) => reset.Add(name);
    public static float GetJoyLeftStickX() => leftX;
    public static float GetJoyLeftStickY() => leftY;
    public static float GetJoyRightStickX() => rightX;
    public static float GetJoyRightStickY() => rightY;
    public static float GetJoyLTrigger() => leftTrigger;
    public static float GetJoyRTrigger() => rightTrigger;
    public static bool IsMouseActive() => mouseActive;

    /// <summary>A press lasts one frame, unless the button is held.</summary>
    public static void PressButton(string name) { down.Add(name); if (held.Add(name)) tapped.Add(name); mouseActive = false; }
    public static void HoldButton(string name) { held.Add(name); tapped.Remove(name); mouseActive = false; }
    public static void ReleaseButton(string name) => held.Remove(name);
    public static void SetStick(bool left, float x, float y) { if (left) { leftX = x; leftY = y; } else { rightX = x; rightY = y; } mouseActive = false; }
    public static void SetTrigger(bool left, float value) { if (left) leftTrigger = value; else rightTrigger = value; mouseActive = false; }
    public static void SetMouseActive() => mouseActive = true;
    /// <summary>Ends the frame: presses are over, held buttons stay.</summary>
    public static void EndFrame() { down.Clear(); reset.Clear(); held.ExceptWith(tapped); tapped.Clear(); }
}

/// <summary>The game's cursor request, which drives the engine's cursor.</summary>
public static class ZCursor
{
    public static bool IsRequested { get; private set; }
    public static void Show() { IsRequested = true; Cursor.visible = true; }
    public static void Hide() { IsRequested = false; Cursor.visible = false; }
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

/// <summary>The inventory screen: Tab or the Inventory button toggles it; crafting happens here.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    public void Hide() => m_visible = false;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab) || ZInput.GetButtonDown("Inventory")) m_visible = !m_visible;
    }

    /// <summary>Crafts a known, enabled recipe whose requirements the player holds, taking them.</summary>
    public bool DoCrafting(Player player, Recipe recipe)
    {
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (!recipe.m_enabled || !player.IsRecipeKnown(name) || !player.HaveRequirements(recipe, false, 1, 1)) return false;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            int left = requirement.m_amount;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                if (left > 0 && item.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name)
                {
                    int taken = Math.Min(left, item.m_stack);
                    player.GetInventory().RemoveItem(item, taken);
                    left -= taken;
                }
        }
        ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = recipe.m_item.gameObject;
        made.m_stack = recipe.m_amount;
        return player.GetInventory().AddItem(made);
    }
}

/// <summary>A number key uses the item in that cell of the inventory's first row.</summary>
public class HotkeyBar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                ItemDrop.ItemData item = player.GetInventory().GetItemAt(i, 0);
                if (item != null) player.UseItem(player.GetInventory(), item, false);
            }
    }
}

/// <summary>The camera locks and hides the cursor while no menu or inventory wants it.</summary>
public class GameCamera : MonoBehaviour
{
    void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        if (Menu.IsVisible() || InventoryGui.IsVisible()) { ZCursor.Show(); ZCursor.LockState = CursorLockMode.None; }
        else { ZCursor.Hide(); ZCursor.LockState = CursorLockMode.Locked; }
    }
}

/// <summary>A flying projectile; Setup gives it its velocity.</summary>
public class Projectile : MonoBehaviour
{
    Vector3 m_vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, float damage, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_vel = velocity;
    }

    void Update() => transform.position += m_vel * Time.unscaledDeltaTime;

    /// <summary>Fires the ammunition's projectile from the character, using up one of it.</summary>
    public static Projectile Fire(Humanoid owner, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
        GameObject prefab = ammo.m_shared.m_attack?.m_attackProjectile;
        if (!prefab) return null;
        Vector3 start = owner.transform.position + Vector3.up * 1.5f;
        var projectile = Instantiate(prefab, start, owner.transform.rotation).GetComponent<Projectile>();
        projectile.Setup(owner, owner.transform.forward * 40f, 0f, 10f, weapon, ammo);
        owner.GetInventory().RemoveItem(ammo, 1);
        return projectile;
    }
}
