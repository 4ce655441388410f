// Stand-in for the Unity Render Streaming package (Unity.RenderStreaming): settings and components that keep what they are given; no WebRTC here.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.RenderStreaming
{
    public enum AudioStreamSource
    {
        AudioListener = 0,
        AudioSource = 1,
        Microphone = 2,
        APIOnly = 3
    }

    public enum VideoStreamSource
    {
        Screen = 1
    }

    public static class RenderStreaming
    {
        /// <summary>
        /// Nothing here assigns Settings, so it stays null in this stub, unlike the package, which
        /// gives the project's Render Streaming settings.
        /// </summary>
        public static RenderStreamingSettings Settings { get; private set; }
    }

    public class RenderStreamingSettings : ScriptableObject
    {
        public bool automaticStreaming = true;
        public WebSocketSignalingSettings signalingSettings;
    }

    public abstract class SignalingSettings
    {
    }

    public class WebSocketSignalingSettings : SignalingSettings
    {
        public WebSocketSignalingSettings(string url, IceServer[] iceServers)
        {
            this.url = url;
            this.iceServers = iceServers;
        }

        public string url { get; }

        public IceServer[] iceServers { get; }
    }

    public class IceServer
    {
        public IceServer(string[] urls)
        {
            this.urls = urls;
        }

        public string[] urls { get; }
    }

    public class VideoStreamSender : MonoBehaviour
    {
        public VideoStreamSource source { get; set; }

        public float scaleResolutionDown { get; set; }

        public Vector2Int textureSize { get; private set; }

        public float frameRate { get; private set; }

        public uint minBitrate { get; private set; }

        public uint maxBitrate { get; private set; }

        public void SetTextureSize(Vector2Int size) => textureSize = size;

        public void SetFrameRate(float frameRate) => this.frameRate = frameRate;

        public void SetBitrate(uint minBitrate, uint maxBitrate)
        {
            this.minBitrate = minBitrate;
            this.maxBitrate = maxBitrate;
        }
    }

    public class AudioStreamSender : MonoBehaviour
    {
        public AudioStreamSource source { get; set; }

        public AudioListener audioListener { get; set; }

        public AudioSource audioSource { get; set; }

        public int sourceDeviceIndex { get; set; }

        public uint minBitrate { get; private set; }

        public uint maxBitrate { get; private set; }

        public void SetBitrate(uint minBitrate, uint maxBitrate)
        {
            this.minBitrate = minBitrate;
            this.maxBitrate = maxBitrate;
        }
    }

    public class InputReceiver : MonoBehaviour
    {
    }

    public abstract class SignalingHandlerBase : MonoBehaviour
    {
    }

    public class Broadcast : SignalingHandlerBase
    {
        public List<Component> streams { get; } = new List<Component>();

        public void AddComponent(Component component) => streams.Add(component);
    }

    public class SignalingManager : MonoBehaviour
    {
        public SignalingSettings signalingSettings { get; private set; }

        public List<SignalingHandlerBase> handlers { get; } = new List<SignalingHandlerBase>();

        public bool running { get; private set; }

        public void SetSignalingSettings(SignalingSettings settings) => signalingSettings = settings;

        public void AddSignalingHandler(SignalingHandlerBase handlerBase) => handlers.Add(handlerBase);

        /// <summary>
        /// Only sets running in this stub; the package's Run starts signaling and hands connections
        /// to the added handlers.
        /// </summary>
        public void Run() => running = true;
    }
}
