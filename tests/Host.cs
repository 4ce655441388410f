/*
 * Shared set-up that drives the preview window without Unity. When the test assembly loads, it
 * makes the UnityProject folder beside the test binaries the working folder, clears its Assets and
 * previewDst, and starts a local QR code server whose address goes into an environment variable.
 * Tests then feed the window presses and entries one frame at a time, wait on conditions and play
 * the phone through a WebSocket client. Tests run one at a time because the window, play mode and
 * working folder are shared static state, which EditorTest winds down after each test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using WeChatWASM.WeChatPreview.Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeChatPreview.Tests
{
    // Plays the editor as example/ does: one copy of stubs/UnityProject as the working folder, and a local QR code server.
    internal static class Host
    {
        /// <summary>
        /// Each url queried at the QR server, in order, for tests to check.
        /// </summary>
        internal static readonly ConcurrentQueue<string> QrRequests = new ConcurrentQueue<string>();

        /// <summary>
        /// Runs once when the test assembly loads, before any test.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            var project = Path.Combine(AppContext.BaseDirectory, "UnityProject");
            Directory.SetCurrentDirectory(project);
            // Leftovers from an earlier run are removed so that waits on created files cannot pass
            // early.
            foreach (var folder in new[] { "Assets", "previewDst" })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Directory.CreateDirectory("Assets");

            var listener = new HttpListener();
            var port = FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Environment.SetEnvironmentVariable("WECHAT_PREVIEW_QRCODE_URL", $"http://127.0.0.1:{port}/?url=");
            // Every good request gets the same PNG of a blank 300x300 texture; a url starting with
            // "bad" gets a 404 and an empty body.
            var code = new Texture2D(300, 300);
            var png = code.EncodeToPNG();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var url = context.Request.QueryString["url"];
                    QrRequests.Enqueue(url);
                    context.Response.StatusCode = url.StartsWith("bad") ? 404 : 200;
                    context.Response.OutputStream.Write(png, 0, url.StartsWith("bad") ? 0 : png.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again before it is
            // returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static PreviewEditor Open()
        {
            typeof(PreviewEditor).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return (PreviewEditor)EditorWindow.focusedWindow;
        }

        /// <summary>
        /// The OnGUI call consumes queued presses and entries, so they must be queued before it;
        /// the drawn text is taken before Update runs.
        /// </summary>
        internal static string Frame(this PreviewEditor window, string press = null, params string[] entries)
        {
            if (press != null) GUI.Press(press);
            foreach (var entry in entries)
            {
                var parts = entry.Split('=', 2);
                GUI.Enter(parts[0], parts[1]);
            }
            try
            {
                window.OnGUI();
            }
            catch (ExitGUIException)
            {
            }
            var text = GUI.TakeText();
            window.Update();
            return text;
        }

        internal static void Start(this PreviewEditor window)
        {
            // Set first so that the run-in-background check is already met when start is pressed.
            PlayerSettings.runInBackground = true;
            window.Frame("开始运行", "导出路径=previewDst");
        }

        internal static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fails the test after 15 seconds; step runs between checks, for example a frame that lets
        /// the window advance.
        /// </summary>
        internal static void Wait(Func<bool> condition, Action step = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                step?.Invoke();
                Thread.Sleep(20);
            }
        }

        internal static string Capture(Action action, string until = null)
        {
            var output = Console.Out;
            var writer = new StringWriter();
            // Server threads may write while the test does, so output goes through a synchronized
            // writer. Locking that writer holds off writes while the text is read, and the console
            // is restored even on failure.
            var synchronized = TextWriter.Synchronized(writer);
            Console.SetOut(synchronized);
            try
            {
                action();
                if (until != null) Wait(() => { lock (synchronized) return writer.ToString().Contains(until); });
            }
            finally
            {
                Console.SetOut(output);
            }
            return writer.ToString();
        }
    }

    public abstract class EditorTest : IDisposable
    {
        protected PreviewEditor Window;

        protected PreviewEditor Open() => Window = Host.Open();

        public void Dispose()
        {
            // Play mode is left before the window closes, and after a 100 ms pause one more Update
            // runs on the closed window.
            if (Application.isPlaying) EditorApplication.ExitPlaymode();
            Window?.Close();
            Thread.Sleep(100);
            Window?.Update();
        }
    }

    internal sealed class Phone : IDisposable
    {
        readonly ClientWebSocket _socket = new ClientWebSocket();

        internal Phone(int port)
        {
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
        }

        /// <summary>
        /// A null data or connection id is left out, so Send("connect", connectionId: "c1") sends
        /// {"type":"connect","connectionId":"c1"}.
        /// </summary>
        internal void Send(string type, object data = null, string connectionId = null) =>
            _socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, data, connectionId }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        internal JObject Receive()
        {
            var buffer = new byte[65536];
            // Reads only the first chunk of one message, up to 64 KiB; a wait of more than 10
            // seconds throws.
            var result = _socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }

        internal void Close() => _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();

        public void Dispose() => _socket.Dispose();
    }
}
