/*
 * Drives a Host through scripted input lines (clicks at the screen points below, keys, pad
 * buttons, stick values, waits) and checks the dye window by reading the plugin's fields by name.
 * Each test makes its own Host and disposes it. Opened gives a host with a crafted bottle already
 * in use and the window open. Selection tests trace cell indices on the gear grid. Colour tests
 * trace hue, saturation and value against the wheel and slider geometry. The rest check applying,
 * removing and every way of closing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

// Screen points: the 1450x820 window sits at (235,130); gear cells at (265+104c, 275+104r) 96x96; wheel centre
// (990,392) radius 180; slider x 900..1170 at y 613; Apply (800,760), Remove (1000,760), Close/Cancel (1190,760).
public class WindowTests
{
    static DyeYourGearPlugin P => DyeYourGearPlugin.Instance!;
    /// <summary>
    /// Reads a plugin field by its name, so renaming selected, hue, saturation, value,
    /// favouritesMode or previewDirty breaks these tests.
    /// </summary>
    static T F<T>(string name) => Host.Field<T>(P, name);
    /// <summary>
    /// Index of the highlighted gear cell.
    /// </summary>
    static int Sel => F<int>("selected");

    static Host Opened()
    {
        var host = new Host();
        // The 0.3 s wait outlasts the first quarter second after opening, during which Enter does
        // not apply, so later lines take effect.
        host.Run("wait 1", "craft Dye Bottle", "use Dye Bottle", "wait 0.3");
        return host;
    }

    [Fact]
    public void BottleOpensWindowListingOnlyDyeableGear()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle");
        Assert.Equal((false, CursorLockMode.Locked), (Cursor.visible, Cursor.lockState));
        host.Run("equip Dye Bottle", "frame");
        Assert.True(host.World.WindowOpen);
        Assert.Equal((true, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
        var icons = GUI.drawn.Where(d => d.kind == "texture" && d.text.EndsWith("_icon")).Select(d => d.text);
        // Seven dyeable pieces in inventory order, with the bottle left out. The grid lays them
        // out as 0-3 then 4-6, which the selection traces below rely on.
        Assert.Equal(new[] { "HelmetLeather_icon", "ArmorLeatherChest_icon", "CapeDeerHide_icon", "SwordIron_icon", "ShieldWood_icon", "ArrowWood_icon", "ArrowFire_icon" }, icons);
        // Using it from the inventory: the inventory is hidden and an equipped bottle taken off first.
        host.Run("key Escape", "key Tab");
        Assert.False(host.World.WindowOpen);
        Assert.True(InventoryGui.IsVisible());
        var bottle = host.Item("Dye Bottle");
        // Equipping the bottle first lets the test check that using it takes it off.
        host.Player.EquipItem(bottle);
        host.Run("use Dye Bottle", "frame");
        Assert.True(host.World.WindowOpen);
        Assert.False(InventoryGui.IsVisible());
        Assert.False(bottle.m_equipped);
        Assert.True(Host.Drawn("Leather helmet"));
        // With no gear left it says so.
        host.Run("key Escape");
        // ToList copies the matches before RemoveItem changes the inventory being enumerated.
        foreach (var item in host.Player.GetInventory().GetAllItems().Where(DyeYourGearPlugin.IsDyeable).ToList()) host.Player.GetInventory().RemoveItem(item, item.m_stack);
        host.Run("use Dye Bottle", "frame");
        Assert.True(Host.Drawn("No dyeable gear in your inventory."));
    }

    [Fact]
    public void GearIsChosenByClickKeysAndPadWithinTheGrid()
    {
        using var host = Opened();
        host.Item("SwordIron").m_customData[DyeYourGearPlugin.ColorKey] = "FF0000";
        // Cells: 0-3 on the first row, 4-6 on the partial second row.
        var steps = new (string, int)[] { ("click 417 427", 5), ("key UpArrow", 1), ("key D", 2), ("button JoyDPadRight", 3), ("key RightArrow", 3),
            ("key S", 6), ("key DownArrow", 6), ("key A", 5), ("button JoyDPadUp", 1), ("key W", 1), ("key LeftArrow", 0), ("button JoyDPadLeft", 0),
            ("button JoyDPadDown", 4) };
        // Trace: (417,427) gives column (417-265)/104≈1.5→1 and row 1, so index 5. Right at 3 and
        // down at 6 stay put. Down from 3 lands on 6, the last cell, since 7 does not exist.
        foreach (var (line, index) in steps) { host.Run(line); Assert.True(index == Sel, $"{line}: {Sel}"); }
        // (625,323) falls in column 3, row 0: the sword dyed FF0000, which loads as hue 0,
        // saturation 1, value 1.
        host.Run("click 625 323");
        Assert.Equal(3, Sel);
        Assert.Equal((0f, 1f, 1f), (F<float>("hue"), F<float>("saturation"), F<float>("value")));
        // Cell 2 is undyed, so it loads as white: saturation 0 and value 1.
        host.Run("key LeftArrow");
        Assert.Equal((0f, 1f), (F<float>("saturation"), F<float>("value")));
    }

    [Fact]
    public void StickPicksBeyondHalfHoldsAboveQuarterAndReleasesBelow()
    {
        using var host = Opened();
        // From cell 0, a push to 1 moves one cell at once. Easing to 0.4 stays above the quarter
        // hold threshold and is not a new push.
        host.Run("stick left 1 0", "stick left 0.4 0");
        Assert.Equal(1, Sel);
        host.Run("wait 0.6");
        Assert.Equal(3, Sel); // repeats at 0.4 s and 0.58 s
        // Dropping to 0.2 releases the hold, so 0.4 afterwards is below the half needed to pick
        // and nothing repeats.
        host.Run("stick left 0.2 0", "stick left 0.4 0", "wait 0.5");
        Assert.Equal(3, Sel);
        host.Run("stick left -1 0");
        Assert.Equal(2, Sel);
        host.Run("stick left 0 0");
    }

    [Fact]
    public void ColourIsChosenByWheelStickSliderKeysAndBumpers()
    {
        using var host = Opened();
        float V() => F<float>("value");
        // The undyed helmet already has value 1, so Equals leaves it clamped there.
        host.Run("key Equals");
        Assert.Equal(1f, V());
        Assert.True(Host.Drawn("Original appearance"));
        // With the wheel centre at (990,392) and radius 180, a point 90 px to the right gives hue
        // 0 at half saturation.
        host.Run("mouse down 1080 392");
        Assert.Equal((0f, 0.5f), (F<float>("hue"), F<float>("saturation")));
        // Dragging to the top edge gives a quarter turn at full saturation. The drag after mouse
        // up must not move the colour.
        host.Run("mouse drag 990 212", "mouse up 990 212", "mouse drag 1080 392");
        Assert.Equal(0.25f, F<float>("hue"), 3);
        Assert.Equal(1f, F<float>("saturation"), 3);
        Assert.True(Host.Drawn("Unsaved colour preview"));
        // x 900 is the slider's left end, value 0, and Minus cannot go below it.
        host.Run("click 900 613", "key Minus");
        Assert.Equal(0f, V());
        // Each bumper or key step is 0.08. x 1035 is (1035-900)/270 = 0.5 along the slider.
        var steps = new (string, float)[] { ("button JoyRBumper", 0.08f), ("key KeypadPlus", 0.16f), ("key Equals", 0.24f), ("key KeypadMinus", 0.16f), ("button JoyLBumper", 0.08f), ("click 1035 613", 0.5f) };
        foreach (var (line, value) in steps) { host.Run(line); Assert.Equal(value, V(), 3); }
        // Holding the right stick for 0.2 s turns the hue down from 0.25.
        host.Run("stick right 1 0", "wait 0.2", "stick right 0 0");
        Assert.InRange(F<float>("hue"), 0.15f, 0.24f);
    }

    [Fact]
    public void DyeIsAppliedWhenChangedByEnterAfterAQuarterSecondAJoyPlaceAndButton()
    {
        using var host = new Host();
        // Enter right after opening does not apply because the quarter second has not passed.
        host.Run("wait 1", "craft Dye Bottle", "equip Leather helmet", "use Dye Bottle", "key Minus", "key Return");
        var helmet = host.Item("HelmetLeather");
        Assert.False(helmet.m_customData.ContainsKey(DyeYourGearPlugin.ColorKey));
        string output = host.Run("wait 0.2", "key Return", "show");
        Assert.Contains("[message] Colour applied to Leather helmet.", output);
        // Minus took value from 1 to 0.92, and 0.92×255 ≈ 235 = EB on every channel.
        Assert.Equal("EBEBEB", helmet.m_customData[DyeYourGearPlugin.ColorKey]);
        // Applying also writes the backup entry and the helmet slot's packed int, which has a
        // leading 01.
        Assert.Contains("DyeYourGear.Item.0:0:HelmetLeather = EBEBEB", output);
        Assert.Contains("DYG.Helmet = 0x01EBEBEB", output);
        Assert.Matches(@"player Player/Head/attach\(Clone\) \[HelmetLeather_mat \(Instance\): _MainTex=DYG_\S+\(centre A4A4A4FF\)", output);
        // The first A repeats the applied colour and is not counted. Each Minus then lowers value
        // by 0.08, so the three applies end at 0.68, which gives 173 = AD.
        output = host.Run("button JoyButtonA", "key Minus", "button JoyButtonA", "key Minus", "button JoyPlace", "key Minus", "click 800 760");
        Assert.Equal(3, Regex.Matches(output, "Colour applied").Count);
        Assert.Equal("ADADAD", helmet.m_customData[DyeYourGearPlugin.ColorKey]);
    }

    [Fact]
    public void DyeIsRemovedByDeleteXAndTheEnabledButton()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle");
        foreach (var name in new[] { "HelmetLeather", "ArmorLeatherChest", "SwordIron" }) host.Item(name).m_customData[DyeYourGearPlugin.ColorKey] = "FF0000";
        Assert.Contains("DYG.Helmet = 0x01FF0000", host.Run("equip Leather helmet", "show"));
        // S moves from the helmet to cell 4, the undyed shield. Remove is drawn disabled there,
        // and clicking it, Delete and X do nothing.
        host.Run("use Dye Bottle", "key S", "click 1000 760");
        Assert.Contains(GUI.drawn, d => d.text == "Remove applied dye" && !d.enabled);
        host.Run("key Delete", "button JoyButtonX");
        Assert.DoesNotContain("Dye removed", host.Output);
        // W goes back to the helmet, D moves to the tunic, and two more D reach the sword, with
        // one remover used on each.
        string output = host.Run("key W", "key Delete", "key D", "button JoyButtonX", "key D", "key D", "click 1000 760", "show");
        foreach (var name in new[] { "Leather helmet", "Leather tunic", "Iron sword" }) Assert.Contains($"[message] Dye removed from {name}.", output);
        Assert.DoesNotContain(host.Player.GetInventory().GetAllItems(), i => i.m_customData.ContainsKey(DyeYourGearPlugin.ColorKey));
        Assert.Contains("DYG.Helmet = 0x00000000", output);
        Assert.DoesNotContain("DyeYourGear.Item.", output);
    }

    [Fact]
    public void BBacksOutAndEveryCloserClosesRestoringTheCursor()
    {
        using var host = Opened();
        Assert.Equal((true, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
        // Taking damage closes the window and relocks the cursor.
        host.Player.Damage(1f);
        Assert.False(P.IsOpen);
        Assert.Equal((false, CursorLockMode.Locked), (Cursor.visible, Cursor.lockState));
        host.Run("use Dye Bottle", "wait 0.3", "button JoyButtonY");
        Assert.True(F<bool>("favouritesMode"));
        // B first leaves favourites mode, then reverts the unsaved preview, and only then closes.
        host.Run("button JoyLBumper", "button JoyButtonB");
        Assert.True(P.IsOpen && F<bool>("previewDirty"));
        Assert.False(F<bool>("favouritesMode"));
        host.Run("button JoyButtonB");
        Assert.True(P.IsOpen);
        Assert.False(F<bool>("previewDirty"));
        host.Run("button JoyButtonB");
        Assert.False(P.IsOpen);
        // Cancel likewise reverts a changed preview first and closes on the second click.
        host.Run("use Dye Bottle", "wait 0.3", "key Minus", "click 1190 760");
        Assert.True(P.IsOpen);
        Assert.False(F<bool>("previewDirty"));
        host.Run("click 1190 760");
        Assert.False(P.IsOpen);
        foreach (var closer in new[] { "key Escape", "button JoyMenu", "menu", "hit", "key Tab" })
        {
            host.Run("use Dye Bottle", "frame");
            Assert.True(P.IsOpen);
            // The menu closer is sent twice; the others get one frame to act.
            host.Run(closer, closer == "menu" ? "menu" : "frame");
            Assert.False(P.IsOpen, closer);
        }
        host.Run("use Dye Bottle", "frame");
        Assert.True(P.IsOpen);
        // Destroying the player closes the window on the next frame.
        Object.Destroy(host.Player.gameObject);
        host.Run("frame");
        Assert.False(P.IsOpen);
    }
}
