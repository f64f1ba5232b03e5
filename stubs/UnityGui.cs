// Stand-in for Unity's screen, input and GUI (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro): written for this project from what src/ calls, not their code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public enum EventType { Repaint = 7 }

    public class Event
    {
        public EventType type;
        public static Event current;
    }

    public static class GUI
    {
        // One rectangle drawn this frame and the GUI.color it was drawn with.
        public struct DrawnRect
        {
            public Rect rect;
            public Color color;
            public override string ToString() => rect + " " + color;
        }

        public static Color color = Color.white;
        public static readonly List<DrawnRect> Drawn = new List<DrawnRect>();

        // Not drawn: kept in Drawn, and only on the Repaint event, as Unity draws only then.
        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null && Event.current?.type == EventType.Repaint) Drawn.Add(new DrawnRect { rect = position, color = color });
        }

        internal static void BeginFrame()
        {
            Drawn.Clear();
            color = Color.white;
            Event.current = new Event { type = EventType.Repaint };
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        // For the host: the key goes down this frame and up again at its end.
        public static void Press(KeyCode key) => Down.Add(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        internal static void EndFrame() => Down.Clear();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center = 4 }
    public enum TextWrappingModes { NoWrap, Normal }
    [System.Flags]
    public enum FontStyles { Bold = 1 }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public float fontSize = 36f, outlineWidth;
        public FontStyles fontStyle;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
