/*
 * Sets up live preview streaming on this component's GameObject. Init adds a screen video sender,
 * an audio sender configured from a PreviewSettings asset, and an input receiver. It hangs all
 * three on one Broadcast handler and starts a SignalingManager with the project's signaling
 * settings. Each Init call adds another full set of components. The kept settings let OnGUI draw a
 * marker at each touch when showPointer is set.
 */
using Unity.RenderStreaming;
using UnityEngine;

namespace WeChatWASM.WeChatPreview
{
    public class PreviewManager : MonoBehaviour
    {
        private PreviewSettings _settings;

        public void Init(PreviewSettings settings, int width, int height)
        {
            _settings = settings;

            var videoSender = gameObject.AddComponent<VideoStreamSender>();
            videoSender.source = VideoStreamSource.Screen;
            videoSender.SetTextureSize(new Vector2Int(width, height));
            // ScaleFactor is a power of two, so scaleFactorIndex 0, 1 or 2 gives a scale-down of
            // 1, 2 or 4, the divisor the log line below prints.
            videoSender.scaleResolutionDown = settings.ScaleFactor;
            videoSender.SetFrameRate(settings.framerate);
            videoSender.SetBitrate((uint)settings.minVideoBitrate, (uint)settings.maxVideoBitrate);

            var audioSender = gameObject.AddComponent<AudioStreamSender>();
            audioSender.source = settings.audioStreamSource;
            switch (settings.audioStreamSource)
            {
                case AudioStreamSource.AudioListener:
                    // Find yields null for an unknown name, and ?. then leaves the listener null
                    // rather than throwing.
                    audioSender.audioListener = GameObject.Find(settings.audioListenerName)?.GetComponent<AudioListener>();
                    break;
                case AudioStreamSource.AudioSource:
                    audioSender.audioSource = GameObject.Find(settings.audioSourceName)?.GetComponent<AudioSource>();
                    break;
                case AudioStreamSource.Microphone:
                    // A blank or non-numeric entry fails to parse and leaves deviceIndex at 0.
                    int.TryParse(settings.microphoneDeviceIndex, out var deviceIndex);
                    audioSender.sourceDeviceIndex = deviceIndex;
                    break;
            }
            audioSender.SetBitrate((uint)settings.minAudioBitrate, (uint)settings.maxAudioBitrate);

            var inputReceiver = gameObject.AddComponent<InputReceiver>();

            var broadcast = gameObject.AddComponent<Broadcast>();
            broadcast.AddComponent(videoSender);
            broadcast.AddComponent(audioSender);
            broadcast.AddComponent(inputReceiver);

            var signalingManager = gameObject.AddComponent<SignalingManager>();
            signalingManager.SetSignalingSettings(RenderStreaming.Settings.signalingSettings);
            signalingManager.AddSignalingHandler(broadcast);
            signalingManager.Run();

            Logger.Log($"[WeChat Preview] PreviewManager: {width}x{height} / {settings.ScaleFactor}, {settings.framerate} fps");
        }

        private void OnGUI()
        {
            if (!_settings || !_settings.showPointer) return;

            for (var i = 0; i < Input.touchCount; i++)
            {
                var position = Input.GetTouch(i).position;
                // Touch y grows upward but GUI rects grow downward, hence the flip. With height
                // 1920, a touch at (100, 1800) gives a 20-pixel box at (90, 110), centred on the
                // touch.
                GUI.Box(new Rect(position.x - 10, Screen.height - position.y - 10, 20, 20), "");
            }
        }
    }
}
