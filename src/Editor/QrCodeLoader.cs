/*
 * Downloads a QR code image for a given host and port and hands it to a callback as a 256×256
 * texture.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Task = System.Threading.Tasks.Task;

namespace App
{
    internal static class QrCodeLoader
    {
        /// <summary>
        /// An environment variable can override the service base address; the host and port are
        /// appended as "IP:port".
        /// </summary>
        static readonly string BaseURL = Environment.GetEnvironmentVariable("WECHAT_PREVIEW_QRCODE_URL") ?? "https://game.weixin.qq.com/cgi-bin/gamewxagsettingwap/getwxagappqrcodeforunitybox?url=";

        /// <summary>
        /// Declared async void, so callers cannot await it; on failure the callback is never
        /// invoked.
        /// </summary>
        internal static async void DownloadQrCode(string IP, int port, Action<Texture2D> callback)
        {
            using (UnityWebRequest www = UnityWebRequest.Get(BaseURL + IP + ":" + port.ToString()))
            {
                var asyncOperation = www.SendWebRequest();

                // Yields between polls so the editor stays responsive while the request runs.
                while (!asyncOperation.isDone)
                {
                    await Task.Yield();
                }

                if ((www.result == UnityWebRequest.Result.ConnectionError) || (www.result == UnityWebRequest.Result.ProtocolError))
                {
                    Debug.LogError("Error: " + www.error);
                }
                else
                {
                    var bytes = www.downloadHandler.data;
                    // The 2×2 size is only an initial size; LoadImage resizes the texture to match
                    // the decoded image.
                    Texture2D qrCode = new Texture2D(2, 2);
                    ImageConversion.LoadImage(qrCode,bytes);
                    qrCode = AppHelper.ResizeTexture(qrCode, 256, 256);
                    callback?.Invoke(qrCode);
                }
            }
        }
    }
}
