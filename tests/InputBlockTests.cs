/*
 * Checks that the game loses its input while the dye window is open and gets it back once the
 * window closes. While the window is open, the player and controller refuse input, the cursor is
 * shown and unlocked, and button presses run through a full frame do not reach the game.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DyeYourGear.Tests;

public class InputBlockTests
{
    [Fact]
    public void OpenWindowTakesTheGamesInputAndGivesItBack()
    {
        using var host = new Host();
        var player = host.Player;
        var controller = player.GetComponent<PlayerController>();
        var helmet = host.Item("Leather helmet");
        var capture = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
        var camera = Object.FindObjectsOfType<GameCamera>()[0];
        // Whether the game sees a button press after this frame's Update and LateUpdate.
        bool GameSees(string button) { ZInput.PressButton(button); Engine.RunFrame(Example.World.FrameTime); bool seen = ZInput.GetButtonDown(button); ZInput.EndFrame(); return seen; }
        void AssertGameHasInput(bool has)
        {
            Assert.Equal(has, player.TakeInput());
            Assert.Equal(has, controller.TakeInput());
            // The camera's capture runs once more, after everything else.
            capture.Invoke(camera, null);
            // Invoking the mouse capture by hand makes its cursor decision the last one made, so
            // these asserts see the final state.
            Assert.Equal(!has, Cursor.visible);
            Assert.Equal(has ? CursorLockMode.Locked : CursorLockMode.None, Cursor.lockState);
            Assert.Equal(has, GameSees("JoyDPadLeft"));
            Assert.Equal(has, GameSees("JoyHotbarUse"));
        }

        // Alpha1 toggles the helmet. With the window open the same key leaves it on; after Escape
        // it takes it off.
        host.Run("wait 1", "craft Dye Bottle", "key Alpha1");
        Assert.True(helmet.m_equipped);
        AssertGameHasInput(true);
        // A click makes the mouse the active device again.
        host.Run("click 10 10", "use Dye Bottle", "wait 0.3", "key Alpha1");
        Assert.True(helmet.m_equipped);
        AssertGameHasInput(false);
        host.Run("key Escape", "key Alpha1");
        Assert.False(helmet.m_equipped);
        AssertGameHasInput(true);
    }
}
