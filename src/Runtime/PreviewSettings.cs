/*
 * Holds one preview configuration as a ScriptableObject asset. It carries app and destination
 * strings, orientation, video and audio stream limits, and the audio source choice that
 * PreviewManager reads. It also holds the server address list with a selected index and a port.
 */
using Unity.RenderStreaming;
using UnityEngine;

namespace WeChatWASM.WeChatPreview
{
    public class PreviewSettings : ScriptableObject
    {
        public string appid = "";
        public string dst = "previewDst";
        public Orientation orientation = Orientation.Portrait;
        public float framerate = 30;
        public float minVideoBitrate = 0;
        public float maxVideoBitrate = 10000;
        public int scaleFactorIndex = 0;
        public bool showPointer = false;
        public AudioStreamSource audioStreamSource = AudioStreamSource.APIOnly;
        public string audioListenerName = "";
        public string audioSourceName = "";
        public string microphoneDeviceIndex = "";
        public float minAudioBitrate = 0;
        public float maxAudioBitrate = 1000;
        public string[] ipList = new string[0];
        public int ipIndex = 0;
        public int port = 8044;

        /// <summary>
        /// A null list or an index outside ipList gives an empty string instead of throwing.
        /// </summary>
        public string IP => ipList != null && ipIndex >= 0 && ipIndex < ipList.Length ? ipList[ipIndex] : "";

        public int ScaleFactor => 1 << scaleFactorIndex;
    }
}
