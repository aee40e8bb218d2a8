// Stand-in of Unity's devices: keyboard and mouse, screen and displays, each with a plain feed for tests and tries (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        LeftCommand = 310, RightCommand = 309,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    // Клавиши и мышь: Press/Release — подача для тестов, действует со следующего кадра.
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetMouseButtonDown(int button) => _down.Contains(KeyCode.Mouse0 + button);

        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
            {
                _held.Add(key);
                _pressed.Add(key);
            }
        }

        public static void Release(params KeyCode[] keys)
        {
            foreach (var key in keys) _held.Remove(key);
        }

        public static void Click(Vector2 position)
        {
            mousePosition = position;
            Press(KeyCode.Mouse0);
            Release(KeyCode.Mouse0);
        }

        internal static void NextFrame()
        {
            _down = _pressed;
            _pressed = new HashSet<KeyCode>();
        }

        internal static void Reset()
        {
            _held.Clear();
            _pressed.Clear();
            _down.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public class Display
    {
        /// <summary>
        /// The stub starts with one 1920×1080 display whose active stays false until Activate or
        /// SetDisplays; Unity lists the monitors actually connected, with the primary one always
        /// active.
        /// </summary>
        public static Display[] displays { get; private set; } = { new Display(1920, 1080) };

        public int systemWidth { get; }
        public int systemHeight { get; }
        public int renderingWidth { get; private set; }
        public bool active { get; private set; }

        private Display(int width, int height)
        {
            systemWidth = renderingWidth = width;
            systemHeight = height;
        }

        public void Activate() => active = true;

        public void SetParams(int width, int height, int x, int y)
        {
            // Only the width is kept here, and height, x and y are dropped; Unity's SetParams
            // applies both rendering size and window position.
            renderingWidth = width;
        }

        // Подача для тестов: какие мониторы подключены.
        public static void SetDisplays(params (int width, int height)[] sizes)
        {
            displays = sizes.Select(s => new Display(s.width, s.height)).ToArray();
            displays[0].active = true;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreenMode = mode;
            fullScreen = mode != FullScreenMode.Windowed;
        }
    }
}
