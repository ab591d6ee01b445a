/*
 * Builds a small host scene and drives it one text command at a time. The constructor lays out
 * item templates under an inactive root, an object database that stays inactive, the GUI
 * singletons, and two Player objects sharing one ZDO. Start then adds the plug-in component and
 * activates the database. Run parses each command line, acts on the inventory, the input or the
 * UI, and advances frames through Frame. Show prints what the last repaint drew and the inventory,
 * data, ZDO ints and materials, and Stop destroys everything that Keep recorded, along with any
 * item drops and projectiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DyeYourGear;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DyeYourGear.Example;

/// <summary>
/// Plays the host's part: a small world with an object database, the local player and a peer that sees
/// it, the plug-in loaded as the loader loads it, and commands that drive one frame each.
/// </summary>
public sealed class World
{
    /// <summary>
    /// One sixtieth of a second per frame; the wait command divides by it, so "wait 0.5" runs 0.5 /
    /// 0.01667 = 30 frames.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    /// <summary>
    /// Every root made through Keep, in order; Stop destroys each of them, and Relog takes the old
    /// player out of it before destroying that player itself.
    /// </summary>
    readonly List<GameObject> built = new List<GameObject>();
    /// <summary>
    /// prefabs is the parent of every template; dbObject holds the ObjectDB and is only activated
    /// in Start.
    /// </summary>
    GameObject prefabs, dbObject;
    public ObjectDB Db { get; private set; }
    public Player Player { get; private set; }
    public Player Peer { get; private set; }
    public GameObject PluginObject { get; private set; }
    /// <summary>
    /// Set by Shoot: LastShot is the projectile the player fired, and RemoteShot is the second
    /// instance that shares its ZDO.
    /// </summary>
    public Projectile LastShot { get; private set; }
    public Projectile RemoteShot { get; private set; }

    /// <summary>
    /// With workbench false, the hammer's one piece is a chest with no CraftingStation, so nothing
    /// in the world counts as a workbench.
    /// </summary>
    public World(bool workbench = true)
    {
        // Input left from an earlier world in this process is let go.
        ZInput.SetStick(true, 0f, 0f); ZInput.SetStick(false, 0f, 0f); ZInput.SetTrigger(true, 0f); ZInput.SetTrigger(false, 0f); ZInput.SetMouseActive();
        // A hot control left by an earlier world would make GetTypeForControl ignore mouse events
        // for every other control.
        GUIUtility.hotControl = 0;
        Screen.SetResolution(1920, 1080);
        prefabs = Keep(new GameObject("Prefabs"));
        // Prefabs are templates: under an inactive root they neither wake nor show.
        prefabs.SetActive(false);
        var items = new List<GameObject>();
        // With a null parent, Prefab still places the projectile under the inactive prefabs root.
        var projectile = Prefab("projectile_arrow", null);
        projectile.AddComponent<ZNetView>(); projectile.AddComponent<Projectile>();
        Model(projectile, "model", new Vector3(0.05f, 0.05f, 0.8f), Grey("arrow", 0.55f));
        // Makes one item template: its ItemDrop shared data, an icon built from a grey texture, an
        // optional child model, and a drop prefab that points back at the template itself, so
        // clones made from it can name their prefab; each template is also added to items, which
        // becomes the database's list.
        GameObject Item(string prefab, string name, ItemDrop.ItemData.ItemType type, int stack, string? child, Vector3 size)
        {
            var go = Prefab(prefab, prefabs.transform);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name; shared.m_itemType = type; shared.m_maxStackSize = stack;
            // The sprite rectangle covers the whole 8×8 texture that Grey makes.
            shared.m_icons = new[] { Sprite.Create(Grey(prefab + "_icon", 0.7f), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f) };
            if (child != null) Model(go, child, size, Grey(prefab, 0.5f));
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            items.Add(go);
            return go;
        }
        var mead = Item("MeadTasty", "Tasty mead", ItemDrop.ItemData.ItemType.Consumable, 10, "model", new Vector3(0.2f, 0.3f, 0.2f));
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_isDrink = true;
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 10f;
        var hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, "attach", new Vector3(0.1f, 0.5f, 0.1f));
        // The hammer's piece table holds just the one bench or chest template.
        var table = ScriptableObject.CreateInstance<PieceTable>();
        var bench = Prefab(workbench ? "piece_workbench" : "piece_chest", prefabs.transform);
        if (workbench) bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        table.m_pieces.Add(bench);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Item("HelmetLeather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet, 1, "attach", new Vector3(0.3f, 0.3f, 0.3f));
        var chest = Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1, "attach_skin", new Vector3(0.5f, 0.6f, 0.3f));
        // The armour uses the same _ChestTex and _LegsTex property names as the body material in
        // BuildPlayer, with different grey levels, so the two can be told apart in Show.
        var armour = new Material(Shader.Find("Standard")) { name = "LeatherArmour" };
        armour.SetTexture("_ChestTex", Grey("LeatherChestTex", 0.6f)); armour.SetTexture("_LegsTex", Grey("LeatherLegsTex", 0.4f));
        chest.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = armour;
        Item("CapeDeerHide", "Deer hide cape", ItemDrop.ItemData.ItemType.Shoulder, 1, "attach_cape", new Vector3(0.6f, 1f, 0.1f));
        Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, "attach", new Vector3(0.1f, 1f, 0.05f));
        Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1, "attach", new Vector3(0.6f, 0.6f, 0.1f));
        // The cast gives the tuple's third element a nullable string type, so the fire arrow can
        // pass null and get no child model.
        foreach (var (prefab, name, model) in new[] { ("ArrowWood", "Wood arrow", "model"), ("ArrowFire", "Fire arrow", (string?)null) })
        {
            // The fire arrow has no model of its own: it is shown through its projectile.
            var arrow = Item(prefab, name, ItemDrop.ItemData.ItemType.Ammo, 100, model, new Vector3(0.05f, 0.05f, 0.8f));
            var shared = arrow.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_ammoType = "$ammo_arrows";
            // Both arrow items point at the same projectile template.
            shared.m_attack.m_attackProjectile = projectile;
        }
        Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, "model", new Vector3(0.2f, 0.2f, 1f));

        // The database sleeps until Start wakes it, after the plug-in has loaded.
        dbObject = Keep(new GameObject("ObjectDB"));
        dbObject.SetActive(false);
        Db = dbObject.AddComponent<ObjectDB>();
        // The database lists the templates in the order they were created.
        Db.m_items.AddRange(items);

        var game = Keep(new GameObject("Game"));
        // Run reaches these through Menu.instance and InventoryGui.instance.
        game.AddComponent<Menu>(); game.AddComponent<InventoryGui>(); game.AddComponent<GameCamera>(); game.AddComponent<HotkeyBar>();

        Player = BuildPlayer("Player", Vector3.zero);
        Player.m_localPlayer = Player;
        // Each Give goes through the database lookup, so it needs Db to be filled already.
        foreach (var (prefab, amount) in new[] { ("HelmetLeather", 1), ("ArmorLeatherChest", 1), ("CapeDeerHide", 1), ("SwordIron", 1), ("ShieldWood", 1), ("ArrowWood", 20), ("ArrowFire", 10), ("Wood", 10), ("MeadTasty", 2) })
            Give(prefab, amount);
        // The peer is the same character as another client sees it: a second view of the player's ZDO.
        Peer = BuildPlayer("Peer", new Vector3(3f, 0f, 0f));
        Peer.GetComponent<ZNetView>().SetZDO(Player.GetComponent<ZNetView>().GetZDO(), 2);
    }

    /// <summary>
    /// Keep returns its argument, so it can wrap a construction inline.
    /// </summary>
    GameObject Keep(GameObject go) { built.Add(go); return go; }
    /// <summary>
    /// Keeps the local transform as set, with worldPositionStays false; a null parent means the
    /// prefabs root.
    /// </summary>
    GameObject Prefab(string name, Transform? parent) { var go = new GameObject(name); go.transform.SetParent(parent ?? prefabs.transform, false); return go; }

    /// <summary>
    /// Index i is column i % 8, so column 0 of every row is at half level; for level 0.6, that
    /// column is 0.3 and the rest are 0.6.
    /// </summary>
    static Texture2D Grey(string name, float level)
    {
        // A real texture: grey with a darker stripe, so a tint's contrast shows.
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name };
        var pixels = new Color32[64];
        for (int i = 0; i < pixels.Length; i++) { float l = level * (i % 8 == 0 ? 0.5f : 1f); pixels[i] = new Color(l, l, l, 1f); }
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// The mesh has bounds but no vertices; the material is named after the parent plus "_mat" and
    /// uses a white colour, so the texture shows untinted.
    /// </summary>
    static void Model(GameObject parent, string name, Vector3 size, Texture2D texture)
    {
        var model = new GameObject(name);
        model.transform.SetParent(parent.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        var material = new Material(Shader.Find("Standard")) { name = parent.name + "_mat" };
        material.SetTexture("_MainTex", texture); material.SetColor("_Color", Color.white);
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// A player root with a network view, the Player and PlayerController, an animator with Run and
    /// Idle clips, and VisEquipment wired to a skinned body and five mount points; the body
    /// material carries _MainTex, _ChestTex and _LegsTex, all at 0.8 grey.
    /// </summary>
    Player BuildPlayer(string name, Vector3 position)
    {
        var root = Keep(new GameObject(name));
        root.transform.position = position;
        root.AddComponent<ZNetView>();
        var player = root.AddComponent<Player>();
        root.AddComponent<PlayerController>();
        var animator = root.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "Run" }, new AnimationClip { name = "Idle" } } };
        var vis = root.AddComponent<VisEquipment>();
        var body = new GameObject("body");
        body.transform.SetParent(root.transform, false);
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = "body", bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.3f)) };
        var material = new Material(Shader.Find("Standard")) { name = "PlayerBody" };
        material.SetTexture("_MainTex", Grey("BodySkin", 0.8f)); material.SetTexture("_ChestTex", Grey("BodyChest", 0.8f));
        material.SetTexture("_LegsTex", Grey("BodyLegs", 0.8f)); material.SetColor("_Color", Color.white);
        skin.sharedMaterial = material;
        vis.m_bodyModel = skin;
        // Creates an empty child of the root at a local offset, to serve as an equipment mount.
        Transform Mount(string mount, Vector3 at) { var go = new GameObject(mount); go.transform.SetParent(root.transform, false); go.transform.localPosition = at; return go.transform; }
        vis.m_rightHand = Mount("RightHand", new Vector3(0.4f, 1f, 0.1f));
        vis.m_leftHand = Mount("LeftHand", new Vector3(-0.4f, 1f, 0.1f));
        vis.m_helmet = Mount("Head", new Vector3(0f, 1.7f, 0f));
        vis.m_backRight = Mount("BackRight", new Vector3(0.2f, 1.3f, -0.2f));
        vis.m_backLeft = Mount("BackLeft", new Vector3(-0.2f, 1.3f, -0.2f));
        return player;
    }

    /// <summary>Loads the plug-in as the loader does, then wakes the object database.</summary>
    public void Start()
    {
        // Kept in built, so Stop destroys the plug-in along with the world.
        PluginObject = Keep(new GameObject("BepInEx_Manager"));
        PluginObject.AddComponent<DyeYourGearPlugin>();
        dbObject.SetActive(true);
    }

    /// <summary>Destroys the plug-in, as at the end of input, and then the world.</summary>
    public void Stop()
    {
        foreach (var go in built) Object.Destroy(go);
        // Drops and shot projectiles are made at run time and never pass through Keep, so they are
        // found by type.
        foreach (var drop in Object.FindObjectsOfType<ItemDrop>()) Object.Destroy(drop.gameObject);
        foreach (var shot in Object.FindObjectsOfType<Projectile>()) Object.Destroy(shot.gameObject);
    }

    /// <summary>
    /// Every handled command except show ends with at least one call to this.
    /// </summary>
    public void Frame() { Engine.RunFrame(FrameTime); ZInput.EndFrame(); }

    /// <summary>
    /// Matches on the display name or the drop prefab name, ignoring case, so "wood arrow" and
    /// "arrowwood" both find the wood arrows; the Unity bool test skips items whose prefab is
    /// missing or destroyed.
    /// </summary>
    public ItemDrop.ItemData? Find(string item) => Player.GetInventory().GetAllItems().FirstOrDefault(i =>
        string.Equals(i.m_shared.m_name, item, StringComparison.OrdinalIgnoreCase) || (i.m_dropPrefab && string.Equals(i.m_dropPrefab.name, item, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Looks the template up through the database, then by name in m_items; clones its item data,
    /// sets the prefab and stack, and returns whatever AddItem reports. An unknown name returns
    /// false and adds nothing.
    /// </summary>
    public bool Give(string prefabName, int amount)
    {
        var prefab = Db.GetItemPrefab(prefabName) ?? Db.m_items.FirstOrDefault(p => p && p.name == prefabName);
        if (!prefab) return false;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return Player.GetInventory().AddItem(item);
    }

    /// <summary>Runs one command line and the frame that follows it.</summary>
    public void Run(string line)
    {
        // RemoveEmptyEntries makes runs of spaces count as one separator.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # run no frame at all.
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        // The words after the command, joined with single spaces, so names such as "Tasty mead"
        // reach Find whole.
        string rest = string.Join(' ', words.Skip(1));
        // The invariant culture reads "0.5" the same whatever the machine's locale is.
        float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        int frames = 1;
        switch (words[0])
        {
            case "frame": frames = words.Length > 1 ? int.Parse(words[1]) : 1; break;
            // At least one frame: "wait 0.01" rounds 0.6 up to 1, and "wait 0" gives 0, which Max
            // raises to 1.
            case "wait": frames = Math.Max(1, (int)Math.Round(F(1) / FrameTime)); break;
            case "key": Input.PressKey(Enum.Parse<KeyCode>(words[1], true)); ZInput.SetMouseActive(); break;
            case "button": ZInput.PressButton(words[1]); break;
            case "hold": ZInput.HoldButton(words[1]); break;
            case "release": ZInput.ReleaseButton(words[1]); break;
            case "stick": ZInput.SetStick(words[1] == "left", F(2), F(3)); break;
            case "trigger": ZInput.SetTrigger(words[1] == "left", F(2)); break;
            case "mouse": Mouse(words[1], F(2), F(3)); break;
            // Queues both the press and the release before the frame, so a button sees a full
            // click within one OnGUI pass.
            case "click": Mouse("down", F(1), F(2)); Mouse("up", F(1), F(2)); break;
            case "screen": Screen.SetResolution(int.Parse(words[1]), int.Parse(words[2])); break;
            case "give":
                // Only a last word that parses as an integer, after at least one other argument,
                // counts as the amount: "give ArrowWood 5" gives 5 of ArrowWood, while "give 5"
                // looks for an item named 5, once.
                bool counted = words.Length > 2 && int.TryParse(words[^1], out int amount);
                string prefab = counted ? string.Join(' ', words.Skip(1).SkipLast(1)) : rest;
                Console.WriteLine(Give(prefab, counted ? int.Parse(words[^1]) : 1) ? $"[give] {prefab}" : $"[give] {prefab}: not added");
                break;
            case "craft":
                // Looks up by recipe name first, then by the name of the item prefab the recipe
                // makes.
                var recipe = Db.GetRecipe(rest) ?? Db.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == rest);
                // DoCrafting is only reached when a recipe was found.
                Console.WriteLine(recipe && InventoryGui.instance.DoCrafting(Player, recipe!) ? $"[craft] {rest}" : $"[craft] {rest}: not crafted");
                break;
            case "use": WithItem(rest, item => Player.UseItem(Player.GetInventory(), item, true)); break;
            case "equip": WithItem(rest, item => Player.ToggleEquipped(item)); break;
            case "sheathe": Player.ToggleSheathe(); break;
            case "drop":
                WithItem(rest, item =>
                {
                    // Drops the whole stack; a missing result is printed as merged into a drop
                    // beside it.
                    var drop = Player.DropItem(Player.GetInventory(), item, item.m_stack);
                    Console.WriteLine(drop ? $"[drop] {drop.name} holding {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack}" : "[drop] merged into a drop beside it");
                });
                break;
            case "shoot": WithItem(rest, Shoot); break;
            case "hit": Player.Damage(5f); break;
            case "menu": if (Menu.IsVisible()) Menu.instance.Hide(); else Menu.instance.Show(); break;
            case "relog": Relog(); break;
            // Returns before the frame loop, so printing never advances time.
            case "show": Show(); return;
            // Unknown commands also run no frame.
            default: Console.WriteLine($"[host] unknown command: {words[0]}"); return;
        }
        for (int i = 0; i < frames; i++) Frame();
    }

    void WithItem(string name, Action<ItemDrop.ItemData> act)
    {
        var item = Find(name);
        if (item == null) Console.WriteLine($"[host] no {name} in the inventory");
        else act(item);
    }

    /// <summary>
    /// Sets the mouse position, and for down or up the state of button 0, then queues a GUI event
    /// at that point; any other action becomes a MouseDrag with the button left as it was.
    /// </summary>
    static void Mouse(string action, float x, float y)
    {
        ZInput.SetMouseActive();
        Input.SetMousePosition(x, y);
        if (action == "down") Input.SetMouseButton(0, true);
        if (action == "up") Input.SetMouseButton(0, false);
        var type = action == "down" ? EventType.MouseDown : action == "up" ? EventType.MouseUp : EventType.MouseDrag;
        Engine.QueueEvent(Event.Mouse(type, x, y));
    }

    void Shoot(ItemDrop.ItemData ammo)
    {
        // The first equipped bow, or null when none is equipped; that result is passed to Fire as
        // it stands.
        var weapon = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        LastShot = Projectile.Fire(Player, weapon, ammo);
        // When Fire makes no projectile, RemoteShot keeps its earlier value.
        if (!LastShot) return;
        // Another client sees the same projectile through its own, non-owner view of the ZDO.
        RemoteShot = Object.Instantiate(ammo.m_shared.m_attack.m_attackProjectile, LastShot.transform.position + new Vector3(3f, 0f, 0f), LastShot.transform.rotation).GetComponent<Projectile>();
        RemoteShot.name = "remote " + RemoteShot.name;
        RemoteShot.GetComponent<ZNetView>().SetZDO(LastShot.GetComponent<ZNetView>().GetZDO(), 2);
    }

    /// <summary>Saves the player and loads it into a new one, the same character on the same network object.</summary>
    public void Relog()
    {
        // Saves to a package and keeps the ZDO first, because the old player is destroyed before
        // the new one is built; the new player then loads from a fresh package over the same
        // bytes.
        var package = new ZPackage();
        Player.Save(package);
        var zdo = Player.GetComponent<ZNetView>().GetZDO();
        // Taken out of built, so Stop does not destroy the same object a second time.
        built.Remove(Player.gameObject);
        Object.Destroy(Player.gameObject);
        // Logging out leaves a frame without a local player, as the game has between characters.
        Frame();
        Player = BuildPlayer("Player", Vector3.zero);
        Player.GetComponent<ZNetView>().SetZDO(zdo, ZNetView.LocalClient);
        Player.m_localPlayer = Player;
        Player.Load(new ZPackage(package.GetArray()));
        Console.WriteLine("[host] relogged");
    }

    /// <summary>The player's saved key/value data, where the plug-in keeps favourites, backups and arrow colours.</summary>
    public Dictionary<string, string> PlayerData => (Dictionary<string, string>)typeof(Player).GetField("m_customData", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Player)!;

    /// <summary>
    /// True when the last repaint drew a window titled with the plug-in's name, since GUI.drawn is
    /// cleared at the start of each repaint.
    /// </summary>
    public bool WindowOpen => GUI.drawn.Any(d => d.kind == "window" && d.text == DyeYourGearPlugin.PluginName);

    public void Show()
    {
        Console.WriteLine($"== show at {Time.unscaledTime:0.00}s");
        Console.WriteLine("window: " + (WindowOpen ? "open" : "closed"));
        foreach (var text in GUI.drawn) Console.WriteLine("  " + text);
        Console.WriteLine("inventory:");
        // Sorted by row, then by column, so the listing follows the grid.
        foreach (var item in Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            Console.WriteLine($"  {item.m_gridPos} {item.m_shared.m_name} ({(item.m_dropPrefab ? item.m_dropPrefab.name : "-")}) x{item.m_stack}{(item.m_equipped ? " equipped" : "")}{(item.m_customData.TryGetValue("DyeYourGear.Color", out var dye) ? " dye=" + dye : "")}");
        Console.WriteLine("player data:");
        // Ordinal key order keeps the output stable from run to run.
        foreach (var pair in PlayerData.Where(p => p.Key.StartsWith("DyeYourGear.")).OrderBy(p => p.Key, StringComparer.Ordinal)) Console.WriteLine($"  {pair.Key} = {pair.Value}");
        Console.WriteLine("zdo:");
        // Only ints whose keys start with "DYG." are printed, as eight hex digits.
        foreach (var pair in Player.GetComponent<ZNetView>().GetZDO().GetInts().Where(p => p.Key.StartsWith("DYG."))) Console.WriteLine($"  {pair.Key} = 0x{pair.Value:X8}");
        foreach (var who in new[] { Player, Peer }) Tints(who == Player ? "player" : "peer", who.gameObject);
        // This covers both LastShot and RemoteShot, and any other projectile still alive.
        foreach (var shot in Object.FindObjectsOfType<Projectile>())
        {
            Tints("projectile", shot.gameObject);
            Console.WriteLine($"    zdo DYG.ProjectileColour = 0x{shot.GetComponent<ZNetView>().GetZDO().GetInt("DYG.ProjectileColour"):X8}");
        }
        Console.WriteLine($"preview camera {Camera.lastCameraName} last drew:");
        // lastDrawn is null until the camera has drawn something.
        foreach (var drawn in Camera.lastDrawn ?? new List<Camera.DrawnRenderer>())
            Console.WriteLine($"  {drawn.path} {string.Join(" ", drawn.materials.Select((m, i) => Describe(m, i < drawn.blocks.Length ? drawn.blocks[i] : null)))}");
        Console.WriteLine("known recipes: " + string.Join(", ", Player.GetKnownRecipes()));
        // Db is checked first, and the recipe line is printed only when the database has a recipe
        // by that name.
        var recipe = Db ? Db.GetRecipe("Dye Bottle") : null;
        if (recipe) Console.WriteLine($"Dye Bottle recipe: enabled={recipe!.m_enabled} station={(recipe.m_craftingStation ? recipe.m_craftingStation.m_name : "none")} level={recipe.m_minStationLevel} resources={recipe.m_resources.Length}");
        var controller = Player.GetComponent<PlayerController>();
        Console.WriteLine($"input: player takes input={Player.TakeInput()} controller takes input={controller.TakeInput()} cursor visible={Cursor.visible} lock={Cursor.lockState} inventory open={InventoryGui.IsVisible()} menu open={Menu.IsVisible()} health={Player.GetHealth():0} position={Player.transform.position}");
    }

    /// <summary>
    /// Includes inactive children and marks a renderer as hidden when it is disabled or inactive in
    /// the hierarchy.
    /// </summary>
    static void Tints(string who, GameObject root)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            Console.WriteLine($"  {who} {Path(renderer.transform)}{(renderer.enabled && renderer.gameObject.activeInHierarchy ? "" : " (hidden)")} {string.Join(" ", materials.Select((m, i) => Describe(m, renderer.PropertyBlock(i))))}");
        }
    }

    /// <summary>
    /// Builds the path from the root down, such as "Player/body".
    /// </summary>
    static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

    /// <summary>
    /// A texture is shown by name and by its centre pixel, which for a Grey texture is pixel (4,
    /// 4), at full level, clear of the stripe; any other property is shown as a colour, and any
    /// property block colours are added at the end.
    /// </summary>
    static string Describe(Material material, MaterialPropertyBlock? block)
    {
        if (!material) return "[none]";
        var parts = new List<string>();
        foreach (var property in material.PropertyNames)
        {
            var texture = material.GetTexture(property);
            if (texture is Texture2D t2) parts.Add($"{property}={t2.name}(centre {(Color32)t2.GetPixel(t2.width / 2, t2.height / 2)})");
            else if (texture) parts.Add($"{property}={texture!.name}");
            else parts.Add($"{property}={(Color32)material.GetColor(property)}");
        }
        if (block != null) foreach (var pair in block.Colors) parts.Add($"block {pair.Key}={(Color32)pair.Value}");
        return $"[{material.name}: {string.Join(" ", parts)}]";
    }
}
