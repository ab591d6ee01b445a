// Stand-in for the engine (UnityEngine): keyboard and mouse input, the screen size and the cursor.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Minus, Equals, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift,
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>Input as the engine samples it once a frame; the host sets it (stand-in only) before RunFrame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly bool[] buttonHeld = new bool[3], buttonDown = new bool[3];
        // Kept in top-left GUI coordinates, the way the host thinks, and flipped on read.
        static Vector2 guiMouse;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => Valid(button) && buttonHeld[button];
        public static bool GetMouseButtonDown(int button) => Valid(button) && buttonDown[button];
        /// <summary>Engine convention: pixels from the bottom-left corner of the screen.</summary>
        public static Vector3 mousePosition => new Vector3(guiMouse.x, Screen.height - guiMouse.y, 0f);

        /// <summary>Stand-in only: a key tapped this frame.</summary>
        public static void PressKey(KeyCode key) => down.Add(key);
        /// <summary>Stand-in only: the mouse position in top-left GUI/screen coordinates.</summary>
        public static void SetMousePosition(float guiX, float guiY) => guiMouse = new Vector2(guiX, guiY);
        /// <summary>Stand-in only: presses or releases a mouse button; a press shows as down for this frame.</summary>
        public static void SetMouseButton(int button, bool isDown)
        {
            if (!Valid(button)) return;
            if (isDown && !buttonHeld[button]) buttonDown[button] = true;
            buttonHeld[button] = isDown;
        }

        internal static Vector2 guiMousePosition => guiMouse;

        /// <summary>Ends the frame: presses last one frame; held mouse buttons stay held.</summary>
        internal static void EndFrame()
        {
            down.Clear();
            for (int i = 0; i < buttonDown.Length; i++) buttonDown[i] = false;
        }

        static bool Valid(int button) => button >= 0 && button < buttonHeld.Length;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>Stand-in only: there is no window to resize, so this just sets the reported size.</summary>
        public static void SetResolution(int width, int height) { Screen.width = width; Screen.height = height; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
