/*
 * Checks how a packed dye shows on gear: worn textures for the local player and a peer, slot ints
 * on the player's ZDO, the Colorize mix, and ApplyObject on bare materials. Dyed textures are
 * named DYG_ plus the source texture's instance id and the packed colour, and the tests compare
 * against that name. Undyeing must give back the very same original texture objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class WornDyeTests
{
    static readonly Color Green = new Color(0f, 1f, 0f), Blue = new Color(0f, 0f, 1f);
    /// <summary>
    /// Searches inactive children too and returns the shared material, where the dyed texture is
    /// set.
    /// </summary>
    static Material Worn(Player who, string piece) => who.GetComponentsInChildren<Renderer>(true).First(r => r.name == piece).sharedMaterial;
    static Texture Body(Player who) => who.GetComponent<VisEquipment>().m_bodyModel.sharedMaterial.GetTexture("_ChestTex");
    /// <summary>
    /// The prefab's own main texture, which is both the source of a dyed copy and the texture
    /// restored on undye.
    /// </summary>
    static Texture2D Own(string prefab, string child) => (Texture2D)ObjectDB.instance.GetItemPrefab(prefab).transform.Find(child).GetComponent<Renderer>().sharedMaterial.GetTexture("_MainTex");

    [Fact]
    public void WornGearShowsTheDyeForPlayerAndPeerAndGetsItsOriginalsBack()
    {
        using var host = new Host();
        // Kept to check that unequipping gives back these exact body textures.
        Texture playerChest = Body(host.Player), peerChest = Body(host.World.Peer);
        // The tunic is second in the list; the wheel's right edge is red.
        host.Run("wait 1", "equip Leather tunic", "craft Dye Bottle", "use Dye Bottle", "wait 0.3", "key RightArrow", "click 1160 392", "click 815 760", "frame");
        // Packed 0 means undyed, so a non-zero pack shows the red from the wheel was applied.
        int packed = DyeData.Pack(host.Item("Leather tunic"));
        Assert.NotEqual(0, packed);
        var own = Own("ArmorLeatherChest", "attach_skin");
        // The worn body takes its chest texture from the armour material, so that texture is the
        // source of the dyed body texture.
        var armour = host.World.Db.GetItemPrefab("ArmorLeatherChest").GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial.GetTexture("_ChestTex");
        foreach (var who in new[] { host.Player, host.World.Peer })
        {
            var piece = (Texture2D)Worn(who, "attach_skin(Clone)").GetTexture("_MainTex");
            Assert.Equal($"DYG_{own.GetInstanceID()}:{packed}", piece.name);
            // Compared as Color32 so that float rounding within one step of 255 does not fail the
            // match.
            Assert.Equal((Color32)DyeData.Colorize(own.GetPixel(0, 0), DyeData.Unpack(packed)), (Color32)piece.GetPixel(0, 0));
            Assert.Equal($"DYG_{armour.GetInstanceID()}:{packed}", Body(who).name);
        }
        // Nothing is redone while nothing changed: a texture set by hand stays.
        var marker = new Texture2D(1, 1);
        // Nothing changes over three frames, so the hand-set marker must survive.
        Worn(host.Player, "attach_skin(Clone)").SetTexture("_MainTex", marker);
        host.Run("frame 3");
        Assert.Same(marker, Worn(host.Player, "attach_skin(Clone)").GetTexture("_MainTex"));

        // Delete undyes the tunic with the window still open, and player and peer get the
        // originals back as the same objects.
        host.Run("key Delete", "frame");
        foreach (var who in new[] { host.Player, host.World.Peer })
        {
            Assert.Same(own, Worn(who, "attach_skin(Clone)").GetTexture("_MainTex"));
            Assert.Same(armour, Body(who));
        }
        // Unequipped while dyed, the body wears its own texture again.
        DyeData.Set(host.Item("Leather tunic"), new Color(1f, 0f, 0f));
        // Escape closes the window and equipping the worn tunic takes it off. The body then
        // returns to the textures captured at the start, though the tunic is still dyed.
        host.Run("key Escape", "equip Leather tunic", "frame");
        Assert.Same(playerChest, Body(host.Player));
        Assert.Same(peerChest, Body(host.World.Peer));

        // Swapping for gear of the same colour redoes it.
        host.Run("give Hammer");
        DyeData.Set(host.Item("Iron sword"), Green);
        DyeData.Set(host.Item("Hammer"), Green);
        // Sword and hammer pack to the same value, yet the hammer's texture is redone and named
        // after the hammer's own source.
        host.Run("equip Iron sword", "equip Hammer", "frame");
        Assert.Equal($"DYG_{Own("Hammer", "attach").GetInstanceID()}:{DyeData.Pack(Green)}", Worn(host.World.Peer, "attach(Clone)").GetTexture("_MainTex").name);
        Assert.Equal($"DYG_{Own("Hammer", "attach").GetInstanceID()}:{DyeData.Pack(Green)}", Worn(host.Player, "attach(Clone)").GetTexture("_MainTex").name);
    }

    [Fact]
    public void OwnerWritesPackedColoursPerSlotAndANonOwnerWritesNothing()
    {
        using var host = new Host();
        DyeData.Set(host.Item("Iron sword"), Color.black);
        // Black packs to 0x01000000: the top byte marks the item as dyed and the colour bytes are
        // zero, which keeps it apart from 0, undyed.
        host.Run("wait 1", "equip Iron sword", "equip Leather helmet");
        var zdo = host.Player.GetComponent<ZNetView>().GetZDO();
        // All ten slots are written, undyed ones as 0.
        Assert.Equal(new[] { "DYG.Chest", "DYG.Helmet", "DYG.Left", "DYG.LeftBack", "DYG.Legs", "DYG.Right", "DYG.RightBack", "DYG.Shoulder", "DYG.Trinket", "DYG.Utility" },
            zdo.GetInts().Select(p => p.Key).Where(k => k.StartsWith("DYG.")));
        Assert.Equal(0x01000000, zdo.GetInt("DYG.Right"));
        Assert.Equal(0, zdo.GetInt("DYG.Helmet"));
        // Sheathing moves the sword's value from Right to RightBack.
        host.Run("sheathe");
        Assert.Equal(0, zdo.GetInt("DYG.Right"));
        Assert.Equal(0x01000000, zdo.GetInt("DYG.RightBack"));
        // The helmet is first in the window's list: apply, then remove.
        host.Run("craft Dye Bottle", "use Dye Bottle", "wait 0.3", "click 1160 392", "click 815 760");
        Assert.NotEqual(0, zdo.GetInt("DYG.Helmet"));
        Assert.Equal(DyeData.Pack(host.Item("Leather helmet")), zdo.GetInt("DYG.Helmet"));
        host.Run("key Delete");
        Assert.Equal(0, zdo.GetInt("DYG.Helmet"));
        // The peer sees the same ZDO without owning it; its empty slots are not written.
        DyeNetwork.Sync(host.World.Peer);
        Assert.Equal(0x01000000, zdo.GetInt("DYG.RightBack"));
    }

    [Fact]
    public void ColorizeKeepsContrastAndUndyedOrMalformedPacksAsUndyed()
    {
        var dye = new Color(1f, 0.5f, 0.25f);
        // Each channel keeps the source's brightness order, and a grey source takes the dye's 0.5
        // green-to-red ratio. Alpha passes through unchanged.
        Color dark = DyeData.Colorize(new Color(0.2f, 0.2f, 0.2f, 0.4f), dye), light = DyeData.Colorize(new Color(0.8f, 0.8f, 0.8f, 1f), dye);
        Assert.True(dark.r < light.r && dark.g < light.g && dark.b < light.b);
        Assert.Equal(0.5f, light.g / light.r, 3);
        Assert.Equal(0.4f, dark.a);
        var item = new ItemDrop.ItemData();
        Assert.Equal(0, DyeData.Pack(item));
        // A string that is too short, one that is not hex, and one with a digit too many all read
        // as undyed: TryGet fails with white and Pack gives 0.
        foreach (var bad in new[] { "00FF", "GG0000", "00FF000" })
        {
            item.m_customData["DyeYourGear.Color"] = bad;
            Assert.False(DyeData.TryGet(item, out var colour));
            Assert.Equal(Color.white, colour);
            Assert.Equal(0, DyeData.Pack(item));
        }
    }

    [Fact]
    public void ATexturedMaterialsColourTurnsGreyAnUntexturedOneIsTintedAndBothComeBack()
    {
        var obj = new GameObject("piece");
        var colour = new Color(0.8f, 0.4f, 0.2f, 0.5f);
        var textured = new Material(Shader.Find("Standard"));
        textured.SetTexture("_MainTex", Texture2D.whiteTexture); textured.SetColor("_Color", colour);
        var plain = new Material(Shader.Find("Standard"));
        plain.SetColor("_Color", colour);
        var renderer = obj.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { textured, plain };
        // The textured material gets its tint greyed (grayscale of the colour, alpha kept) and a
        // DYG_ texture. The plain material is tinted by Colorize.
        DyeVisuals.ApplyObject(obj, DyeData.Pack(Blue));
        var worn = renderer.materials;
        Assert.Equal(new Color(colour.grayscale, colour.grayscale, colour.grayscale, 0.5f), worn[0].GetColor("_Color"));
        Assert.StartsWith("DYG_", worn[0].GetTexture("_MainTex").name);
        Assert.Equal(DyeData.Colorize(colour, Blue), worn[1].GetColor("_Color"));
        // Packed 0 restores colour and texture on those same material instances.
        DyeVisuals.ApplyObject(obj, 0);
        Assert.Equal(colour, worn[0].GetColor("_Color"));
        Assert.Same(Texture2D.whiteTexture, worn[0].GetTexture("_MainTex"));
        Assert.Equal(colour, worn[1].GetColor("_Color"));
        Object.Destroy(obj);
    }
}
