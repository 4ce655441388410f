/*
 * Drives the preview editor window through EditorTest's Open, Window.Frame and Host helpers. It
 * checks how the window loads and saves the PreviewSettings asset and how its fields, path buttons
 * and IP refresh behave. It also checks how start, stop and close affect the listening port, the
 * RenderStreaming settings, the built package, the QR code and the editor's play mode options.
 */
using System.IO;
using System.Linq;
using App;
using Newtonsoft.Json;
using Unity.RenderStreaming;
using Unity.RenderStreaming.Editor;
using UnityEditor;
using UnityEngine;
using WeChatWASM.WeChatPreview;
using WeChatWASM.WeChatPreview.Editor;
using Xunit;

namespace WeChatPreview.Tests
{
    public class PreviewEditorTests : EditorTest
    {
        [Fact]
        public void Open_creates_the_settings_asset_and_prepares_the_editor()
        {
            // Deleting the asset and clearing the static settings makes Open create a new asset
            // instead of reusing one held in memory.
            File.Delete("Assets/PreviewSettings.asset");
            PreviewEditor.PreviewSettings = null;
            RenderStreamingProjectSettings.wizardIsStartPopup = true;

            Open();

            Assert.True(File.Exists("Assets/PreviewSettings.asset"));
            Assert.Equal(AppHelper.GetLocalIpAddresses(), PreviewEditor.PreviewSettings.ipList);
            Assert.True(EditorSettings.enterPlayModeOptionsEnabled);
            Assert.Equal(EnterPlayModeOptions.DisableDomainReload, EditorSettings.enterPlayModeOptions);
            Assert.False(RenderStreamingProjectSettings.wizardIsStartPopup);
        }

        [Fact]
        public void Open_loads_the_saved_settings()
        {
            // The asset is written as plain JSON, the same form a later test reads back with
            // JsonConvert. Open must take appid and dst from it.
            File.WriteAllText("Assets/PreviewSettings.asset", "{\"appid\": \"wxsaved\", \"dst\": \"saved\"}");
            PreviewEditor.PreviewSettings = null;

            var text = Open().Frame();

            Assert.Contains("APPID=wxsaved", text);
            Assert.Contains("导出路径(?)=saved", text);
        }

        [Fact]
        public void Every_setting_takes_a_new_value_and_the_asset_keeps_it()
        {
            // Choosing 4 for the resolution divisor stores scaleFactorIndex 2 while ScaleFactor
            // reports 4. Each bitrate range such as 100-5000 fills a min and a max field.
            Open().Frame(null, "APPID=wx1", "导出路径=out", "预览方向=Landscape", "帧率=60", "视频码率=100-5000",
                "分辨率缩小倍数=4", "显示触摸位置=true", "音频源类型=AudioSource", "音频码率=10-500");
            var settings = PreviewEditor.PreviewSettings;
            settings.ipList = new[] { "127.0.0.1", "127.0.0.2" };
            // The audio source name field is present while the source type is AudioSource, so it
            // is filled here before the type is switched.
            Assert.Contains("Audio Source Name=", Window.Frame(null, "Audio Source Name=Music", "IP=127.0.0.2"));
            Window.Frame(null, "音频源类型=AudioListener");
            // After the switch to AudioListener the listener name field can be set, and the saved
            // asset still keeps the earlier source name Music.
            Window.Frame(null, "Audio Listener Name=Ears");
            // SaveAssets writes the in-memory settings to disk before the file is read back.
            AssetDatabase.SaveAssets();

            var saved = JsonConvert.DeserializeObject<PreviewSettings>(File.ReadAllText("Assets/PreviewSettings.asset"));
            Assert.Equal(("wx1", "out", Orientation.Landscape, 60f), (saved.appid, saved.dst, saved.orientation, saved.framerate));
            Assert.Equal((100f, 5000f, 10f, 500f), (saved.minVideoBitrate, saved.maxVideoBitrate, saved.minAudioBitrate, saved.maxAudioBitrate));
            Assert.Equal((2, 4, true), (saved.scaleFactorIndex, saved.ScaleFactor, saved.showPointer));
            Assert.Equal((AudioStreamSource.AudioListener, "Ears", "Music"), (saved.audioStreamSource, saved.audioListenerName, saved.audioSourceName));
            Assert.Equal("127.0.0.2", saved.IP);

            // The refresh button replaces the hand-set two-address list with the local addresses
            // again.
            Window.Frame("刷新");
            Assert.Equal(AppHelper.GetLocalIpAddresses(), settings.ipList);
        }

        [Fact]
        public void Choose_keeps_the_path_when_cancelled_and_open_reveals_it_unless_empty()
        {
            // Clicking the choose button without answering the folder dialog leaves the typed path
            // unchanged.
            Open().Frame("选择", "导出路径=kept");
            Assert.Equal("kept", PreviewEditor.PreviewSettings.dst);
            Window.Frame("选择", "选择你的游戏导出目录=/tmp/chosen");
            Assert.Equal("/tmp/chosen", PreviewEditor.PreviewSettings.dst);
            Assert.Contains("RevealInFinder: /tmp/chosen", Host.Capture(() => Window.Frame("打开")));

            // With an empty export path, the open button reveals nothing.
            Window.Frame(null, "导出路径=");
            Assert.DoesNotContain("RevealInFinder", Host.Capture(() => Window.Frame("打开")));
        }

        [Fact]
        public void Start_repairs_first_then_serves_builds_and_shows_the_qr_code()
        {
            // With runInBackground off, the first start click does not start serving. The button
            // still reads 开始运行, and only the second click makes the port listen.
            PlayerSettings.runInBackground = false;
            Open().Frame("开始运行", "导出路径=previewDst");
            Assert.Contains("[开始运行]", Window.Frame());

            Window.Frame("开始运行");

            var port = PreviewEditor.PreviewSettings.port;
            Assert.True(Host.Listening(port));
            // Starting writes the signaling URL with the chosen port into the RenderStreaming
            // settings asset and turns off automatic streaming.
            Assert.Contains($"\"url\": \"ws://localhost:{port}\"", File.ReadAllText("Assets/RenderStreamingSettings.asset"));
            Assert.Equal($"ws://localhost:{port}", RenderStreaming.Settings.signalingSettings.url);
            Assert.False(RenderStreaming.Settings.automaticStreaming);
            Assert.Contains($"port: '{port}'", File.ReadAllText("previewDst/game.js"));
            // The QR code arrives later, so the test waits for a 256x256 image in the frame and
            // then checks the PNG saved under Assets.
            Host.Wait(() => Window.Frame().Contains("[image 256x256]"));
            var saved = new Texture2D(2, 2);
            saved.LoadImage(File.ReadAllBytes("Assets/PreviewQRCode.png"));
            Assert.Equal((256, 256), (saved.width, saved.height));
            Assert.Contains("[停止运行]", Window.Frame());
            Assert.Contains("RevealInFinder: " + Path.GetFullPath("previewDst"), Host.Capture(() => Window.Frame("打开本地预览包位置")));
        }

        [Fact]
        public void Stop_frees_the_port()
        {
            Open().Start();
            var port = PreviewEditor.PreviewSettings.port;

            Window.Frame("停止运行");

            Assert.False(Host.Listening(port));
            Assert.Contains("[开始运行]", Window.Frame());
        }

        [Fact]
        public void Close_stops_the_preview_and_restores_the_play_mode_options()
        {
            // Play mode options are switched off here, so Close must put back these values rather
            // than the DisableDomainReload ones that Open applies.
            EditorSettings.enterPlayModeOptionsEnabled = false;
            EditorSettings.enterPlayModeOptions = EnterPlayModeOptions.None;
            Open().Start();
            Open();
            var port = PreviewEditor.PreviewSettings.port;

            Window.Close();

            Assert.False(EditorWindow.focusedWindow);
            Assert.False(Host.Listening(port));
            Assert.False(EditorSettings.enterPlayModeOptionsEnabled);
            Assert.Equal(EnterPlayModeOptions.None, EditorSettings.enterPlayModeOptions);

            Open().Start();
            port = PreviewEditor.PreviewSettings.port;
            // Closing during play mode must also leave play mode and free the port.
            EditorApplication.EnterPlaymode();
            Window.Close();
            Assert.False(Application.isPlaying);
            Assert.False(Host.Listening(port));
        }
    }
}
