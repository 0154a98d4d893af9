// Stand-in for Unity's immediate-mode GUI layout (GUILayout, GUIContent, GUILayoutOption): nothing
// is drawn. Each Button records its label, and the button the user clicks (Click, this stand-in's
// own entry point, as the host simulates a mouse click) returns true on its next draw.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        private static string s_click;
        public static readonly List<string> Drawn = new List<string>();

        public static void Click(string label) => s_click = label;

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            Drawn.Add(content.text);
            if (content.text != s_click) return false;
            s_click = null;
            return true;
        }
    }
}
