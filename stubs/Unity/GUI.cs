// Stand-in for Unity's IMGUI (UnityEngine): each control writes one text line; the host presses a button by its caption and sets the value that follows a label.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class GUI
    {
        static readonly List<string> Lines = new List<string>();
        static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();
        static string _pressed;
        static string _label;

        public static bool enabled { get; set; } = true;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Press(string caption) => _pressed = caption;

        public static void Enter(string label, string value) => Entries[label] = value;

        public static string TakeText()
        {
            var text = string.Join("\n", Lines);
            Lines.Clear();
            return text;
        }

        public static void Label(Rect position, string text, GUIStyle style) => WriteLabel(text);

        public static void Box(Rect position, string text) => Write($"[box {position.x},{position.y} {position.width}x{position.height}]{text}");

        internal static void Write(string line)
        {
            Lines.Add(line);
            _label = null;
        }

        internal static void WriteLabel(string label)
        {
            Lines.Add(label);
            _label = label;
        }

        internal static string Value(string shown)
        {
            var label = _label;
            if (label == null)
            {
                Write(shown);
            }
            else
            {
                Lines[Lines.Count - 1] += "=" + shown;
                _label = null;
            }
            return Take(label);
        }

        internal static string Take(string label)
        {
            var key = label == null ? null : Entries.Keys.FirstOrDefault(label.StartsWith);
            if (key == null || !enabled) return null;
            var value = Entries[key];
            Entries.Remove(key);
            return value;
        }

        internal static bool Button(string caption)
        {
            Write($"[{caption}]");
            if (!enabled || caption != _pressed) return false;
            _pressed = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.WriteLabel(content.text);

        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Write($"[image {image.width}x{image.height}]");

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Value(text) ?? text;

        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(content.text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which starts a horizontal layout group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// Layout options are null in this stub and every GUILayout call ignores them, unlike
        /// Unity, which returns an option that sizes the control.
        /// </summary>
        public static GUILayoutOption Width(float width) => null;

        public static GUILayoutOption Height(float height) => null;

        public static GUILayoutOption MaxWidth(float maxWidth) => null;

        public static GUILayoutOption ExpandWidth(bool expand) => null;
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always a zero rect in this stub, unlike Unity, which gives the rect of the last layout
        /// control.
        /// </summary>
        public static Rect GetLastRect() => new Rect();
    }

    public static class GUIUtility
    {
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public class ExitGUIException : Exception
    {
    }

    public class GUIContent
    {
        public GUIContent(string text, string tooltip = null)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// The style passed in is ignored here, so the copy keeps defaults, unlike Unity, which
        /// copies its settings.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
        }

        public TextAnchor alignment { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public int fontSize { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }
}
