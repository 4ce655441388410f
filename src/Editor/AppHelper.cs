/*
 * Editor helpers for the preview: they make configured paths absolute under the Unity project
 * folder, list this machine's IPv4 addresses and scale a texture through a temporary render
 * texture. ResolvePath keeps a path the running editor platform treats as absolute and joins any
 * other onto the project folder, which is computed once and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;

namespace App
{
    internal static class AppHelper
    {
        private static string _cachedProjectPath;
        /// <summary>
        /// For a dataPath of "/proj/Assets" this gives "/proj/", the folder that holds Assets.
        /// </summary>
        static string GetProjectPath() => _cachedProjectPath = _cachedProjectPath ?? Path.GetFullPath(Application.dataPath + "/../");

        internal static List<string> GetLocalIpAddresses()
        {
            List<string> addresses = new List<string>();
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                addresses.AddRange(interfaces.Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                    .Select(ni => ni.GetIPProperties()).SelectMany(ipProperties => ipProperties.UnicastAddresses, (ipProperties, ipAddress) => new { ipProperties, ipAddress })
                    .Where(t => t.ipAddress.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(t.ipAddress.Address))
                    .Select(t => t.ipAddress.Address.ToString()));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[WeChat Preview] GetIPAddress Error: " + ex.Message);
            }
            return addresses;
        }

        static bool OSIsAbsolutePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            // Only the Windows and macOS editors are checked, and elsewhere every path counts as
            // relative, though Path.Combine still returns a rooted second argument unchanged.
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsEditor:
                    if (Path.IsPathRooted(path)) return true;
                    break;
                case RuntimePlatform.OSXEditor:
                    if (path.StartsWith("/")) return true;
                    break;
            }
            return false;
        }

        internal static string ResolvePath(string path)
        {
            return OSIsAbsolutePath(path) ? path : Path.Combine(GetProjectPath(), path);
        }

        internal static Texture2D ResizeTexture(Texture2D originalTexture, int width, int height)
        {
            if (originalTexture == null) return null;

            RenderTexture tempRT = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);

            Graphics.Blit(originalTexture, tempRT);

            // ReadPixels copies from the active render texture, so the temporary one is active
            // only for the read; then the previous one is restored and the temporary one released.
            RenderTexture previousRT = RenderTexture.active;
            RenderTexture.active = tempRT;

            Texture2D resizedTexture = new Texture2D(width, height, originalTexture.format, false);
            resizedTexture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            resizedTexture.Apply();

            RenderTexture.active = previousRT;
            RenderTexture.ReleaseTemporary(tempRT);

            return resizedTexture;
        }
    }
}
