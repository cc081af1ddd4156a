// Stand-in for UnityEngine.Input (the engine is not here): there is no keyboard or mouse; keys and mouse buttons read
// as not pressed and the mouse stays at (0, 0), unless a test or the start presses a key through Engine.SetKey ("down"
// is true in the frame after the press).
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
        public static bool GetMouseButton(int button) => Held(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Changed(KeyCode.Mouse0 + button, true);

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
        Alpha1 = 49, Alpha2 = 50,
        A = 97, D = 100, F = 102, G = 103, H = 104, M = 109, N = 110, S = 115, T = 116, W = 119,
        RightArrow = 275, LeftArrow = 276,
        F5 = 286,
        Mouse0 = 323
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Presses (or releases) a key for Input.GetKey*; GetKeyDown/Up are true in the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed) => Input.Set(key, pressed);
    }
}
