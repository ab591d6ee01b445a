/*
 * Runs an in-game dye window. Opening it collects the local player's dyeable inventory items into
 * parallel lists. Update then reads controller and keyboard input, while OnGUI draws the item
 * grid, an HSV colour wheel, a brightness slider, favourite slots and a live preview. The chosen
 * colour lives only in hue, saturation and value, and previewDirty marks that it differs from what
 * the selected item stores. Apply writes it to the item and then calls the persistence, network
 * and visual helpers in turn, while selecting another item, Cancel or B reloads the stored colour.
 * The cursor state found at open is saved once and put back on close.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DyeYourGear;

[BepInPlugin(PluginId, PluginName, PluginVersion)]
public sealed class DyeYourGearPlugin : BaseUnityPlugin
{
    public const string PluginId = "valheim.dyeyourgear";
    public const string PluginName = "Dye Your Gear";
    public const string PluginVersion = "0.1.25";
    /// <summary>
    /// Prefab name compared by IsBottle after any "(Clone)" suffix is stripped from the drop
    /// prefab's name.
    /// </summary>
    internal const string BottlePrefab = "DyeBottle";
    /// <summary>
    /// Key under which a dye colour sits in an item's m_customData; RemoveDye deletes this key
    /// directly to undye.
    /// </summary>
    internal const string ColorKey = "DyeYourGear.Color";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so static callers such as CloseForInterruption do
    /// nothing while no plugin is alive.
    /// </summary>
    internal static DyeYourGearPlugin? Instance;

    /// <summary>
    /// gear, gearLabels and gearIcons are parallel lists rebuilt together in Open, so index i in
    /// each describes the same item; selected indexes all three.
    /// </summary>
    private readonly List<ItemDrop.ItemData> gear = new List<ItemDrop.ItemData>();
    private readonly List<string> gearLabels = new List<string>();
    private readonly List<Sprite> gearIcons = new List<Sprite>();
    private Harmony? harmony;
    private bool visible;
    /// <summary>
    /// Index into gear, kept across openings and clamped in Open to the new list's range.
    /// </summary>
    private int selected;
    /// <summary>
    /// Favourite slot in the range 0 to DyeFavourites.Slots - 1; Navigate wraps it in both
    /// directions.
    /// </summary>
    private int selectedFavourite;
    private bool favouritesMode;
    /// <summary>
    /// Hue, saturation and value of the colour being previewed, each 0 to 1. Open, selection
    /// changes and Cancel overwrite them through LoadItemColor.
    /// </summary>
    private float hue = 0.58f;
    private float saturation = 0.72f;
    private float value = 0.82f;
    /// <summary>
    /// Window size in unscaled GUI units; UiScale fits these 1450 by 820 units to the screen and
    /// CenterWindow places them.
    /// </summary>
    private Rect window = new Rect(0f, 0f, 1450f, 820f);
    private Texture2D? wheel;
    private Vector2 scroll;
    /// <summary>
    /// True between CaptureCursor and RestoreCursor; it guards the three saved previous* fields so
    /// a second capture cannot overwrite them with the window's own cursor state.
    /// </summary>
    private bool cursorCaptured;
    private bool previousCursorVisible;
    private bool previousZCursorRequested;
    private CursorLockMode previousCursorLock;
    private GUIStyle? labelStyle, itemNameStyle, badgeStyle, dyeBadgeStyle, buttonStyle, selectedButtonStyle;
    private GUIStyle? instructionStyle, tipHeaderStyle, windowStyle, swatchStyle;
    /// <summary>
    /// True when the last input came from a controller; it picks the hint texts and hides the
    /// system cursor.
    /// </summary>
    private bool controllerCursor;
    private Vector3 lastCursorPosition;
    private readonly PlayerPreviewRenderer playerPreview = new PlayerPreviewRenderer();
    private readonly DyePickerControls pickerControls = new DyePickerControls();
    /// <summary>
    /// True when the HSV fields hold a colour not yet stored on the selected item; Apply does
    /// nothing while it is false.
    /// </summary>
    private bool previewDirty;
    /// <summary>
    /// Stick direction from the previous frame: 0 none, 1 left, 2 right, 3 up, 4 down, the same
    /// codes Navigate takes.
    /// </summary>
    private int stickDirection;
    /// <summary>
    /// Unscaled times: repeatAt is when a held stick may step again; acceptAfter is when accept and
    /// Y start to count after Open.
    /// </summary>
    private float repeatAt;
    private float acceptAfter;

    private void Awake()
    {
        Instance = this;
        harmony = new Harmony(PluginId);
        // Harmony patches from the whole assembly are applied. OnDestroy removes them with
        // UnpatchAll for its own id.
        harmony.PatchAll(typeof(DyeYourGearPlugin).Assembly);
        CreateWheel();
        Logger.LogInfo("Dye Your Gear 0.1.25 loaded (client-only; server mod not required).");
    }

    internal void Warn(string message) { Logger.LogWarning(message); }

    private void OnDestroy()
    {
        // Teardown cancels any wheel drag and restores the cursor before patches and textures go,
        // so the game is not left with the window's cursor settings.
        pickerControls.Cancel();
        RestoreCursor();
        if (harmony != null) harmony.UnpatchAll(harmony.Id);
        if (wheel) Destroy(wheel);
        playerPreview.Dispose();
        DyeVisuals.DisposeTextures();
        Instance = null;
    }

    /// <summary>
    /// Builds a fresh gear list and shows the window. The bottle, when given and equipped, is
    /// unequipped first.
    /// </summary>
    internal void Open(ItemDrop.ItemData? bottle)
    {
        Player? player = Player.m_localPlayer;
        if (!player) return;
        if (bottle != null && bottle.m_equipped) player.UnequipItem(bottle, false);
        gear.Clear(); gearLabels.Clear(); gearIcons.Clear();
        // Only items that pass IsDyeable are listed, in inventory order; labels are localized once
        // here instead of every frame.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (IsDyeable(item)) { gear.Add(item); gearLabels.Add(Localize(item.m_shared.m_name)); gearIcons.Add(item.GetIcon()); }
        selected = gear.Count == 0 ? 0 : Mathf.Clamp(selected, 0, gear.Count - 1);
        // Each opening starts outside favourites mode, with the favourite cursor on the slot
        // DyeFavourites.FirstEmpty reports.
        favouritesMode = false; selectedFavourite = DyeFavourites.FirstEmpty(player);
        // The 0.25 s acceptAfter delay keeps an accept or Y press arriving right as the window
        // opens from applying or toggling favourites at once.
        previewDirty = false; LoadItemColor(); stickDirection = 0; acceptAfter = Time.unscaledTime + 0.25f; playerPreview.Dispose();
        // The starting input device is guessed from whether the game reports the mouse active;
        // UpdateCursorDevice corrects it on the next input.
        visible = true; controllerCursor = !ZInput.IsMouseActive(); lastCursorPosition = Input.mousePosition;
        CaptureCursor();
        // Hides the vanilla inventory if open; Update closes this window whenever the inventory is
        // visible, so both cannot stay up together.
        if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        CenterWindow();
    }

    internal bool IsOpen => visible;
    private void Close() { pickerControls.Cancel(); visible = false; favouritesMode = false; playerPreview.Dispose(); RestoreCursor(); }
    /// <summary>
    /// Static entry for code outside this class; it is a no-op while the window is closed or no
    /// plugin instance exists.
    /// </summary>
    internal static void CloseForInterruption() { if (Instance != null && Instance.visible) Instance.Close(); }

    /// <summary>
    /// Saves the game's cursor visibility, lock mode and ZCursor request only on the first call per
    /// capture, then forces an unlocked cursor. The system cursor is hidden in controller mode.
    /// </summary>
    private void CaptureCursor()
    {
        if (!cursorCaptured)
        {
            previousCursorVisible = Cursor.visible;
            previousCursorLock = Cursor.lockState;
            previousZCursorRequested = ZCursor.IsRequested;
            cursorCaptured = true;
        }
        ZCursor.Show();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = !controllerCursor;
    }

    /// <summary>
    /// Reapplied every LateUpdate, because other game code can hide or lock the cursor during the
    /// frame while the window is open.
    /// </summary>
    internal void KeepCursorVisible()
    {
        if (!visible) return;
        ZCursor.Show(); ZCursor.LockState = CursorLockMode.None; Cursor.lockState = CursorLockMode.None; Cursor.visible = !controllerCursor;
    }

    /// <summary>
    /// Restores the state saved by CaptureCursor and clears the flag, so a second call, or a call
    /// with no capture, changes nothing.
    /// </summary>
    private void RestoreCursor()
    {
        if (!cursorCaptured) return;
        if (previousZCursorRequested) ZCursor.Show(); else ZCursor.Hide();
        ZCursor.LockState = previousCursorLock;
        Cursor.visible = previousCursorVisible;
        cursorCaptured = false;
    }

    private void LateUpdate() { if (visible) KeepCursorVisible(); }

    private void Update()
    {
        // Runs every frame whether or not the window is open, before the visibility check.
        DyeBottle.Maintain();
        if (!visible) return;
        // Losing the local player, for example on logout, closes the window because gear items and
        // every action depend on it.
        if (!Player.m_localPlayer) { Close(); return; }
        UpdateCursorDevice();
        // The inventory coming back over the window closes it too: items could leave the inventory
        // while the gear list still holds them.
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu") || Menu.IsVisible() || InventoryGui.IsVisible()) { Close(); return; }
        // B backs out one level per press: first out of favourites mode, then by discarding an
        // unsaved preview, and only then closing the window.
        if (ZInput.GetButtonDown("JoyButtonB"))
        {
            ZInput.ResetButtonStatus("JoyButtonB");
            if (favouritesMode) favouritesMode = false;
            else if (previewDirty) LoadItemColor();
            else Close();
            return;
        }
        // Y counts only after the open delay. With LB held outside favourites mode it becomes
        // reset-arrows instead; otherwise it enters favourites mode, or saves when already there.
        bool toggleFavourites = Time.unscaledTime >= acceptAfter && ZInput.GetButtonDown("JoyButtonY");
        if (Input.GetKeyDown(KeyCode.R) || (toggleFavourites && !favouritesMode && ZInput.GetButton("JoyLBumper")))
        {
            ResetArrowColours();
            if (toggleFavourites) ZInput.ResetButtonStatus("JoyButtonY");
            // Clearing the flag stops the same Y press from also toggling favourites below.
            toggleFavourites = false;
        }
        if (toggleFavourites)
        {
            ZInput.ResetButtonStatus("JoyButtonY");
            if (favouritesMode) SaveFavourite();
            else if (gear.Count > 0) favouritesMode = true;
        }
        // Everything below needs a selected item, so an empty list only allows close, reset and
        // the buttons drawn in DrawWindow.
        if (gear.Count == 0) return;

        float inputX = ZInput.GetJoyLeftStickX();
        float inputY = ZInput.GetJoyLeftStickY();
        // Stick hysteresis: past 0.5 the dominant axis picks a direction, between 0.25 and 0.5 the
        // previous direction is kept, and below 0.25 the stick counts as released. For example x =
        // -0.6, y = 0.3 gives 1 (left).
        int held = 0;
        if (Mathf.Max(Mathf.Abs(inputX), Mathf.Abs(inputY)) > 0.5f)
            held = Mathf.Abs(inputX) >= Mathf.Abs(inputY) ? (inputX < 0f ? 1 : 2) : (inputY < 0f ? 3 : 4);
        else if (Mathf.Max(Mathf.Abs(inputX), Mathf.Abs(inputY)) > 0.25f)
            held = stickDirection;
        int pressed = 0;
        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || ZInput.GetButtonDown("JoyDPadLeft")) pressed = 1;
        else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || ZInput.GetButtonDown("JoyDPadRight")) pressed = 2;
        else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) || ZInput.GetButtonDown("JoyDPadUp")) pressed = 3;
        else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S) || ZInput.GetButtonDown("JoyDPadDown")) pressed = 4;
        // A key or D-pad press steps once. A held stick steps at once on a new direction, again
        // after 0.4 s, then every 0.18 s; at 0.4 s held, 0.58 s, 0.76 s and so on.
        if (pressed != 0) Navigate(pressed);
        else if (held != 0 && (held != stickDirection || Time.unscaledTime >= repeatAt)) { Navigate(held); repeatAt = Time.unscaledTime + (held != stickDirection ? 0.4f : 0.18f); }
        stickDirection = held;

        bool brightnessDown = ZInput.GetButtonDown("JoyLBumper") || Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);
        bool brightnessUp = ZInput.GetButtonDown("JoyRBumper") || Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
        // While either bumper is held the right stick does not change hue, so LB and RB brightness
        // steps are not mixed with wheel moves.
        bool controllingBrightness = brightnessDown || brightnessUp || ZInput.GetButton("JoyLBumper") || ZInput.GetButton("JoyRBumper");
        float hueX = ZInput.GetJoyRightStickX(), hueY = ZInput.GetJoyRightStickY();
        if (!controllingBrightness && !Input.GetMouseButton(0) && !playerPreview.IsDragging && (Mathf.Abs(hueX) > 0.25f || Mathf.Abs(hueY) > 0.25f))
        {
            // The colour is placed on the unit disc with saturation as radius and hue as angle,
            // the stick moves it, and the point is converted back. The frame time is capped at
            // 0.05 s, so a full deflection moves at most 0.045 per frame, about 0.9 per second at
            // steady frame rates.
            Vector2 point = new Vector2(Mathf.Cos(hue * Mathf.PI * 2f), -Mathf.Sin(hue * Mathf.PI * 2f)) * saturation;
            point += new Vector2(hueX, hueY) * Mathf.Min(Time.unscaledDeltaTime, 0.05f) * 0.9f;
            // Points pushed past the rim are pulled back onto it, which keeps saturation at most
            // 1.
            if (point.sqrMagnitude > 1f) point.Normalize();
            saturation = point.magnitude;
            // Near the centre the angle is meaningless, so hue is kept when saturation drops to
            // 0.001 or below; returning outward resumes from the old hue.
            if (saturation > 0.001f) hue = Mathf.Repeat(Mathf.Atan2(-point.y, point.x) / (Mathf.PI * 2f), 1f);
            previewDirty = true;
        }
        // Pressing both brightness inputs in one frame cancels out. Otherwise value moves by a
        // step of 0.08 passed to AdjustBrightness, and the preview is marked dirty only if the
        // value changed.
        if (brightnessDown != brightnessUp)
        {
            float changed = DyePickerControls.AdjustBrightness(value, brightnessDown ? -0.08f : 0.08f);
            if (changed != value) { value = changed; previewDirty = true; }
        }
        // RT minus LT turns the preview, with a 0.08 dead zone and the same 0.05 s frame-time cap
        // as the hue stick.
        float rotation = ZInput.GetJoyRTrigger() - ZInput.GetJoyLTrigger();
        if (Mathf.Abs(rotation) > 0.08f) playerPreview.Rotate(rotation * Mathf.Min(Time.unscaledDeltaTime, 0.05f) * 105f);
        if (Time.unscaledTime >= acceptAfter && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyPlace")))
        {
            // In favourites mode accept only loads the selected slot into the picker; it is stored
            // on the item by a later Apply.
            if (favouritesMode) PreviewFavourite(); else Apply();
            ZInput.ResetButtonStatus("JoyButtonA");
            ZInput.ResetButtonStatus("JoyPlace");
        }
        // X or Delete clears the selected favourite in favourites mode, and the item's dye
        // otherwise.
        if (Input.GetKeyDown(KeyCode.Delete) || ZInput.GetButtonDown("JoyButtonX"))
        {
            if (favouritesMode) RemoveFavourite(); else RemoveDye();
            ZInput.ResetButtonStatus("JoyButtonX");
        }
        ConsumeMenuDirections();
    }

    private void UpdateCursorDevice()
    {
        // Decides which hints and cursor to show; favourites mode, which only the controller hints
        // show, ends with them. When controller and keyboard/mouse input occur in the same frame,
        // controller wins. The mouse must move more than 2 pixels (sqrMagnitude 4) to count.
        bool controller = Mathf.Abs(ZInput.GetJoyLeftStickX()) > 0.3f || Mathf.Abs(ZInput.GetJoyLeftStickY()) > 0.3f ||
            Mathf.Abs(ZInput.GetJoyRightStickX()) > 0.3f || Mathf.Abs(ZInput.GetJoyRightStickY()) > 0.3f ||
            ZInput.GetJoyLTrigger() > 0.08f || ZInput.GetJoyRTrigger() > 0.08f;
        string[] buttons = { "JoyButtonA", "JoyPlace", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper",
            "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown" };
        foreach (string button in buttons) controller |= ZInput.GetButtonDown(button);
        Vector3 mouse = Input.mousePosition;
        bool keyboardOrMouse = (mouse - lastCursorPosition).sqrMagnitude > 4f || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1);
        KeyCode[] keys = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow,
            KeyCode.RightArrow, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Delete, KeyCode.R, KeyCode.Escape, KeyCode.Equals,
            KeyCode.Minus, KeyCode.KeypadPlus, KeyCode.KeypadMinus };
        foreach (KeyCode key in keys) keyboardOrMouse |= Input.GetKeyDown(key);
        if (controller) controllerCursor = true;
        else if (keyboardOrMouse) { controllerCursor = false; favouritesMode = false; }
        lastCursorPosition = mouse;
    }

    private void Navigate(int dir)
    {
        // Left and up step back, right and down step forward. Adding Slots before the modulo keeps
        // slot 0 stepping back onto the last slot instead of a negative index.
        if (favouritesMode) selectedFavourite = (selectedFavourite + (dir is 1 or 3 ? -1 : 1) + DyeFavourites.Slots) % DyeFavourites.Slots;
        else MoveGrid(dir == 1 ? -1 : dir == 2 ? 1 : 0, dir == 3 ? -1 : dir == 4 ? 1 : 0);
    }

    private void OnGUI()
    {
        if (!visible) return;
        // A very low depth draws this window over other IMGUI elements.
        GUI.depth = -1000;
        float scale = UiScale();
        Matrix4x4 oldMatrix = GUI.matrix;
        // Everything inside is laid out in fixed 1450 by 820 units and scaled by one matrix; the
        // old matrix is restored afterwards so other OnGUI code is unaffected.
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        EnsureStyles();
        CenterWindow();
        // Fixed window id 784321 identifies this window to IMGUI across frames.
        window = GUI.Window(784321, window, DrawWindow, PluginName, windowStyle);
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Built lazily on the first OnGUI call because GUI.skin is only usable inside OnGUI.
    /// labelStyle being set stands for all styles being set, since they are created together.
    /// </summary>
    private void EnsureStyles()
    {
        if (labelStyle != null) return;
        Color gold = new Color(1f, 0.78f, 0.22f, 1f);
        Color bright = new Color(1f, 0.91f, 0.62f, 1f);
        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold };
        labelStyle.normal.textColor = gold;
        itemNameStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
        itemNameStyle.normal.textColor = Color.white;
        badgeStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
        badgeStyle.normal.textColor = gold;
        dyeBadgeStyle = new GUIStyle(badgeStyle); dyeBadgeStyle.normal.textColor = new Color(0.35f, 1f, 0.48f, 1f);
        buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 22, fontStyle = FontStyle.Bold };
        buttonStyle.normal.textColor = Color.white; buttonStyle.hover.textColor = bright; buttonStyle.active.textColor = gold;
        selectedButtonStyle = new GUIStyle(buttonStyle); selectedButtonStyle.normal.textColor = gold; selectedButtonStyle.hover.textColor = gold; selectedButtonStyle.fontStyle = FontStyle.Bold;
        instructionStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true };
        instructionStyle.normal.textColor = Color.white;
        tipHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
        tipHeaderStyle.normal.textColor = gold;
        windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 32, fontStyle = FontStyle.Bold };
        windowStyle.normal.textColor = gold;
        swatchStyle = new GUIStyle(GUI.skin.box);
    }

    /// <summary>
    /// Takes the smaller of a height-based scale clamped to 0.5–2 and the scale that fits the
    /// window with 30 px spare. At 1920×1080: min(1.0, min(1.303, 1.280)) = 1.0; at 1280×720:
    /// min(0.667, 0.841) = 0.667.
    /// </summary>
    private static float UiScale() => Mathf.Min(Mathf.Clamp(Screen.height / 1080f, 0.5f, 2f), Mathf.Min((Screen.width - 30f) / 1450f, (Screen.height - 30f) / 820f));

    private void CenterWindow()
    {
        float scale = UiScale();
        // Screen size is divided by the GUI scale because the window rect lives in scaled units;
        // at 1280×720 and scale 0.667 x = (1920 - 1450) / 2 = 235.
        window.x = (Screen.width / scale - window.width) * 0.5f;
        window.y = (Screen.height / scale - window.height) * 0.5f;
    }

    private void DrawWindow(int id)
    {
        // With nothing dyeable only the reset and close controls are drawn, and nothing below
        // indexes gear.
        if (gear.Count == 0)
        {
            GUI.Label(new Rect(30f, 80f, 1000f, 60f), "No dyeable gear in your inventory.", labelStyle);
            if (GUI.Button(new Rect(30f, 160f, 550f, 55f), controllerCursor ? "LB+Y · Reset all arrow colours" : "Reset all arrow colours (R)", buttonStyle))
                ResetArrowColours();
            if (GUI.Button(new Rect(30f, 230f, 260f, 55f), controllerCursor ? "B · Close" : "Close", buttonStyle)) Close();
            return;
        }
        bool customised = DyeData.TryGet(gear[selected], out Color _);
        Color oldColor = GUI.color; GUI.color = new Color(0.075f, 0.085f, 0.1f, 0.97f);
        GUI.DrawTexture(new Rect(8f, 36f, 1434f, 776f), Texture2D.whiteTexture); GUI.color = oldColor;
        GUI.Label(new Rect(30f, 42f, 470f, 40f), "Choose gear — preview colour", labelStyle);
        GUI.Box(new Rect(30f, 82f, 430f, 48f), "", swatchStyle);
        GUI.Label(new Rect(45f, 88f, 265f, 38f), gearLabels[selected], itemNameStyle);
        if (customised) GUI.Label(new Rect(280f, 88f, 160f, 38f), "DYE APPLIED", dyeBadgeStyle);
        else if (gear[selected].m_equipped) GUI.Label(new Rect(340f, 88f, 100f, 38f), "Equipped", badgeStyle);
        // Four items per row, rounded up: 9 items need 3 rows. Cells are 96 units wide on a
        // 104-unit pitch, and the content is at least 370 high so short lists fill the view.
        int rows = (gear.Count + 4 - 1) / 4;
        Rect scrollViewRect = new Rect(30f, 145f, 445f, 380f);
        Rect content = new Rect(0f, 0f, 420f, Mathf.Max(370f, rows * 104f));
        scroll = GUI.BeginScrollView(scrollViewRect, scroll, content);
        for (int i = 0; i < gear.Count; i++)
        {
            int column = i % 4, row = i / 4;
            Rect cell = new Rect(column * 104f, row * 104f, 96f, 96f);
            Color background = GUI.backgroundColor;
            if (i == selected) GUI.backgroundColor = new Color(1f, 0.68f, 0.12f, 1f);
            // Clicking a cell selects it and reloads its stored colour, discarding any unsaved
            // preview.
            if (GUI.Button(cell, "", buttonStyle)) { selected = i; LoadItemColor(); }
            GUI.backgroundColor = background;
            Sprite sprite = gearIcons[i];
            if (sprite && sprite.texture)
            {
                Rect r = sprite.textureRect;
                // Sprites can sit inside a larger atlas, so the sprite's pixel rect is divided by
                // the texture size to get the 0–1 texture coordinates IMGUI needs.
                Rect uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
                GUI.DrawTextureWithTexCoords(new Rect(cell.x + 10f, cell.y + 10f, 76f, 76f), sprite.texture, uv, true);
            }
            if (gear[i].m_equipped) GUI.Label(new Rect(cell.x + 65f, cell.y + 3f, 26f, 30f), "E", selectedButtonStyle);
            if (DyeData.TryGet(gear[i], out Color _)) GUI.Label(new Rect(cell.x + 4f, cell.y + 65f, 86f, 26f), "DYED", dyeBadgeStyle);
        }
        GUI.EndScrollView();
        if (GUI.Button(new Rect(30f, 540f, 445f, 35f), controllerCursor ? "LB+Y · Reset all arrow colours" : "Reset all arrow colours (R)", instructionStyle))
            ResetArrowColours();
        Rect wheelRect = new Rect(575f, 82f, 360f, 360f);
        // The wheel handler edits hue and saturation by reference and returns true on a change; it
        // is also told whether the preview is being dragged.
        GUI.DrawTexture(wheelRect, wheel); if (pickerControls.HandleWheel(wheelRect, playerPreview.IsDragging, ref hue, ref saturation)) previewDirty = true;
        // Same angle mapping as the wheel texture, with the sine negated because GUI y grows
        // downward while texture rows grow upward, so the marker sits on the pixel of the current
        // hue.
        Vector2 dot = wheelRect.center + new Vector2(Mathf.Cos(hue * Mathf.PI * 2f), -Mathf.Sin(hue * Mathf.PI * 2f)) * saturation * wheelRect.width * 0.5f;
        GUI.Box(new Rect(dot.x - 8f, dot.y - 8f, 16f, 16f), "");
        GUI.Label(new Rect(500f, 458f, 165f, 40f), "Brightness", labelStyle);
        // Mouse brightness slider; only a real change marks the preview dirty, so drawing it every
        // frame leaves the flag alone.
        float newValue = GUI.HorizontalSlider(new Rect(665f, 470f, 270f, 26f), value, 0f, 1f);
        if (newValue != value) { value = newValue; previewDirty = true; }
        Color preview = Color.HSVToRGB(hue, saturation, value);
        Color oldPreviewColor = GUI.color; GUI.color = Color.black; GUI.DrawTexture(new Rect(575f, 525f, 360f, 45f), Texture2D.whiteTexture);
        GUI.color = preview; GUI.DrawTexture(new Rect(579f, 529f, 352f, 37f), Texture2D.whiteTexture); GUI.color = oldPreviewColor;
        GUI.Label(new Rect(575f, 495f, 420f, 35f), previewDirty ? "Unsaved colour preview" : customised ? "Dye applied ✓" : "Original appearance", labelStyle);
        GUI.Label(new Rect(500f, 570f, 530f, 25f), previewDirty ? (controllerCursor ? "Preview only — press A to save" : "Preview only — click Apply dye or press Enter") : (controllerCursor ? "Move the right stick to try a colour" : "Click the colour wheel to try a colour"), instructionStyle);
        if (GUI.Button(new Rect(500f, 603f, 165f, 55f), controllerCursor ? "A · Apply dye" : "Apply dye", buttonStyle)) Apply();
        // Remove is disabled unless the selected item carries a stored dye; GUI.enabled is
        // restored right after so later controls stay clickable.
        bool oldEnabled = GUI.enabled; GUI.enabled = customised;
        if (GUI.Button(new Rect(675f, 603f, 190f, 55f), controllerCursor ? "X · Remove dye" : "Remove applied dye", buttonStyle)) RemoveDye();
        GUI.enabled = oldEnabled;
        // The same button reads Cancel while a preview is unsaved and reverts it, and reads Close
        // otherwise, matching the B button in Update.
        if (GUI.Button(new Rect(875f, 603f, 165f, 55f), (controllerCursor ? "B · " : "") + (previewDirty ? "Cancel" : "Close"), buttonStyle)) { if (previewDirty) LoadItemColor(); else Close(); }
        GUI.Label(new Rect(30f, 580f, 445f, 30f), controllerCursor ? "Controller" : "Mouse and keyboard", tipHeaderStyle);
        GUI.Label(new Rect(30f, 612f, 445f, 180f), controllerCursor ? "Stick / D-pad: gear; right stick: colour.\nLB/RB: brightness; LT/RT: rotate.\nA: apply; X: remove dye; B: back/close.\nY: favourites. There: D-pad chooses,\nA tries, Y saves, X clears, B exits.\nLB+Y: reset arrows; Start: game menu." : "Click gear, wheel and slider; Apply saves.\nClick a favourite to preview it.\nSave colour adds/replaces the selected slot.\nRemove favourite clears that slot.\nDrag preview to rotate; R resets arrows.\nArrows / WASD: gear; Enter: apply dye.", instructionStyle);
        DrawFavourites();
        DrawPreviews(Color.HSVToRGB(hue, saturation, value));
        // Only the top 34 units, the title bar, start a window drag.
        GUI.DragWindow(new Rect(0f, 0f, 1450f, 34f));
    }

    private void DrawPreviews(Color chosen)
    {
        GUI.Label(new Rect(1060f, 42f, 360f, 40f), "Live preview", labelStyle);
        GUI.Box(new Rect(1060f, 82f, 360f, 700f), "", swatchStyle);
        Rect rect = new Rect(1070f, 92f, 340f, 590f);
        // The preview gets the selected item and the unsaved colour together with the dirty flag,
        // so it can tell an unsaved colour from the stored one.
        playerPreview.Draw(rect, Player.m_localPlayer, gear[selected], chosen, previewDirty);
        GUI.Label(new Rect(1080f, 694f, 320f, 78f), controllerCursor ? "LT/RT rotates the preview. Right stick previews colour. A saves; B discards changes." : "Drag left / right to rotate. Click Apply dye to save. Armour uses the character; other items have a large individual preview.", instructionStyle);
    }

    private void DrawFavourites()
    {
        GUI.Label(new Rect(500f, 670f, 540f, 30f), controllerCursor ? (favouritesMode ? "Favourites — A try · Y save · X clear · B back" : "Y · Favourite colours") : "Favourite colours — click a swatch to try", tipHeaderStyle);
        for (int slot = 0; slot < DyeFavourites.Slots; slot++)
        {
            // Slots are laid out left to right on an 87-unit pitch starting at x = 500.
            Rect cell = new Rect(500f + slot * 87f, 705f, 78f, 36f);
            bool filled = DyeFavourites.TryGet(Player.m_localPlayer, slot, out Color color);
            Color old = GUI.backgroundColor;
            if (slot == selectedFavourite) GUI.backgroundColor = new Color(1f, 0.72f, 0.16f, 1f);
            // Clicking selects the slot; a filled slot is also loaded into the picker at once, an
            // empty one is only selected for saving.
            if (GUI.Button(cell, "", slot == selectedFavourite ? selectedButtonStyle : buttonStyle)) { selectedFavourite = slot; if (filled) PreviewFavourite(); }
            GUI.backgroundColor = old;
            if (filled)
            {
                Color oldColor = GUI.color; GUI.color = color;
                GUI.DrawTexture(new Rect(cell.x + 5f, cell.y + 5f, cell.width - 10f, cell.height - 10f), Texture2D.whiteTexture);
                GUI.color = oldColor;
            }
            else GUI.Label(new Rect(cell.x, cell.y + 3f, cell.width, 30f), "+ " + (slot + 1), instructionStyle);
        }
        if (GUI.Button(new Rect(500f, 751f, 250f, 39f), controllerCursor ? "Y · Save / replace" : "Save colour in slot", buttonStyle)) SaveFavourite();
        // Remove is enabled only when the selected slot holds a colour.
        bool filledSlot = DyeFavourites.TryGet(Player.m_localPlayer, selectedFavourite, out Color _);
        bool oldEnabled = GUI.enabled; GUI.enabled = filledSlot;
        if (GUI.Button(new Rect(760f, 751f, 262f, 39f), controllerCursor ? "X · Clear favourite" : "Remove favourite", buttonStyle)) RemoveFavourite();
        GUI.enabled = oldEnabled;
    }

    /// <summary>
    /// Converts the stored RGB colour back to HSV for the picker and leaves favourites mode; the
    /// item changes only on a later Apply.
    /// </summary>
    private void PreviewFavourite()
    {
        if (!DyeFavourites.TryGet(Player.m_localPlayer, selectedFavourite, out Color color)) return;
        Color.RGBToHSV(color, out hue, out saturation, out value);
        previewDirty = true;
        favouritesMode = false;
    }

    /// <summary>
    /// Saves the current picker colour to the selected slot, replacing any colour already there.
    /// Nothing is saved while the gear list is empty.
    /// </summary>
    private void SaveFavourite()
    {
        if (!Player.m_localPlayer || gear.Count == 0) return;
        DyeFavourites.Set(Player.m_localPlayer, selectedFavourite, Color.HSVToRGB(hue, saturation, value));
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Colour saved to favourite " + (selectedFavourite + 1) + ".");
    }

    /// <summary>
    /// Empty slots are left alone, so no removal message is shown for them.
    /// </summary>
    private void RemoveFavourite()
    {
        if (!Player.m_localPlayer || !DyeFavourites.TryGet(Player.m_localPlayer, selectedFavourite, out Color _)) return;
        DyeFavourites.Remove(Player.m_localPlayer, selectedFavourite);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Favourite " + (selectedFavourite + 1) + " removed.");
    }

    /// <summary>
    /// Steps through the list linearly, wrapping at both ends, then scrolls the grid so the row
    /// sits about 155 units below the top of the view.
    /// </summary>
    private void Select(int delta)
    {
        selected = (selected + delta + gear.Count) % gear.Count;
        int row = selected / 4, rows = (gear.Count + 3) / 4;
        // Clamped to the content's scroll range. With 20 items (5 rows, 520 units) the maximum is
        // 150, so selecting row 4 asks for 261 and gets 150.
        scroll.y = Mathf.Clamp(row * 104f - 155f, 0f, Mathf.Max(0f, rows * 104f - 370f));
        LoadItemColor();
    }

    /// <summary>
    /// Moves within the four-column grid without wrapping. Row and column are clamped to the grid,
    /// and the result to the last item: with 6 items, moving down from index 3 gives 7, which
    /// becomes 5.
    /// </summary>
    private void MoveGrid(int x, int y)
    {
        int row = selected / 4, column = selected % 4, rows = (gear.Count + 3) / 4;
        row = Mathf.Clamp(row + y, 0, rows - 1);
        column = Mathf.Clamp(column + x, 0, 3);
        int next = Mathf.Min(row * 4 + column, gear.Count - 1);
        // Bumping an edge leaves selected unchanged and returns before LoadItemColor, so an
        // unsaved preview survives pushing against the grid's border.
        if (next == selected) return;
        selected = next;
        scroll.y = Mathf.Clamp(row * 104f - 155f, 0f, Mathf.Max(0f, rows * 104f - 370f));
        LoadItemColor();
    }

    private static void ConsumeMenuDirections()
    {
        // Prevent the vanilla inventory and radial menu from seeing actions
        // that this mod has already used as gear/colour navigation.
        ZInput.ResetButtonStatus("JoyDPadLeft");
        ZInput.ResetButtonStatus("JoyDPadRight");
        ZInput.ResetButtonStatus("JoyDPadUp");
        ZInput.ResetButtonStatus("JoyDPadDown");
        ZInput.ResetButtonStatus("JoyHotbarLeft");
        ZInput.ResetButtonStatus("JoyHotbarRight");
        ZInput.ResetButtonStatus("JoyHotbarUse");
    }

    /// <summary>
    /// Cancels any wheel drag, then loads the selected item's stored dye into the picker and clears
    /// the dirty flag. An undyed item shows white (hue 0, saturation 0, value 1). Out-of-range
    /// selections leave the picker untouched.
    /// </summary>
    private void LoadItemColor()
    {
        pickerControls.Cancel();
        if (selected < 0 || selected >= gear.Count) return;
        previewDirty = false;
        if (DyeData.TryGet(gear[selected], out Color color))
            Color.RGBToHSV(color, out hue, out saturation, out value);
        else
        {
            hue = 0f; saturation = 0f; value = 1f;
        }
    }

    private void Apply()
    {
        if (selected < 0 || selected >= gear.Count) return;
        if (!previewDirty) return;
        // The colour is stored first. The arrow preference, persistence snapshot, inventory change
        // notice, network sync and visual refresh follow in that order, so each later step sees
        // the new colour.
        DyeData.Set(gear[selected], Color.HSVToRGB(hue, saturation, value));
        if (IsArrow(gear[selected])) ArrowColourPreferences.Set(Player.m_localPlayer, gear[selected], false);
        previewDirty = false;
        DyePersistence.Snapshot(Player.m_localPlayer);
        NotifyInventory(Player.m_localPlayer.GetInventory());
        DyeNetwork.Sync(Player.m_localPlayer);
        DyeVisuals.Refresh(Player.m_localPlayer);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Colour applied to " + LocalName(gear[selected]) + ".");
    }

    /// <summary>
    /// Does nothing unless the item carries a dye. After the key is removed, LoadItemColor resets
    /// the picker to white before the remaining notices and refreshes run.
    /// </summary>
    private void RemoveDye()
    {
        if (selected < 0 || selected >= gear.Count || !DyeData.TryGet(gear[selected], out Color _)) return;
        gear[selected].m_customData.Remove(ColorKey);
        // Arrows get the opposite preference flag to Apply, which passes false.
        if (IsArrow(gear[selected])) ArrowColourPreferences.Set(Player.m_localPlayer, gear[selected], true);
        DyePersistence.Snapshot(Player.m_localPlayer);
        LoadItemColor();
        NotifyInventory(Player.m_localPlayer.GetInventory());
        DyeNetwork.Sync(Player.m_localPlayer);
        DyeVisuals.Refresh(Player.m_localPlayer);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Dye removed from " + LocalName(gear[selected]) + ".");
    }

    private static string LocalName(ItemDrop.ItemData item) { return Localize(item.m_shared.m_name); }

    /// <summary>
    /// Resets the arrow preferences for the local player, saves and reports the change, then
    /// reloads the picker, which drops any unsaved preview.
    /// </summary>
    private void ResetArrowColours()
    {
        ArrowColourPreferences.Reset(Player.m_localPlayer);
        DyePersistence.Snapshot(Player.m_localPlayer);
        NotifyInventory(Player.m_localPlayer.GetInventory());
        LoadItemColor();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "All arrow colours restored to default. Future pickups use their original colours.");
    }

    /// <summary>
    /// Looks up the game's Localization type, its static instance property and a Localize(string)
    /// method by reflection. If any of them is missing, or a call throws, the key is returned
    /// unchanged.
    /// </summary>
    private static string Localize(string key)
    {
        try
        {
            Type? type = AccessTools.TypeByName("Localization");
            PropertyInfo? instanceProperty = type?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            object? instance = instanceProperty?.GetValue(null, null);
            MethodInfo? method = type?.GetMethod("Localize", new[] { typeof(string) });
            return instance != null && method != null ? (string)method.Invoke(instance, new object[] { key })! : key;
        }
        catch { return key; }
    }

    /// <summary>
    /// Calls Inventory.Changed(bool, bool) through reflection with both flags false; if no such
    /// method is found nothing is called.
    /// </summary>
    private static void NotifyInventory(Inventory inventory)
    {
        MethodInfo? changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        if (changed != null) changed.Invoke(inventory, new object[] { false, false });
    }

    /// <summary>
    /// An item counts as a bottle if it carries the bottle marker key, is named exactly "Dye
    /// Bottle", or has a drop prefab whose name without "(Clone)" and surrounding spaces equals
    /// BottlePrefab. Null items are never bottles.
    /// </summary>
    internal static bool IsBottle(ItemDrop.ItemData? item)
    {
        if (item != null && item.m_customData.ContainsKey(DyeBottle.MarkerKey)) return true;
        if (item == null) return false;
        if (item.m_shared != null && string.Equals(item.m_shared.m_name, "Dye Bottle", StringComparison.Ordinal)) return true;
        if (!item.m_dropPrefab) return false;
        return string.Equals(item.m_dropPrefab.name.Replace("(Clone)", "").Trim(), BottlePrefab, StringComparison.Ordinal);
    }

    /// <summary>
    /// Bottles are excluded first. The listed equipment types qualify, trinkets only when they have
    /// a visible attach model, and arrows or bolts through IsArrow.
    /// </summary>
    internal static bool IsDyeable(ItemDrop.ItemData? item)
    {
        if (item == null || IsBottle(item)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Tool
            || (type == ItemDrop.ItemData.ItemType.Trinket && HasWearableModel(item))
            || IsArrow(item);
    }

    internal static bool IsArrow(ItemDrop.ItemData? item)
    {
        if (item == null || item.m_shared == null) return false;
        // A missing drop prefab is passed as null, leaving the ammo type and item name for
        // AmmunitionKind to judge.
        return AmmunitionKind.IsArrowOrBolt(item.m_shared.m_ammoType, item.m_dropPrefab ? item.m_dropPrefab.name : null, item.m_shared.m_name);
    }

    /// <summary>
    /// Looks only at direct children of the drop prefab: one whose name starts with "attach_" and
    /// that has at least one Renderer below it, inactive ones included, makes the trinket wearable.
    /// </summary>
    private static bool HasWearableModel(ItemDrop.ItemData item)
    {
        if (!item.m_dropPrefab) return false;
        foreach (Transform child in item.m_dropPrefab.transform)
            if (child.name.StartsWith("attach_", StringComparison.Ordinal) && child.GetComponentsInChildren<Renderer>(true).Length != 0)
                return true;
        return false;
    }

    private void CreateWheel()
    {
        // HideAndDontSave keeps the texture out of scene saves and unloads, so OnDestroy destroys
        // it explicitly.
        wheel = new Texture2D(256, 256, TextureFormat.RGBA32, false)
        {
            name = "DyeYourGear_ColorWheel", hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[256 * 256];
        // A centre of 127.5 maps pixel 0 to -1 and pixel 255 to +1, so the disc is symmetric
        // across the 256 pixels.
        float center = 127.5f;
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            float dx = (x - center) / center, dy = (y - center) / center;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // Inside the unit circle, the angle gives hue and the distance gives saturation at
            // full value, matching how Update and DrawWindow map hue and saturation to positions.
            // Pixels outside are fully transparent.
            pixels[y * 256 + x] = distance <= 1f
                ? Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(dy, dx) / (Mathf.PI * 2f), 1f), distance, 1f)
                : new Color32(0, 0, 0, 0);
        }
        wheel.SetPixels32(pixels);
        // Uploads without mipmaps and drops the CPU copy, making the texture no longer readable
        // from script.
        wheel.Apply(false, true);
    }
}
