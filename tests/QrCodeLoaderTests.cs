/*
 * Checks that QrCodeLoader passes a 256x256 texture to its callback for a reachable address, and
 * that on failure it logs an HTTP 404 and skips the callback. It also checks that restarting the
 * preview with the same IP and port reuses the saved PNG without a new request.
 */
using System.IO;
using App;
using UnityEngine;
using WeChatWASM.WeChatPreview.Editor;
using Xunit;

namespace WeChatPreview.Tests
{
    public class QrCodeLoaderTests : EditorTest
    {
        [Fact]
        public void Download_hands_a_256_texture_to_the_callback()
        {
            Texture2D code = null;
            QrCodeLoader.DownloadQrCode("127.0.0.1", 1, texture => code = texture);

            // The download completes later, so the test polls until the callback has run.
            Host.Wait(() => code != null);
            Assert.Equal((256, 256), (code.width, code.height));
        }

        [Fact]
        public void An_error_status_is_logged_and_calls_nothing_back()
        {
            var called = false;
            var log = Host.Capture(() => QrCodeLoader.DownloadQrCode("bad", 1, texture => called = true), "Error:");

            Assert.Contains("Error: HTTP/1.1 404", log);
            Assert.False(called);
        }

        [Fact]
        public void A_later_start_with_the_same_ip_and_port_uses_the_saved_code()
        {
            File.Delete("Assets/PreviewQRCode.png");
            Open().Start();
            Host.Wait(() => File.Exists("Assets/PreviewQRCode.png"));
            Window.Frame("停止运行");
            // Counting requests after the first start shows that the second start makes no new
            // one.
            var requests = Host.QrRequests.Count;

            var log = Host.Capture(() => Window.Start());

            Assert.Contains("已使用缓存二维码", log);
            Assert.Equal(requests, Host.QrRequests.Count);
        }
    }
}
