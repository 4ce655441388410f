/*
 * Draws the preview window's UI with immediate-mode GUI: a settings form bound directly to a
 * PreviewSettings asset, a run/stop button, and the QR code while a preview runs. The form is
 * disabled while running so settings cannot change mid-preview; the button stays enabled and calls
 * back into PreviewEditor. BuildOverlayTexture must run before a play mode draw, since that draw
 * shows the dimmed copy it stores. The private helpers all lay out a 200 px label followed by one
 * control.
 */
using System;
using System.Linq;
using Unity.RenderStreaming;
using UnityEditor;
using UnityEngine;
using WeChatWASM.WeChatPreview;
using Debug = UnityEngine.Debug;

namespace App
{
    static class PreviewPanel
    {
        /// <summary>
        /// Dimmed copy of the QR code, shown instead of the original while the application is
        /// playing.
        /// </summary>
        static Texture2D _overlayTexture;
        
        internal static void BuildOverlayTexture(Texture2D source)
        {
            _overlayTexture = new Texture2D(source.width, source.height);
            var srcPixels = source.GetPixels();
            var destPixels = new Color[srcPixels.Length];

            for (int i = 0; i < srcPixels.Length; i++)
            {
                // Blends each pixel halfway toward half-transparent black, alpha included.
                // Example: white (1,1,1,1) becomes (0.5,0.5,0.5,0.75).
                destPixels[i] = Color.Lerp(srcPixels[i], Overlay, Overlay.a);
            }

            _overlayTexture.SetPixels(destPixels);
            // Apply uploads the changed pixels; without it the texture would draw its old
            // contents.
            _overlayTexture.Apply();
        }
        
        static readonly Color Overlay = new Color(0, 0, 0, 0.5f);
        private static GUIStyle _playTips;
        internal static void DrawSettingsGui(PreviewSettings previewSettings, bool isRunning, Texture2D previewTexture, Action onClickRunButton)
        {
            // The style is built on the first draw, because it copies GUI.skin.label, and then
            // reused.
            if(_playTips == null)
                _playTips= new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal =
                    {
                        textColor = Color.white
                    },
                    fontSize = 14
                };

            // Every settings field below is greyed out while running; GUI.enabled is set back to
            // true before the run/stop button so stopping stays possible.
            GUI.enabled = !isRunning;
            
            EditorGUILayout.LabelField("本地预览包选项", EditorStyles.boldLabel);
            EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
            previewSettings.appid = EditorGUIStringValue("APPID", previewSettings.appid);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("导出路径(?)", "本地预览包的导出路径，支持输入相对于项目根目录的相对路径，如：previewDst"),
                GUILayout.Width(200f));
            previewSettings.dst = GUILayout.TextField(previewSettings.dst,
                GUILayout.MaxWidth(EditorGUIUtility.currentViewWidth - 200f - 110f));
            if (GUILayout.Button(new GUIContent("打开"), GUILayout.Width(40f)))
            {
                // Blank or whitespace-only paths are ignored; relative paths are resolved against
                // the project before being revealed.
                if (!previewSettings.dst.Trim().Equals(string.Empty))
                {
                    EditorUtility.RevealInFinder(AppHelper.ResolvePath(previewSettings.dst));
                }

                // ExitGUI ends this GUI pass after the button action, so the rest of the layout in
                // this pass is skipped.
                GUIUtility.ExitGUI();
            }

            if (GUILayout.Button(new GUIContent("选择"), GUILayout.Width(40f)))
            {
                var path = EditorUtility.SaveFolderPanel("选择你的游戏导出目录", string.Empty, string.Empty);
                // An empty result means the folder dialog was cancelled, so the current path is
                // kept.
                if (path != string.Empty)
                {
                    previewSettings.dst = path;
                }
                GUIUtility.ExitGUI();
            }

            GUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
            EditorGUILayout.LabelField("视频选项", EditorStyles.boldLabel);
            EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
            // Option values 0 and 1 map straight onto Orientation and are cast back to it.
            previewSettings.orientation = (Orientation)EditorGUIPopup("预览方向", (int)previewSettings.orientation,
                new[] { "Portrait", "Landscape" },
                new[] { 0, 1 });
            // The popup's values equal its labels, so the stored framerate is the number shown.
            previewSettings.framerate = EditorGUIPopup("帧率", (int)previewSettings.framerate,
                new[] { "10", "15", "20", "30", "60" },
                new[] { 10, 15, 20, 30, 60 });
            EditorGUIMinMaxSlider("视频码率(kbits/sec)", ref previewSettings.minVideoBitrate,
                ref previewSettings.maxVideoBitrate,
                0f, 10000f);
            // Stores the position in the list (0 to 4), not the scale factor itself.
            previewSettings.scaleFactorIndex = EditorGUIPopup("分辨率缩小倍数", previewSettings.scaleFactorIndex,
                new[] { "No Scale", "2", "4", "8", "16" });
            previewSettings.showPointer = EditorGUIToggle("显示触摸位置", previewSettings.showPointer);
            EditorGUILayout.EndVertical();
            EditorGUILayout.LabelField("音频选项", EditorStyles.boldLabel);
            EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
            // The popup offers values 0, 1 and 3 only; the Microphone branch of the switch below
            // is reached only if the setting already holds that value.
            previewSettings.audioStreamSource = (AudioStreamSource)EditorGUIPopup("音频源类型",
                (int)previewSettings.audioStreamSource,
                new[] { "AudioListener", "AudioSource", "APIOnly" }, new[] { 0, 1, 3 });
            EditorGUI.indentLevel++;
            // Only the name field for the selected source is shown; APIOnly needs none and an
            // unknown value throws.
            switch (previewSettings.audioStreamSource)
            {
                case AudioStreamSource.AudioListener:
                    previewSettings.audioListenerName =
                        EditorGUIStringValue("Audio Listener Name", previewSettings.audioListenerName);
                    break;
                case AudioStreamSource.AudioSource:
                    previewSettings.audioSourceName =
                        EditorGUIStringValue("Audio Source Name", previewSettings.audioSourceName);
                    break;
                case AudioStreamSource.Microphone:
                    previewSettings.microphoneDeviceIndex =
                        EditorGUIStringValue("Microphone Device Index", previewSettings.microphoneDeviceIndex);
                    break;
                case AudioStreamSource.APIOnly:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            EditorGUI.indentLevel--;
            EditorGUIMinMaxSlider("音频码率(kbits/sec)", ref previewSettings.minAudioBitrate,
                ref previewSettings.maxAudioBitrate,
                0f, 1000f);
            EditorGUILayout.EndVertical();
            EditorGUILayout.LabelField("网络选项", EditorStyles.boldLabel);
            EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(new GUIContent("IP(?)", "选择与连接机处于相同网络的IP地址，更改本机网络环境后Windows平台下需要手动刷新"),
                GUILayout.Width(200f));
            // ipIndex is a position in ipList; the refresh button rebuilds the list from the
            // machine's current addresses.
            previewSettings.ipIndex = EditorGUILayout.Popup(previewSettings.ipIndex,
                previewSettings.ipList,
                GUILayout.MaxWidth(
                    EditorGUIUtility.currentViewWidth - 230f - 40f));
            if (GUILayout.Button(new GUIContent("刷新"), GUILayout.Width(40f)))
            {
                previewSettings.ipList = AppHelper.GetLocalIpAddresses().ToArray();
            }

            EditorGUILayout.EndHorizontal();
            EditorGUILayout.EndVertical();
            GUI.enabled = true;
            EditorGUILayout.Space(10f);
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            var content = isRunning ? "停止运行" : "开始运行";
            if (GUILayout.Button(content, GUILayout.Width(200f), GUILayout.Height(40)))
            {
                onClickRunButton();
            }

            GUILayout.FlexibleSpace();
            EditorGUILayout.EndHorizontal();
            // Everything below is drawn only while a preview runs.
            if (isRunning)
            {
                GUILayout.Space(10f);
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                EditorGUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                EditorGUILayout.LabelField("简单预览与APPID无关功能", _playTips, GUILayout.Width(400));
                GUILayout.FlexibleSpace();
                EditorGUILayout.EndHorizontal();
                GUILayout.Space(10);

                EditorGUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                if (previewTexture != null)
                {
                    // In play mode the dimmed overlay is drawn, and the caption is laid over the
                    // same rectangle using the last laid-out area.
                    GUILayout.Label(Application.isPlaying ? _overlayTexture : previewTexture);
                    if (Application.isPlaying)
                    {
                        var rect = GUILayoutUtility.GetLastRect();
                        GUI.Label(new Rect(rect.x, rect.y, rect.width, rect.height), "预览已启动", _playTips);
                    }
                }
                GUILayout.FlexibleSpace();
                EditorGUILayout.EndHorizontal();
                EditorGUILayout.EndVertical();
                GUILayout.Space(10f);
                
                EditorGUILayout.BeginVertical("frameBox", GUILayout.ExpandWidth(true));
                EditorGUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                EditorGUILayout.LabelField("完整预览本地包（需用开发者工具打开）", _playTips, GUILayout.Width(400));
                GUILayout.FlexibleSpace();
                EditorGUILayout.EndHorizontal();
                GUILayout.Space(10);
                EditorGUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();

                if (GUILayout.Button("打开本地预览包位置", GUILayout.Width(200f), GUILayout.Height(40)))
                {
                    if (!previewSettings.dst.Trim().Equals(string.Empty))
                    {
                        EditorUtility.RevealInFinder(AppHelper.ResolvePath(previewSettings.dst));
                    }
                }

                GUILayout.FlexibleSpace();
                EditorGUILayout.EndHorizontal();
                EditorGUILayout.EndVertical();
            }
        }

        // 绘制面板工具方法
        private static int EditorGUIPopup(string title, int index, string[] displayedOptions, int[] optionValues)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(title, GUILayout.Width(200f));
            // IntPopup returns the chosen entry from optionValues, not its position, so the
            // callers store values such as 3 or 60 directly.
            int result = EditorGUILayout.IntPopup(index, displayedOptions, optionValues);
            EditorGUILayout.EndHorizontal();
            return result;
        }

        // 绘制面板工具方法
        private static int EditorGUIPopup(string title, int index, string[] displayedOptions)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(title, GUILayout.Width(200f));
            // Popup returns the position in displayedOptions, starting at 0.
            int result = EditorGUILayout.Popup(index, displayedOptions);
            EditorGUILayout.EndHorizontal();
            return result;
        }

        // 绘制面板工具方法
        private static void EditorGUIMinMaxSlider(string title, ref float minValue, ref float maxValue,
            float minLimit,
            float maxLimit)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(title, GUILayout.Width(200f));
            // Both values are passed by ref, so the caller's min and max fields are updated in
            // place within the given limits.
            EditorGUILayout.MinMaxSlider(ref minValue, ref maxValue, minLimit, maxLimit);
            EditorGUILayout.EndHorizontal();
        }

        // 绘制面板工具方法
        private static string EditorGUIStringValue(string title, string value)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(title, GUILayout.Width(200f));
            string result = EditorGUILayout.TextField(value);
            EditorGUILayout.EndHorizontal();
            return result;
        }

        // 绘制面板工具方法
        private static bool EditorGUIToggle(string title, bool value)
        {
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField(title, GUILayout.Width(200f));
            var result = EditorGUILayout.Toggle(value);
            EditorGUILayout.EndHorizontal();
            return result;
        }
    }
}
