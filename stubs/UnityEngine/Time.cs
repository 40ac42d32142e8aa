// Stand-in for UnityEngine's Time and legacy Input (the real engine cannot be had here): a clock the host
// advances once per frame, and key presses the host injects, visible to GetKeyDown for that one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Time
    {
        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledTime += dt;
            unscaledDeltaTime = dt;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        F9 = 290
    }

    public class Input
    {
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return s_Down.Contains(key);
        }

        internal static void Press(KeyCode key)
        {
            s_Down.Add(key);
        }

        internal static void EndFrame()
        {
            s_Down.Clear();
        }
    }
}
