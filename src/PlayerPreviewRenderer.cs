/*
 * Renders an off-screen preview of one inventory item into a RenderTexture and draws it into an
 * IMGUI rect. Draw handles drag-to-rotate input and re-renders on Repaint when the packed colour,
 * the item or the yaw changes, and otherwise every 0.08 seconds. Helmets, chests, legs and
 * shoulders are shown on the player with unselected equipment hidden, and every other type is
 * shown as a copied mesh on its own. Each render moves its subject onto layer 31, disables other
 * renderers on that layer and turns fog off, then restores all of it in finally blocks. Ensure
 * creates the camera and texture lazily, and Dispose releases them along with the cached copies.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DyeYourGear {
internal sealed class PlayerPreviewRenderer {
  /// <summary>
  /// These are private VisEquipment transforms read by reflection. The hand mounts decide where a
  /// hand-item copy is parented, and the helmet mount is where an unequipped helmet copy goes.
  /// </summary>
  static readonly FieldInfo LeftHand = AccessTools.Field(typeof(VisEquipment), "m_leftHand");
  static readonly FieldInfo RightHand = AccessTools.Field(typeof(VisEquipment), "m_rightHand");
  static readonly FieldInfo HelmetMount = AccessTools.Field(typeof(VisEquipment), "m_helmet");
  /// <summary>
  /// This is the only layer the preview camera renders and the only layer that copied lights
  /// affect.
  /// </summary>
  const int PreviewLayer = 31;
  Camera camera;
  RenderTexture target;
  /// <summary>
  /// Unscaled time after which Draw re-renders even when nothing has changed.
  /// </summary>
  float nextRender;
  float previewYaw;
  float lastMouseX;
  bool dragging;
  bool rotationChanged;
  /// <summary>
  /// Packed colour of the last render. Dispose sets it to -1, a value Pack never returns, so the
  /// next Draw always renders.
  /// </summary>
  int lastColour;
  ItemDrop.ItemData lastItem;
  /// <summary>
  /// Preview copies of materials, kept index-aligned with weaponColours. ClearWeapon destroys them.
  /// </summary>
  readonly List<Material> weaponMaterials = new List<Material>();
  readonly List<Color> weaponColours = new List<Color>();
  /// <summary>
  /// Meshes baked from skinned renderers. They are destroyed together with the copy.
  /// </summary>
  readonly List<Mesh> previewMeshes = new List<Mesh>();
  GameObject weaponVisual;
  /// <summary>
  /// The item whose copy weaponVisual currently holds. Any other item forces a rebuild.
  /// </summary>
  ItemDrop.ItemData weaponItem;
  ItemDrop.ItemData wearableItem;
  /// <summary>
  /// Objects returned by VisEquipment.AttachArmor for wearableItem. They stay inactive except while
  /// a render is in progress.
  /// </summary>
  List<GameObject> wearablePreview;
  RuntimeAnimatorController cachedController;
  AnimationClip neutralIdleClip;
  internal bool IsDragging { get { return dragging; } }

  /// <summary>
  /// Tiny deltas are ignored so they do not trigger a render. Yaw wraps into the range 0 to 360, so
  /// 350 plus 20 gives 10.
  /// </summary>
  internal void Rotate(float degrees) {
    if (Mathf.Abs(degrees) < 0.001f) return;
    previewYaw = Mathf.Repeat(previewYaw + degrees, 360f);
    rotationChanged = true;
  }
  /// <summary>
  /// Any type that is not armour, utility or trinket counts as held in a hand.
  /// </summary>
  bool IsHandItem(ItemDrop.ItemData item) {
    var type = item.m_shared.m_itemType;
    return type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest
        && type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Shoulder
        && type != ItemDrop.ItemData.ItemType.Utility
        && type != ItemDrop.ItemData.ItemType.Trinket;
  }
  /// <summary>
  /// Gathers every renderer's materials while the copy still exists, then destroys the visual, the
  /// materials and the baked meshes. Each material is removed from AttachmentDyeMaterials before it
  /// is destroyed. weaponVisual and weaponItem end up null, so the next render rebuilds the copy.
  /// </summary>
  void ClearWeapon() {
    // The dye code reads renderer.materials, which instances the copies; those instances go too.
    if (weaponVisual) foreach (var renderer in weaponVisual.GetComponentsInChildren<Renderer>(true)) weaponMaterials.AddRange(renderer.sharedMaterials);
    if (weaponVisual) { weaponVisual.SetActive(false); UnityEngine.Object.Destroy(weaponVisual); }
    foreach (var material in weaponMaterials) {
      if (material) { AttachmentDyeMaterials.Forget(material); UnityEngine.Object.Destroy(material); }
    }
    foreach (var mesh in previewMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    previewMeshes.Clear();
    weaponMaterials.Clear(); weaponColours.Clear();
    weaponVisual = null; weaponItem = null;
  }
  /// <summary>
  /// Rebuilds the source hierarchy under parent, keeping only transforms, geometry, copied
  /// materials and lights; no other components are copied. A MeshFilter mesh takes priority, and a
  /// skinned mesh is baked into a static snapshot of its current pose. A node whose filter has a
  /// mesh but that has no MeshRenderer stays empty. Inactive children are skipped unless
  /// includeInactive is set, yet every clone is created active.
  /// </summary>
  void CopyWeaponMesh(Transform source, Transform parent, bool includeInactive = false) {
    var clone = new GameObject(source.name);
    clone.transform.SetParent(parent, false);
    clone.transform.localPosition = source.localPosition;
    clone.transform.localRotation = source.localRotation;
    clone.transform.localScale = source.localScale;
    var filter = source.GetComponent<MeshFilter>();
    var renderer = source.GetComponent<MeshRenderer>();
    var skinned = source.GetComponent<SkinnedMeshRenderer>();
    var mesh = filter ? filter.sharedMesh : null;
    Renderer meshOwner = renderer;
    if (!mesh && skinned && skinned.sharedMesh) {
      mesh = new Mesh(); skinned.BakeMesh(mesh); previewMeshes.Add(mesh); meshOwner = skinned;
    }
    if (mesh && meshOwner) {
      var cloneFilter = clone.AddComponent<MeshFilter>(); cloneFilter.sharedMesh = mesh;
      var materials = meshOwner.sharedMaterials;
      for (int i = 0; i < materials.Length; i++) if (materials[i]) {
        // Each shared material is copied so dyeing the preview never tints the live item; the copy
        // and its starting colour are recorded at the same index for ClearWeapon.
        materials[i] = new Material(materials[i]);
        weaponMaterials.Add(materials[i]);
        weaponColours.Add(materials[i].HasProperty("_Color") ? materials[i].color : Color.white);
      }
      var cloneRenderer = clone.AddComponent<MeshRenderer>(); cloneRenderer.sharedMaterials = materials;
    }
    var light = source.GetComponent<Light>();
    if (light) {
      var clonedLight = clone.AddComponent<Light>();
      clonedLight.type = light.type; clonedLight.color = light.color; clonedLight.intensity = light.intensity;
      clonedLight.range = light.range; clonedLight.spotAngle = light.spotAngle; clonedLight.shadows = light.shadows;
      // The copied light is limited to the preview layer, so it only lights preview objects.
      clonedLight.cullingMask = 1 << PreviewLayer;
    }
    for (int i = 0; i < source.childCount; i++) if (includeInactive || source.GetChild(i).gameObject.activeSelf) CopyWeaponMesh(source.GetChild(i), clone.transform, includeInactive);
  }
  /// <summary>
  /// packed is 0 for an undyed item. dirty means packed came from Draw's colour argument rather
  /// than the item's stored dye. Equipment hidden for the selected item is re-enabled in finally,
  /// even if rendering throws.
  /// </summary>
  void RenderSelected(Player player, ItemDrop.ItemData item, int packed, bool dirty) {
    if (!UsesCharacterPreview(item)) { RenderStandaloneItem(player, item, packed); return; }
    var equipment = player.GetComponent<VisEquipment>();
    if (!equipment) { RenderPlayer(player); return; }
    var hidden = PreviewEquipmentVisibility.HideUnselectedEquipment(equipment, item);
    try { RenderSelectedItem(player, equipment, item, packed, dirty); }
    finally {
      foreach (var renderer in hidden) if (renderer) renderer.enabled = true;
    }
  }

  /// <summary>
  /// Only these four types are drawn on the character; every other type takes the standalone path.
  /// </summary>
  static bool UsesCharacterPreview(ItemDrop.ItemData item) {
    var type = item.m_shared.m_itemType;
    return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest ||
           type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
  }
  /// <summary>
  /// The copy is rebuilt only when the item changes, and yaw resets to 0 for a new item. Its source
  /// is the first of the prefab's "attach" child, "model" child or root that has any mesh beneath
  /// it. Arrows with no such source fall back to the projectile prefab. If nothing is found, only
  /// the background is rendered.
  /// </summary>
  void RenderStandaloneItem(Player player, ItemDrop.ItemData item, int packed) {
    if (!weaponVisual || weaponItem != item) {
      ClearWeapon();
      Transform source = null;
      if (item.m_dropPrefab) foreach (string name in new[] { "attach", "model", "" }) {
        var candidate = name.Length == 0 ? item.m_dropPrefab.transform : item.m_dropPrefab.transform.Find(name);
        if (candidate && (candidate.GetComponentsInChildren<MeshFilter>(true).Length > 0 ||
            candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)) { source = candidate; break; }
      }
      if (!source && DyeYourGearPlugin.IsArrow(item) && item.m_shared.m_attack != null &&
          item.m_shared.m_attack.m_attackProjectile)
        source = item.m_shared.m_attack.m_attackProjectile.transform;
      if (source) {
        weaponVisual = new GameObject("DYG_StandaloneItemPreview");
        weaponVisual.SetActive(false);
        CopyWeaponMesh(source, weaponVisual.transform, true);
        // This runs for every standalone item, not only ammunition, so each one is stood along its
        // longest axis and scaled to 0.95 units.
        FitAmmunition(weaponVisual.transform.GetChild(0));
        previewYaw = 0f;
        weaponItem = item;
      }
    }
    // The focus point is 1000 units above the player. The camera sits 4 units from the item, and
    // its far clip is 20.
    var focus = player.transform.position + Vector3.up * 1000f;
    bool fog = RenderSettings.fog;
    var hidden = new List<Renderer>();
    try {
      // RenderTexture previews render the normal scene. Temporarily suppress
      // other player-preview visuals so only the selected mesh remains visible.
      foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
        if (renderer && renderer.enabled && renderer.gameObject.layer == PreviewLayer) {
          hidden.Add(renderer); renderer.enabled = false;
        }
      RenderSettings.fog = false;
      if (weaponVisual) {
        weaponVisual.transform.position = focus;
        weaponVisual.transform.rotation = Quaternion.Euler(0f, -previewYaw, 0f);
        DyeVisuals.ApplyObject(weaponVisual, packed, true);
        // Layers are set on every render because newly created clone nodes start on the default
        // layer.
        foreach (var transform in weaponVisual.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = PreviewLayer;
        weaponVisual.SetActive(true);
        var bounds = new Bounds(focus, Vector3.zero);
        bool first = false;
        // Only active MeshRenderers are returned here, which is why the visual is activated first.
        foreach (var renderer in weaponVisual.GetComponentsInChildren<MeshRenderer>()) {
          if (!first) { bounds = renderer.bounds; first = true; }
          else bounds.Encapsulate(renderer.bounds);
        }
        var itemFocus = first ? bounds.center : focus;
        // The size fits the larger of the half-height and the half-width divided by aspect, plus
        // 12 percent. For example, extents x 0.3 and y 0.2 with aspect 680/1180 give 0.3/0.576 ≈
        // 0.52, and times 1.12 that is about 0.58.
        camera.orthographicSize = Mathf.Max(0.05f, Mathf.Max(bounds.extents.y, bounds.extents.x / camera.aspect) * 1.12f);
        camera.transform.position = itemFocus + Vector3.forward * 4f;
        camera.transform.LookAt(itemFocus, Vector3.up);
      } else camera.transform.position = focus;
      camera.Render();
    }
    finally {
      // Deactivating the copy keeps it hidden between renders.
      if (weaponVisual) weaponVisual.SetActive(false);
      RenderSettings.fog = fog;
      foreach (var renderer in hidden) if (renderer) renderer.enabled = true;
    }
  }
  /// <summary>
  /// Unequipped utility and trinket items go through AttachArmor, and an unequipped helmet is
  /// copied onto the head mount. Other armour renders on the player, going through
  /// DyeVisuals.RenderPreview when dirty. Hand items are copied onto a hand mount.
  /// </summary>
  void RenderSelectedItem(Player player, VisEquipment equipment, ItemDrop.ItemData item, int packed, bool dirty) {
    if (!item.m_equipped && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)) { RenderWearableAttachment(player, equipment, item, packed); return; }
    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet && !item.m_equipped) {
      var head = HelmetMount.GetValue(equipment) as Transform;
      if (!head || !item.m_dropPrefab) { RenderPlayer(player); return; }
      RenderPreviewAttachment(player, equipment, item, head, packed); return;
    }
    if (!IsHandItem(item)) {
      if (dirty) DyeVisuals.RenderPreview(player, item, packed, () => RenderPlayer(player));
      else RenderPlayer(player);
      return;
    }
    if (!item.m_dropPrefab) { RenderPlayer(player); return; }
    bool shield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    // Shields, bows and TwoHandedWeaponLeft attach to the left hand; every other hand item
    // attaches to the right.
    var mount = (shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ? LeftHand : RightHand).GetValue(equipment) as Transform;
    if (!mount) { RenderPlayer(player); return; }
    RenderPreviewAttachment(player, equipment, item, mount, packed);
  }
  void RenderPreviewAttachment(Player player, VisEquipment equipment, ItemDrop.ItemData item, Transform mount, int packed) {
    // The copy is parented to the mount, so it follows the sampled pose. Arrows whose "attach" is
    // missing or has no meshes use the projectile if it has meshes, and otherwise the whole drop
    // prefab; they also copy inactive children. An "equipoffset" child on the prefab overrides the
    // zeroed model placement.
    if (!weaponVisual || weaponItem != item) {
      ClearWeapon();
      var attach = item.m_dropPrefab.transform.Find("attach");
      if (DyeYourGearPlugin.IsArrow(item) && (!attach || attach.GetComponentsInChildren<MeshFilter>(true).Length == 0)) {
        var projectile = item.m_shared.m_attack == null ? null : item.m_shared.m_attack.m_attackProjectile;
        attach = projectile && projectile.GetComponentsInChildren<MeshFilter>(true).Length > 0
          ? projectile.transform : item.m_dropPrefab.transform;
      }
      // Returning here leaves weaponVisual null, so the next render tries again.
      if (!attach) { RenderPlayer(player); return; }
      weaponVisual = new GameObject("DYG_PreviewOnlyWeapon");
      weaponVisual.SetActive(false);
      weaponVisual.transform.SetParent(mount, false);
      CopyWeaponMesh(attach, weaponVisual.transform, DyeYourGearPlugin.IsArrow(item));
      var model = weaponVisual.transform.GetChild(0);
      model.localPosition = Vector3.zero; model.localRotation = Quaternion.identity;
      var equip = item.m_dropPrefab.transform.Find("equipoffset");
      if (equip) { model.localPosition = equip.localPosition; model.localRotation = equip.localRotation; }
      if (DyeYourGearPlugin.IsArrow(item)) FitAmmunition(model);
      weaponItem = item;
    }
    // Dye is reapplied on every render, so colour changes show without rebuilding the copy.
    DyeVisuals.ApplyObject(weaponVisual, packed, true);
    var sheathed = new List<Renderer>();
    try {
      // Render only the selected attachment, without changing save state or destroying the live sheath.
      foreach (var field in new[] { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" }) {
        // Each field is looked up by reflection on every render. A null or destroyed instance is
        // skipped.
        var live = AccessTools.Field(typeof(VisEquipment), field).GetValue(equipment) as GameObject;
        if (!live) continue;
        foreach (var renderer in live.GetComponentsInChildren<Renderer>()) if (renderer.enabled) { sheathed.Add(renderer); renderer.enabled = false; }
      }
      weaponVisual.SetActive(true);
      RenderPlayer(player);
    } finally {
      weaponVisual.SetActive(false);
      foreach (var renderer in sheathed) if (renderer) renderer.enabled = true;
    }
  }
  /// <summary>
  /// Stands a mesh hierarchy upright in its parent, scales it so its longest side is 0.95 units,
  /// and centres it at (0, 0.22, 0).
  /// </summary>
  static void FitAmmunition(Transform visual) {
    // Measure the local bounds of every mesh corner beneath the visual.
    Bounds bounds = default; bool any = false;
    foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true)) {
      if (!filter.sharedMesh) continue;
      var local = filter.sharedMesh.bounds;
      for (int x = -1; x <= 1; x += 2)
        for (int y = -1; y <= 1; y += 2)
          for (int z = -1; z <= 1; z += 2) {
            // Corners are measured in the visual's own local space, so its current rotation and
            // scale do not affect them and repeated calls give the same fit.
            Vector3 corner = visual.InverseTransformPoint(filter.transform.TransformPoint(
              local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
            if (!any) { bounds = new Bounds(corner, Vector3.zero); any = true; } else bounds.Encapsulate(corner);
          }
    }
    if (!any) return;
    Vector3 size = bounds.size;
    float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
    if (longest < 0.001f) return;
    // The longest side becomes the shaft, with ties favouring x and then y. The thinner of the
    // other two sides becomes the depth.
    Vector3 shaft = size.x >= size.y && size.x >= size.z ? Vector3.right
      : size.y >= size.z ? Vector3.up : Vector3.forward;
    Vector3 depth;
    if (shaft == Vector3.right) depth = size.z <= size.y ? Vector3.forward : Vector3.up;
    else if (shaft == Vector3.up) depth = size.z <= size.x ? Vector3.forward : Vector3.right;
    else depth = size.x <= size.y ? Vector3.right : Vector3.up;
    // Uniform scale keeps the measured longest side at 0.95 units
    // instead of stretching each component independently.
    visual.localRotation = Quaternion.Inverse(Quaternion.LookRotation(depth, shaft));
    // The rotation above maps the depth axis to local z and the shaft to local y, so the shaft
    // stands vertical. A 1.9-unit shaft gets a scale of 0.5.
    visual.localScale = Vector3.one * (0.95f / longest);
    // This places the measured centre, once rotated and scaled, at (0, 0.22, 0) in the parent.
    visual.localPosition = new Vector3(0f, 0.22f, 0f) - visual.localRotation * Vector3.Scale(bounds.center, visual.localScale);
  }
  /// <summary>
  /// Calls VisEquipment's private AttachArmor with the prefab name's stable hash, the variant and
  /// 0, and caches the returned objects per item. They are shown and dyed only for the render and
  /// hidden again in finally. If the result is not a list, only the player is rendered.
  /// </summary>
  void RenderWearableAttachment(Player player, VisEquipment equipment, ItemDrop.ItemData item, int packed) {
    var attach = AccessTools.Method(typeof(VisEquipment), "AttachArmor");
    try {
      if (wearableItem != item) {
        ClearWearable();
        wearablePreview = attach.Invoke(equipment, new object[] { item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, 0 }) as List<GameObject>;
        wearableItem = item;
      }
      if (wearablePreview != null)
        foreach (var obj in wearablePreview) if (obj) { obj.SetActive(true); DyeVisuals.ApplyObject(obj, packed, true); }
      RenderPlayer(player);
    } finally {
      if (wearablePreview != null)
        foreach (var obj in wearablePreview) if (obj) obj.SetActive(false);
    }
  }
  /// <summary>
  /// Destroys the attached objects and forgets the item, so the next wearable is attached afresh.
  /// </summary>
  void ClearWearable() {
    if (wearablePreview != null)
      foreach (var obj in wearablePreview) if (obj) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
    wearablePreview = null; wearableItem = null;
  }
  /// <summary>
  /// Dragging starts only on a left press inside rect while no other control is hot. Each dragged
  /// pixel turns the preview 0.65 degrees, so 40 pixels give 26 degrees. Rendering happens only on
  /// Repaint, while the texture is drawn on every call, so a skipped render shows the previous
  /// frame.
  /// </summary>
  internal void Draw(Rect rect, Player player, ItemDrop.ItemData item, Color colour, bool dirty) {
    Ensure();
    var e = Event.current;
    if (e.type == EventType.MouseDown && e.button == 0 && GUIUtility.hotControl == 0 && rect.Contains(e.mousePosition)) {
      dragging = true; lastMouseX = e.mousePosition.x; e.Use();
    } else if (e.type == EventType.MouseDrag && dragging) {
      var delta = e.mousePosition.x - lastMouseX; lastMouseX = e.mousePosition.x;
      Rotate(delta * 0.65f); e.Use();
    } else if (e.type == EventType.MouseUp && dragging) { dragging = false; e.Use(); }
    int packed = dirty ? DyeData.Pack(colour) : DyeData.Pack(item);
    bool selectionChanged = packed != lastColour || item != lastItem || rotationChanged;
    if (e.type == EventType.Repaint && player && (selectionChanged || Time.unscaledTime >= nextRender)) {
      lastColour = packed;
      lastItem = item;
      rotationChanged = false;
      nextRender = Time.unscaledTime + 0.08f;
      RenderSelected(player, item, packed, dirty);
    }
    if (target) GUI.DrawTexture(rect, target, ScaleMode.ScaleToFit, false);
  }
  /// <summary>
  /// Rebuilds everything when the camera or texture is gone or the texture has lost its contents,
  /// calling Dispose first to release what remains. The camera stays disabled and renders only
  /// through explicit Render calls.
  /// </summary>
  void Ensure() {
    if (camera && target && target.IsCreated()) return;
    Dispose();
    var go = new GameObject("DyeYourGear_PlayerPreview"); go.hideFlags = HideFlags.HideAndDontSave;
    UnityEngine.Object.DontDestroyOnLoad(go);
    camera = go.AddComponent<Camera>(); camera.enabled = false;
    camera.clearFlags = CameraClearFlags.SolidColor;
    camera.backgroundColor = new Color(0.32f, 0.34f, 0.36f, 1f);
    // This aspect matches the 680 by 1180 texture created below.
    camera.orthographic = true; camera.aspect = 680f / 1180f;
    camera.useOcclusionCulling = false;
    camera.nearClipPlane = 0.05f; camera.farClipPlane = 20f;
    // Only PreviewLayer's bit is set, so the camera sees nothing else.
    camera.cullingMask = 1 << PreviewLayer;
    target = new RenderTexture(680, 1180, 24, RenderTextureFormat.ARGB32);
    target.name = "DyeYourGear_PlayerPreview"; target.hideFlags = HideFlags.HideAndDontSave;
    target.Create(); camera.targetTexture = target;
  }
  /// <summary>
  /// The result is cached per controller, including a null result. An exact "idle" or "player_idle"
  /// wins at once; otherwise the first clip containing "idle" without an excluded word is kept.
  /// With clips "idle_alert", "idle_relaxed" and "idle", the result is "idle".
  /// </summary>
  AnimationClip FindNeutralIdle(Animator animator) {
    var controller = animator ? animator.runtimeAnimatorController : null;
    if (controller == cachedController) return neutralIdleClip;
    cachedController = controller; neutralIdleClip = null;
    if (!controller) return null;
    // Sample the authored neutral pose, not a runtime parameter or movement state.
    foreach (var clip in controller.animationClips) {
      if (!clip) continue;
      string name = clip.name.ToLowerInvariant();
      if (name == "idle" || name == "player_idle") { neutralIdleClip = clip; break; }
      if (neutralIdleClip == null && name.Contains("idle") && !name.Contains("alert") &&
          !name.Contains("crouch") && !name.Contains("sneak") && !name.Contains("swim") &&
          !name.Contains("sit") && !name.Contains("attack")) neutralIdleClip = clip;
    }
    return neutralIdleClip;
  }
  /// <summary>
  /// Every transform, including inactive ones, is recorded before the idle clip is sampled at time
  /// 0. All of them are written back in finally, so the character keeps its pose, and destroyed
  /// transforms are skipped.
  /// </summary>
  void RenderPlayer(Player player) {
    // Preserve the transforms while applying a temporary neutral pose to this off-screen character.
    var transforms = player.GetComponentsInChildren<Transform>(true);
    var localPositions = new Vector3[transforms.Length];
    var localRotations = new Quaternion[transforms.Length];
    var localScales = new Vector3[transforms.Length];
    for (int i = 0; i < transforms.Length; i++) {
      localPositions[i] = transforms[i].localPosition;
      localRotations[i] = transforms[i].localRotation;
      localScales[i] = transforms[i].localScale;
    }
    try {
      var animator = player.GetComponentInChildren<Animator>();
      var idle = FindNeutralIdle(animator);
      if (idle) idle.SampleAnimation(player.gameObject, 0f);
      RenderPlayerPose(player);
    }
    finally {
      for (int i = 0; i < transforms.Length; i++) if (transforms[i]) {
        transforms[i].localPosition = localPositions[i];
        transforms[i].localRotation = localRotations[i];
        transforms[i].localScale = localScales[i];
      }
    }
  }
  /// <summary>
  /// Only enabled, active mesh and skinned renderers are framed and moved to the preview layer.
  /// Each object's original layer is recorded once and restored in finally, along with fog and the
  /// hidden renderers. If no renderer qualifies, nothing renders and the previous frame stays.
  /// </summary>
  void RenderPlayerPose(Player player) {
    var renderers = player.GetComponentsInChildren<Renderer>(true);
    if (renderers == null || renderers.Length == 0) return;
    var bounds = new Bounds(player.transform.position + Vector3.up, Vector3.one);
    bool hasBounds = false;
    var originalLayers = new Dictionary<GameObject, int>();
    foreach (var renderer in renderers) {
      if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
          (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))) continue;
      if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
      else bounds.Encapsulate(renderer.bounds);
      if (!originalLayers.ContainsKey(renderer.gameObject)) originalLayers.Add(renderer.gameObject, renderer.gameObject.layer);
      renderer.gameObject.layer = PreviewLayer;
    }
    if (!hasBounds) return;
    var previousHidden = new List<Renderer>();
    bool previousFog = RenderSettings.fog;
    try {
      // World renderers also use this private layer; hide them only while this camera renders.
      foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>()) {
        if (!renderer || !renderer.enabled || renderer.gameObject.layer != PreviewLayer || originalLayers.ContainsKey(renderer.gameObject)) continue;
        previousHidden.Add(renderer); renderer.enabled = false;
      }
      RenderSettings.fog = false;
      // Height is at least 1.8, so the orthographic half-size is at least 0.954 and a short
      // subject is not zoomed in.
      float height = Mathf.Max(1.8f, bounds.size.y);
      // Keep the orthographic frame stable and centre the actual avatar center.
      var itemFocus = bounds.center;
      var cameraDirection = Quaternion.Euler(0f, previewYaw, 0f) * player.transform.forward;
      // Use the rendered avatar's own recalculated bounds, not Valheim's root radius.
      camera.orthographicSize = height * 0.53f;
      // The camera looks along the player's forward direction turned by yaw. It stands back by the
      // bounds' half-diagonal plus 4 units, which keeps it outside the bounds.
      camera.transform.position = itemFocus + cameraDirection * (bounds.extents.magnitude + 4f);
      camera.transform.LookAt(itemFocus, Vector3.up);
      camera.Render();
    }
    finally {
      RenderSettings.fog = previousFog;
      foreach (var renderer in previousHidden) if (renderer) renderer.enabled = true;
      foreach (var pair in originalLayers) if (pair.Key) pair.Key.layer = pair.Value;
    }
  }
  /// <summary>
  /// This can run more than once, because each release checks for null. Setting lastColour to -1
  /// and rotationChanged to true makes the next Draw render after Ensure rebuilds.
  /// </summary>
  internal void Dispose() {
    ClearWearable(); ClearWeapon();
    if (camera) UnityEngine.Object.Destroy(camera.gameObject);
    if (target) { target.Release(); UnityEngine.Object.Destroy(target); }
    camera = null; target = null; cachedController = null; neutralIdleClip = null; nextRender = 0f; lastItem = null; lastColour = -1; dragging = false; rotationChanged = true;
  }
}
}
