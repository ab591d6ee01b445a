using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class FavouritesTests
{
    const string Dye = "DyeYourGear.Color", Fav = "DyeYourGear.Favourite.";

    [Fact]
    public void FavouritesWorkByControllerAndMouseAndSurviveRelog()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle", "use Dye Bottle", "wait 0.3", "click 1160 392");
        // Y enters, Y saves to the first empty slot, the D-pad wraps 1 -> 6 -> 1, X clears; the wheel turns white, which
        // leaves favourites mode, so Y enters it again.
        string said = host.Run("button JoyButtonY", "button JoyButtonY", "button JoyDPadLeft", "button JoyButtonY", "button JoyButtonX",
            "click 990 392", "button JoyButtonY", "button JoyDPadRight", "button JoyButtonA");
        Assert.Contains("[message] Colour saved to favourite 1.", said);
        Assert.Contains("[message] Colour saved to favourite 6.", said);
        Assert.Contains("[message] Favourite 6 removed.", said);
        Assert.False(host.World.PlayerData.ContainsKey(Fav + 5));
        var helmet = host.Item("Leather helmet");
        // A only previewed slot 1 and left the mode: the next A applies it.
        Assert.False(helmet.m_customData.ContainsKey(Dye));
        host.Run("button JoyButtonA");
        Assert.Equal(host.World.PlayerData[Fav + 0], helmet.m_customData[Dye]);
        host.Run("button JoyButtonY", "button JoyButtonB");
        Assert.True(host.World.WindowOpen);
        Assert.True(Host.Drawn("Y · Favourite colours"));
        // Taking up the mouse leaves favourites mode with the controller hints, so Enter applies again.
        Assert.Contains("[message] Colour applied", host.Run("button JoyButtonY", "click 990 302", "key Return"));

        // Slot 1 is kept through relog, so the first empty slot, 2, is selected on opening.
        said = host.Run("key Escape", "relog", "use Dye Bottle", "wait 0.3", "click 820 392", "click 860 900");
        Assert.Contains("[message] Colour saved to favourite 2.", said);
        Assert.True(host.World.PlayerData.ContainsKey(Fav + 0));
        // A click on a filled swatch previews it; Apply then stores it.
        host.Run("click 990 392", "click 861 853", "click 817 760");
        helmet = host.Item("Leather helmet");
        Assert.Equal(host.World.PlayerData[Fav + 1], helmet.m_customData[Dye]);
        Assert.Contains("[message] Favourite 2 removed.", host.Run("click 1126 900"));
        Assert.False(host.World.PlayerData.ContainsKey(Fav + 1));
        // On an empty slot the button is disabled and X removes nothing.
        Assert.DoesNotContain("removed", host.Run("click 1126 900", "button JoyButtonY", "button JoyButtonX"));
    }

    [Fact]
    public void ResetArrowColoursByKeyBumperYAndButtonAlsoWithNoGear()
    {
        using var host = new Host();
        host.Run("wait 1", "craft Dye Bottle", "use Dye Bottle", "wait 0.3");
        var data = host.World.PlayerData;
        void DyeWoodArrows()
        {
            host.Run("click 417 427", "click 1160 392", "key Return");
            Assert.True(host.Item("Wood arrow").m_customData.ContainsKey(Dye));
        }
        void AssertReset(string said)
        {
            Assert.Contains("[message] All arrow colours restored to default.", said);
            Assert.False(host.Item("Wood arrow").m_customData.ContainsKey(Dye));
            // Held but never dyed, the fire arrows get "default" too.
            Assert.Equal("default", data["DyeYourGear.ArrowType.ArrowWood"]);
            Assert.Equal("default", data["DyeYourGear.ArrowType.ArrowFire"]);
        }
        DyeWoodArrows();
        AssertReset(host.Run("key R"));
        DyeWoodArrows();
        AssertReset(host.Run("hold JoyLBumper", "button JoyButtonY", "release JoyLBumper"));
        Assert.True(Host.Drawn("Y · Favourite colours"));
        DyeWoodArrows();
        AssertReset(host.Run("click 487 687"));
        // In favourites mode LB+Y saves instead.
        DyeWoodArrows();
        string said = host.Run("button JoyButtonY", "hold JoyLBumper", "button JoyButtonY", "release JoyLBumper", "button JoyButtonB");
        Assert.Contains("Colour saved to favourite 1.", said);
        Assert.DoesNotContain("restored", said);

        // With no gear held: Y opens no favourites and saves none, so LB+Y and the button reset the stored preference.
        host.Run("key Escape", "drop Leather helmet", "drop Leather tunic", "drop Deer hide cape", "drop Iron sword", "drop Wood shield",
            "drop Fire arrow", "drop Wood arrow", "use Dye Bottle", "wait 0.3");
        Assert.True(Host.Drawn("No dyeable gear in your inventory."));
        Assert.NotEqual("default", data["DyeYourGear.ArrowType.ArrowWood"]);
        said = host.Run("button JoyButtonY", "button JoyButtonY", "hold JoyLBumper", "button JoyButtonY", "release JoyLBumper");
        Assert.Contains("[message] All arrow colours restored to default.", said);
        Assert.DoesNotContain("favourite", said);
        Assert.Equal("default", data["DyeYourGear.ArrowType.ArrowWood"]);
        Assert.Contains("[message] All arrow colours restored to default.", host.Run("click 540 317"));
    }

    [Fact]
    public void MalformedFullAndOutOfRangeSlots()
    {
        using var host = new Host();
        var player = host.Player;
        var data = host.World.PlayerData;
        // Wrong length or not hex reads as empty.
        data[Fav + 0] = "00FF00"; data[Fav + 1] = "FF800"; data[Fav + 2] = "GG0000"; data[Fav + 3] = "FF80000";
        for (int slot = 1; slot < 4; slot++) Assert.False(DyeFavourites.TryGet(player, slot, out _));
        Assert.Equal(1, DyeFavourites.FirstEmpty(player));
        for (int slot = 0; slot < 6; slot++) DyeFavourites.Set(player, slot, Color.black);
        // Every slot full: the first (index 0) is offered for overwriting.
        Assert.Equal(0, DyeFavourites.FirstEmpty(player));
        data[Fav + 6] = "0000FF";
        int count = data.Count;
        DyeFavourites.Set(player, 6, Color.white); DyeFavourites.Set(player, -1, Color.white);
        DyeFavourites.Remove(player, 6); DyeFavourites.Remove(player, -1);
        Assert.Equal(count, data.Count);
        Assert.Equal("0000FF", data[Fav + 6]);
        Assert.False(DyeFavourites.TryGet(player, 6, out _));
        Assert.False(DyeFavourites.TryGet(player, -1, out _));
    }
}
