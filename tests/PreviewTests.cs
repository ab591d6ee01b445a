/*
 * Checks the dye window's preview renderer: what it draws for worn armour, held items and
 * ammunition, and how dragging and the trigger turn it. It also covers how ammunition is scaled
 * and turned towards the camera, which idle clip is chosen, and that a failed render restores the
 * character's renderers. Private members are reached by reflection. Camera.lastDrawn records each
 * render's renderers as parent/name paths.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DyeYourGear.Tests;

public class PreviewTests
{
    /// <summary>
    /// Unwraps TargetInvocationException so the asserts see the renderer's own exception type.
    /// </summary>
    static object? Call(object? target, string name, params object?[] args)
    {
        try { return typeof(PlayerPreviewRenderer).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }
    static string[] Paths() => Camera.lastDrawn.Select(d => d.path).ToArray();
    static string Tex(Material m, string property = "_MainTex") => m.GetTexture(property).name;
    /// <summary>
    /// Includes inactive renderers, so hidden hand items are checked too.
    /// </summary>
    static Renderer[] All(Host host) => host.Player.GetComponentsInChildren<Renderer>(true);
    /// <summary>
    /// Uses the same parent/name path as Paths and fails unless exactly one renderer matches.
    /// </summary>
    static Renderer Live(Host host, string path) => All(host).Single(r => r.transform.parent.name + "/" + r.name == path);
    static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 1e-3f, $"{got}");

    [Fact]
    public void PreviewDrawsArmourOnCharacterOtherItemsAsCopiesTurnsAndDisposes()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle", "give HelmetLeather", "equip HelmetLeather", "equip ArmorLeatherChest", "equip SwordIron",
            "use Dye Bottle", "wait 0.3", "click 417 323", "click 1150 392");
        // Unsaved red on the tunic: the character without hand items, tinted for the render only.
        Assert.Equal(new[] { "Player/body", "Player/Head/attach(Clone)", "Player/attach_skin(Clone)" }, Paths());
        // Index 2 is the tunic copy and index 0 the body, whose chest texture slot carries the
        // tint.
        Assert.StartsWith("DYG_Preview", Tex(Camera.lastDrawn[2].materials[0]));
        Assert.StartsWith("DYG_Preview", Tex(Camera.lastDrawn[0].materials[0], "_ChestTex"));
        // The live tunic still wears its own texture, so the tint existed only for the render.
        Assert.Equal("ArmorLeatherChest", Tex(Live(host, "Player/attach_skin(Clone)").sharedMaterial));
        // Dragging right brings the front round to the right, on the character as on a copy.
        var preview = Host.Field<PlayerPreviewRenderer>(DyeYourGearPlugin.Instance!, "playerPreview");
        var camera = Host.Field<Camera>(preview, "camera");
        // Projects a world direction onto the camera's right axis, where a positive value means it
        // points to the camera's right.
        float Right(Vector3 front) => camera.transform.InverseTransformPoint(camera.transform.position + front).x;
        host.Run("mouse down 1400 500", "mouse drag 1430 500", "mouse up 1430 500");
        Assert.True(Right(host.Player.transform.forward) > 0f);
        // The spare helmet: a copy at the head mount in place of the worn one.
        host.Run("click 625 427");
        // Hand items are hidden, and the worn helmet gives way to a copy under a preview-only
        // mount at the head.
        Assert.Equal(new[] { "Player/body", "Player/attach_skin(Clone)", "Player/Head/DYG_PreviewOnlyWeapon/attach" }, Paths());
        // The sword: only a tinted copy, staged above the player, framed; the live sword keeps its colours.
        host.Run("click 625 323", "click 1150 392");
        Assert.Equal(new[] { "DYG_StandaloneItemPreview/attach" }, Paths());
        Assert.StartsWith("DYG_Preview", Tex(Camera.lastDrawn[0].materials[0]));
        Assert.Equal("SwordIron", Tex(Live(host, "RightHand/attach(Clone)").sharedMaterial));
        float Yaw() => Host.Field<float>(preview, "previewYaw");
        // The sword is framed orthographically at 0.475 × 1.12, with the camera at height 1000.22
        // and 4 along z.
        Assert.Equal(0.475f * 1.12f, camera.orthographicSize, 3);
        Near(new Vector3(0f, 1000.22f, 4f), camera.transform.position);
        // The fire arrow has no model: its projectile's.
        var drew = Host.Field<GameObject>(preview, "weaponVisual").GetComponentInChildren<Renderer>(true).sharedMaterial;
        host.Run("click 521 427", "mouse down 1400 500");
        // Selecting the fire arrow destroyed the sword copy, and a destroyed Unity object tests
        // false.
        Assert.False(drew);
        Assert.Equal(new[] { "DYG_StandaloneItemPreview/projectile_arrow/model" }, Paths());
        // A drag turns 0.65 degrees a pixel; within 0.08 s only a turn redraws.
        var last = Camera.lastDrawn; host.Run("mouse drag 1500 500");
        Assert.NotSame(last, Camera.lastDrawn);
        last = Camera.lastDrawn; host.Run("mouse up 1500 500", "frame");
        // A drag from 1400 to 1500 is 100 pixels × 0.65 = 65 degrees.
        Assert.Equal(65f, Yaw(), 3);
        Assert.True(Right(Host.Field<GameObject>(preview, "weaponVisual").transform.forward) > 0f);
        // The mouse-up frame brings no turn and falls within 0.08 s, so the last render stands.
        Assert.Same(last, Camera.lastDrawn);
        host.Run("trigger right 1", "trigger right 0");
        // Full right trigger for one frame adds 105 degrees a second over a 1/60 s frame.
        Assert.Equal(65f + 105f / 60f, Yaw(), 3);
        Assert.NotSame(last, Camera.lastDrawn);
        last = Camera.lastDrawn; host.Run("wait 0.1");
        // After 0.1 s, past the 0.08 s interval, the preview redraws even without a turn.
        Assert.NotSame(last, Camera.lastDrawn);
        var copy = Host.Field<GameObject>(preview, "weaponVisual"); var texture = Host.Field<RenderTexture>(preview, "target");
        host.Run("key Escape");
        // Closing the window destroys the camera, its object, the render texture and the copy, and
        // each destroyed object tests false.
        Assert.False(camera || camera.gameObject || texture || copy);
    }

    [Fact]
    public void FitAmmunitionScalesLongestSideAndTurnsThinnestSideToCamera()
    {
        // Builds a visual with one child model of the given mesh bounds, fits it, and returns the
        // visual's transform, whose scale, rotation and position hold the result.
        Transform Fit(Vector3 size, Vector3 centre = default, float turn = 0f)
        {
            var visual = new GameObject("visual").transform; var model = new GameObject("model");
            model.transform.SetParent(visual, false); model.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(centre, size) };
            Call(null, "FitAmmunition", visual); Object.Destroy(visual.gameObject);
            return visual;
        }
        // Along z, x wins the tie for depth; 0.95 long, its middle 0.22 above the origin.
        var arrow = Fit(new Vector3(0.05f, 0.05f, 0.8f), new Vector3(0f, 0f, 0.1f));
        // The longest side, 0.8, is scaled to 0.95.
        Near(Vector3.one * (0.95f / 0.8f), arrow.localScale);
        // The shaft axis z is turned to point up, and x, the depth axis, is turned along z.
        Near(Vector3.up, arrow.localRotation * Vector3.forward);
        Near(Vector3.forward, arrow.localRotation * Vector3.right);
        // The bounds centre, 0.1 along z, scales to about 0.119, so the visual itself is placed
        // about 0.101 up.
        Near(new Vector3(0f, 0.22f, 0f), arrow.localPosition + arrow.localRotation * (new Vector3(0f, 0f, 0.1f) * (0.95f / 0.8f)));
        // A turned child is measured through its own transform: along x.
        Near(Vector3.up, Fit(new Vector3(0.05f, 0.1f, 0.8f), default, 90f).localRotation * Vector3.right);
        // x wins the x-y tie for the shaft; the thinner other side is the depth.
        Near(Vector3.up, Fit(new Vector3(1f, 1f, 0.5f)).localRotation * Vector3.right);
        // With x longest, y at 0.1 is thinner than z at 0.2, so y becomes the depth axis and turns
        // to forward.
        Near(Vector3.forward, Fit(new Vector3(1f, 0.1f, 0.2f)).localRotation * Vector3.up);
        // A model with no size is left as it is.
        Near(Vector3.one, Fit(Vector3.zero).localScale);
    }

    [Fact]
    public void NeutralIdleIsTheExactIdleElseTheFirstPlainIdle()
    {
        var preview = new PlayerPreviewRenderer();
        var animator = new GameObject("animated").AddComponent<Animator>();
        string? Idle(params string[] names)
        {
            // Each call sets a new controller, so no earlier result is reused.
            animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = names.Select(n => new AnimationClip { name = n }).ToArray() };
            return ((AnimationClip?)Call(preview, "FindNeutralIdle", animator))?.name;
        }
        // Player_Idle is taken even when other idle clips come before it.
        Assert.Equal("Player_Idle", Idle("Idle_Combat", "Player_Idle", "idle"));
        // Without Player_Idle, clips naming alert, crouch, sneak, swim, sit or attack are passed
        // over. The first remaining idle in order is taken, so Idle_Combat beats idle2.
        Assert.Equal("Idle_Combat", Idle("Idle_Alert", "Crouch_Idle", "Sneak_idle", "Swim_Idle", "Sit_Idle", "Attack_idle", "Idle_Combat", "idle2"));
        // When no clip qualifies, the result is null.
        Assert.Null(Idle("Run", "Alert_idle"));
        // Searched again only for another controller.
        animator.runtimeAnimatorController.animationClips = new[] { new AnimationClip { name = "Idle" } };
        Assert.Null(Call(preview, "FindNeutralIdle", animator));
        // A null animator yields null rather than throwing.
        Assert.Null(Call(preview, "FindNeutralIdle", new object?[] { null }));
        Object.Destroy(animator.gameObject);
    }

    [Fact]
    public void RenderersHiddenForARenderAreShownAgainWhenItThrows()
    {
        using var host = new Host();
        host.Run("give HelmetLeather", "equip HelmetLeather", "equip ArmorLeatherChest", "equip SwordIron", "equip ShieldWood", "sheathe", "frame");
        // Never drawn with, it has no camera: each render throws.
        var preview = new PlayerPreviewRenderer();
        var stray = host.World.Peer.GetComponentInChildren<SkinnedMeshRenderer>();
        // A renderer on the peer, moved to layer 31, must still be enabled after each failed
        // render.
        stray.gameObject.layer = 31;
        // Three selections, one of them marked dirty, each make the render fail partway.
        foreach (var (item, dirty) in new[] { (host.Player.GetInventory().GetAllItems().Last(), false), (host.Item("ArmorLeatherChest"), true), (host.Item("SwordIron"), false) })
        {
            Assert.Throws<NullReferenceException>(() => Call(preview, "RenderSelected", host.Player, item, 0x01FF0000, dirty));
            // After each failure, every player renderer is enabled and on layer 0. Only renderers
            // named attach are inactive in the hierarchy.
            Assert.All(All(host), r => Assert.True(r.enabled && r.gameObject.layer == 0 && r.gameObject.activeInHierarchy != (r.name == "attach")));
            Assert.True(stray.enabled);
        }
        // Both the live armour and the body's chest slot keep the tunic's own textures, so no
        // preview tint was left behind.
        Assert.Equal("ArmorLeatherChest", Tex(Live(host, "Player/attach_skin(Clone)").sharedMaterial));
        Assert.Equal("LeatherChestTex", Tex(Live(host, "Player/body").sharedMaterial, "_ChestTex"));
        // The weapon copy exists but is left inactive.
        Assert.False(Host.Field<GameObject>(preview, "weaponVisual").activeSelf);
    }
}
