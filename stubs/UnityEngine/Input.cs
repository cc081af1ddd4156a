// Stand-in for UnityEngine.Input (the engine is not here): there is no keyboard or mouse; keys and buttons read as
// not pressed, axes 0 and the mouse at (0, 0), unless a test or the start sets them through Engine.SetKey,
// Engine.SetMouseButton and Engine.SetMousePosition ("down" is true in the frame after the press).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Input
    {
        internal static readonly Dictionary<KeyCode, (bool held, int changedFrame)> s_Keys = new Dictionary<KeyCode, (bool, int)>();
        internal static Vector3 s_MousePosition;
        internal static Vector2 s_MouseScrollDelta;

        static bool Held(KeyCode key) => s_Keys.TryGetValue(key, out var s) && s.held;
        static bool Changed(KeyCode key, bool held) => s_Keys.TryGetValue(key, out var s) && s.held == held && s.changedFrame == Time.frameCount;

        public static bool GetKey(KeyCode key) => Held(key);
        public static bool GetKeyDown(KeyCode key) => Changed(key, true);
        public static bool GetKeyUp(KeyCode key) => Changed(key, false);
        public static bool GetMouseButton(int button) => Held(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Changed(KeyCode.Mouse0 + button, true);
        public static bool GetMouseButtonUp(int button) => Changed(KeyCode.Mouse0 + button, false);
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;

        public static bool anyKey
        {
            get
            {
                foreach (var s in s_Keys.Values)
                {
                    if (s.held)
                        return true;
                }
                return false;
            }
        }

        public static bool anyKeyDown
        {
            get
            {
                foreach (var s in s_Keys.Values)
                {
                    if (s.held && s.changedFrame == Time.frameCount)
                        return true;
                }
                return false;
            }
        }

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_MouseScrollDelta;
        public static int touchCount => 0;
        public static string inputString => "";

        internal static void Set(KeyCode key, bool held)
        {
            if (Held(key) != held)
                s_Keys[key] = (held, Time.frameCount + 1);
        }

        internal static void ResetState()
        {
            s_Keys.Clear();
            s_MousePosition = Vector3.zero;
            s_MouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Presses (or releases) a key for Input.GetKey*; GetKeyDown/Up are true in the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed) => Input.Set(key, pressed);

        /// <summary>Presses (or releases) a mouse button (0 left, 1 right, 2 middle) for Input.GetMouseButton*.</summary>
        public static void SetMouseButton(int button, bool pressed) => Input.Set(KeyCode.Mouse0 + button, pressed);

        public static void SetMousePosition(Vector3 position) => Input.s_MousePosition = position;
    }
}
