/*
 * End-to-end tests of the preview over real sockets: each opens the window through Host, sets
 * fields by label, presses start and plays the phone with a WebSocket client. A phone first gets
 * an init message and answers with its screen size, then gets nine API calls. Whether answered or
 * timed out, these lead into play mode with the streaming components set from the window's fields,
 * and closing the phone ends play mode. Other tests drive the signalling relay between two clients
 * on a bare server, and check that a taken port moves the server, game.js and the QR code request
 * to a higher port.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using App;
using Newtonsoft.Json.Linq;
using Unity.RenderStreaming;
using UnityEngine;
using WeChatWASM;
using WeChatWASM.WeChatPreview;
using WeChatWASM.WeChatPreview.Editor;
using Xunit;

namespace WeChatPreview.Tests
{
    public class PhoneTests : EditorTest
    {
        [Fact]
        public void A_phone_that_connects_gets_the_init_message_of_the_settings()
        {
            // Entries are applied in the window's first frame, before start is pressed.
            Open().Frame(null, "预览方向=Landscape", "分辨率缩小倍数=4");
            Window.Start();

            using (var phone = new Phone(PreviewEditor.PreviewSettings.port))
            {
                var init = phone.Receive();
                // The orientation arrives lower-cased and the scale factor as a number, so
                // "Landscape" and "4" give "landscape" and 4.
                Assert.Equal(("init", "landscape", 4f), ((string)init["type"], (string)init["orientation"], (float)init["scaleFactor"]));
            }
        }

        [Fact]
        public void Signalling_passes_offers_answers_candidates_and_disconnects_between_clients()
        {
            // The server is started directly on a free port with fresh settings, without the
            // window.
            PreviewEditor.PreviewSettings = ScriptableObject.CreateInstance<PreviewSettings>();
            var server = new PreviewServer(Host.FreePort());
            var port = server.StartServer();
            using (var a = new Phone(port))
            using (var b = new Phone(port))
            {
                a.Receive();
                b.Receive();

                a.Send("connect", connectionId: "c1");
                var connect = a.Receive();
                // The connect is answered to its sender and marked polite.
                Assert.Equal(("connect", "c1", true), ((string)connect["type"], (string)connect["connectionId"], (bool)connect["polite"]));
                a.Send("offer", new { connectionId = "c1", sdp = "offer-sdp" });
                var offer = b.Receive();
                // The offer reaches the other client with from set to the connection id and polite
                // set to false.
                Assert.Equal(("offer", "c1", "offer-sdp", false), ((string)offer["type"], (string)offer["from"], (string)offer["data"]["sdp"], (bool)offer["data"]["polite"]));
                b.Send("answer", new { connectionId = "c1", sdp = "answer-sdp" });
                var answer = a.Receive();
                Assert.Equal(("answer", "c1", "answer-sdp"), ((string)answer["type"], (string)answer["from"], (string)answer["data"]["sdp"]));

                // The unknown type is logged, and receiving the later candidate shows it has been
                // handled, so the log is complete when the capture ends.
                var log = Host.Capture(() =>
                {
                    b.Send("unknown");
                    b.Send("candidate", new { connectionId = "c1", candidate = "candidate:1", sdpMLineIndex = 0, sdpMid = "0" });
                    var candidate = a.Receive();
                    Assert.Equal(("candidate", "candidate:1"), ((string)candidate["type"], (string)candidate["data"]["candidate"]));
                });
                Assert.Contains("Unknown message type: unknown", log);

                a.Send("disconnect", connectionId: "c1");
                Assert.Equal(("disconnect", "c1"), Disconnected(b));
                Assert.Equal(("disconnect", "c1"), Disconnected(a));

                a.Send("offer", new { connectionId = "c2", sdp = "offer-sdp" });
                b.Receive();
                b.Send("answer", new { connectionId = "c2", sdp = "answer-sdp" });
                a.Receive();
                // Closing b's socket while c2 is open makes the server send a disconnect for c2 to
                // a.
                b.Close();
                Assert.Equal(("disconnect", "c2"), Disconnected(a));
            }
            server.StopServer();
        }

        static (string, string) Disconnected(Phone phone)
        {
            var message = phone.Receive();
            return ((string)message["type"], (string)message["connectionId"]);
        }

        [Fact]
        public void Answered_api_calls_start_play_mode_and_stream_the_game_at_the_phone_size()
        {
            // Named so that the "Audio Source Name" field can find it.
            var music = new GameObject("Music").AddComponent<AudioSource>();
            Time.deltaTime = 0.02f;
            // Ranges are typed as MIN-MAX, the way the stubbed slider reads them, so "100-5000"
            // becomes 100 and 5000.
            Open().Frame(null, "帧率=60", "分辨率缩小倍数=2", "视频码率=100-5000", "显示触摸位置=true", "音频源类型=AudioSource", "音频码率=10-500");
            Window.Frame(null, "Audio Source Name=Music");
            Window.Start();
            Host.Wait(() => File.Exists("Assets/PreviewQRCode.png"));

            using (var phone = new Phone(PreviewEditor.PreviewSettings.port))
            {
                phone.Receive();
                phone.Send("initResponse", new { width = 720, height = 1280 });
                // Each of the nine calls is answered with "answer " plus its method name, which
                // the assert below reads back through GetAppBaseInfo.
                for (var i = 0; i < 9; i++)
                {
                    var api = JObject.Parse((string)phone.Receive()["data"]);
                    phone.Send("apiResponse", new { moduleName = (string)api["moduleName"], methodName = (string)api["methodName"], msg = "answer " + api["methodName"] });
                }
                Host.Wait(() => Application.isPlaying, () => Window.Frame());

                Assert.Contains("预览已启动", Window.Frame());
                Assert.Equal("answer GetAppBaseInfo", WXSDKManagerHandler.GetAppBaseInfo());
                var manager = Object.FindObjectsOfType<PreviewManager>().Single();
                var video = manager.gameObject.GetComponent<VideoStreamSender>();
                // The phone's 720x1280, the typed scale of 2 and 60 fps end up on the video
                // sender.
                Assert.Equal((VideoStreamSource.Screen, 720, 1280, 2f, 60f), (video.source, video.textureSize.x, video.textureSize.y, video.scaleResolutionDown, video.frameRate));
                Assert.Equal((100u, 5000u), (video.minBitrate, video.maxBitrate));
                var audio = manager.gameObject.GetComponent<AudioStreamSender>();
                Assert.Equal((AudioStreamSource.AudioSource, music, 10u, 500u), (audio.source, audio.audioSource, audio.minBitrate, audio.maxBitrate));
                var broadcast = manager.gameObject.GetComponent<Broadcast>();
                Assert.Equal(new Component[] { video, audio, manager.gameObject.GetComponent<InputReceiver>() }, broadcast.streams);
                var signaling = manager.gameObject.GetComponent<SignalingManager>();
                Assert.Equal((RenderStreaming.Settings.signalingSettings, broadcast, true), (signaling.signalingSettings, signaling.handlers.Single(), signaling.running));

                Input.touches = new[] { new Touch { position = new Vector2(100, 200) } };
                typeof(PreviewManager).GetMethod("OnGUI", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
                Input.touches = new Touch[0];
                // A 20x20 box is centred on the touch with y flipped: x is 100 - 10 = 90 and y is
                // Screen.height - 200 - 10.
                Assert.Equal($"[box 90,{Screen.height - 210} 20x20]", GUI.TakeText());
            }
            // Removed so that later tests do not find it.
            Object.DestroyImmediate(music.gameObject);
        }

        [Fact]
        public void Unanswered_api_calls_time_out_into_play_mode_which_ends_when_the_phone_closes()
        {
            Open().Start();
            Host.Wait(() => File.Exists("Assets/PreviewQRCode.png"));
            var port = PreviewEditor.PreviewSettings.port;
            var phone = new Phone(port);
            phone.Receive();
            phone.Send("initResponse", new { width = 720, height = 1280 });
            // The nine calls are read but left unanswered.
            for (var i = 0; i < 9; i++) phone.Receive();

            // With 4 seconds per frame the calls time out after a few frames; the step is reset to
            // 0 afterwards.
            Time.deltaTime = 4f;
            var log = Host.Capture(() => Host.Wait(() => Application.isPlaying, () => Window.Frame()));
            Time.deltaTime = 0f;
            Assert.Contains("WXSDK初始化失败", log);
            Assert.Single(Object.FindObjectsOfType<PreviewManager>());

            // Closing the phone ends play mode, stops the server and removes the manager.
            phone.Close();
            Host.Wait(() => !Application.isPlaying, () => Window.Frame());
            Assert.False(Host.Listening(port));
            Assert.Empty(Object.FindObjectsOfType<PreviewManager>());
        }

        [Fact]
        public void A_taken_port_moves_the_server_package_and_qr_code_to_the_next_one()
        {
            // Port 8044 is held, so the port the preview reports must be a higher one.
            var taken = new TcpListener(IPAddress.Any, 8044);
            taken.Start();
            try
            {
                Open().Start();
                var port = PreviewEditor.PreviewSettings.port;

                Assert.True(port > 8044);
                Assert.Contains($"port: '{port}'", File.ReadAllText("previewDst/game.js"));
                // The QR server must have been asked to encode IP:port with the new port.
                Host.Wait(() => Host.QrRequests.Contains(PreviewEditor.PreviewSettings.IP + ":" + port));
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
