// Stand-in for the Unity editor (UnityEditor): windows, play mode, settings, assets kept as JSON files, and the editor's IMGUI controls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        /// <summary>
        /// The validate flag and priority are ignored in this stub, unlike Unity, which uses them
        /// to mark validation methods and to order the menu.
        /// </summary>
        public MenuItem(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
        }

        public string menuItem { get; }
    }

    public class EditorWindow : ScriptableObject
    {
        public static EditorWindow focusedWindow { get; private set; }

        public Vector2 minSize { get; set; }

        public static EditorWindow GetWindow(Type t, bool utility, string title, bool focus)
        {
            // This stub returns whatever window is focused, of any type, while Unity looks for an
            // open window of type t; the utility, title and focus arguments are ignored.
            if (!focusedWindow)
            {
                focusedWindow = (EditorWindow)CreateInstance(t);
                focusedWindow.Send("OnEnable");
            }
            return focusedWindow;
        }

        public static bool HasOpenInstances<T>() where T : EditorWindow => focusedWindow is T && focusedWindow;

        public void ShowUtility()
        {
        }

        public void Repaint()
        {
        }

        public void Close()
        {
            Send("OnDisable");
            Send("OnDestroy");
            destroyed = true;
        }

        void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public enum PlayModeStateChange
    {
        EnteredEditMode,
        ExitingEditMode,
        EnteredPlayMode,
        ExitingPlayMode
    }

    public static class EditorApplication
    {
        public static event Action<PlayModeStateChange> playModeStateChanged;

        public static bool isPlaying => Application.isPlaying;

        public static void EnterPlaymode()
        {
            // Play mode changes here at once, with both events fired during the call, unlike
            // Unity, which switches on a later editor update.
            if (Application.isPlaying) return;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingEditMode);
            Application.isPlaying = true;
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredPlayMode);
        }

        public static void ExitPlaymode()
        {
            if (!Application.isPlaying) return;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingPlayMode);
            Application.isPlaying = false;
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredEditMode);
        }
    }

    [Flags]
    public enum EnterPlayModeOptions
    {
        None = 0,
        DisableDomainReload = 1
    }

    public static class EditorSettings
    {
        public static bool enterPlayModeOptionsEnabled { get; set; }

        public static EnterPlayModeOptions enterPlayModeOptions { get; set; }
    }

    public static class PlayerSettings
    {
        public static bool runInBackground { get; set; }
    }

    public static class AssetDatabase
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            // Each load reads the JSON file into a new object, unlike Unity, which hands back the
            // asset it has already loaded.
            if (!File.Exists(assetPath)) return null;
            var asset = JsonConvert.DeserializeObject<T>(File.ReadAllText(assetPath));
            Assets[assetPath] = asset;
            return asset;
        }

        public static void CreateAsset(Object asset, string path)
        {
            Assets[path] = asset;
            Save(path, asset);
        }

        public static void SaveAssets()
        {
            // Every asset that was loaded or created is rewritten, unlike Unity, which saves only
            // changed ones.
            foreach (var asset in Assets)
            {
                Save(asset.Key, asset.Value);
            }
        }

        static void Save(string path, Object asset)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(asset, Formatting.Indented));
        }
    }

    public static class EditorUtility
    {
        public static string SaveFolderPanel(string title, string folder, string defaultName) => GUI.Take(title) ?? string.Empty;

        public static void RevealInFinder(string path) => Console.WriteLine("RevealInFinder: " + path);
    }

    public static class EditorGUI
    {
        public static int indentLevel { get; set; }
    }

    public static class EditorStyles
    {
        public static GUIStyle boldLabel { get; } = new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        public static float currentViewWidth => 400f;
    }

    public static class EditorGUILayout
    {
        public static void LabelField(string label, params GUILayoutOption[] options) => GUI.WriteLabel(label);

        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) => GUI.WriteLabel(label);

        public static void LabelField(GUIContent label, params GUILayoutOption[] options) => GUI.WriteLabel(label.text);

        public static void BeginVertical(string style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Space(float width)
        {
        }

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Value(text) ?? text;

        public static bool Toggle(bool value, params GUILayoutOption[] options)
        {
            var entry = GUI.Value(value.ToString());
            return entry == null ? value : bool.Parse(entry);
        }

        public static int IntPopup(int selectedValue, string[] displayedOptions, int[] optionValues, params GUILayoutOption[] options)
        {
            var index = Array.IndexOf(displayedOptions, GUI.Value(displayedOptions.ElementAtOrDefault(Array.IndexOf(optionValues, selectedValue)) ?? ""));
            return index < 0 ? selectedValue : optionValues[index];
        }

        public static int Popup(int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options)
        {
            var index = Array.IndexOf(displayedOptions, GUI.Value(displayedOptions.ElementAtOrDefault(selectedIndex) ?? ""));
            return index < 0 ? selectedIndex : index;
        }

        public static void MinMaxSlider(ref float minValue, ref float maxValue, float minLimit, float maxLimit, params GUILayoutOption[] options)
        {
            var entry = GUI.Value($"{minValue}-{maxValue}");
            if (entry == null) return;
            var values = entry.Split('-');
            minValue = Math.Clamp(float.Parse(values[0]), minLimit, maxLimit);
            maxValue = Math.Clamp(float.Parse(values[1]), minLimit, maxLimit);
        }
    }
}
