/*
 * Drives the editor window that starts and stops a local game preview. Run starts a local server
 * on a port, points RenderStreaming signaling at that port, builds the preview package and then
 * shows a QR code that is either cached on disk or downloaded. When the connected client sends an
 * init message, OnInitResponse fires nine SDK queries and Update waits for their replies (or a 10
 * s timeout) before entering play mode. Play mode state changes then create or tear down the
 * PreviewManager. Static fields carry this state across play mode because SetAPI turns domain
 * reload off while the window is open.
 */
using System;
using System.IO;
using System.Reflection;
using App;
using LitJson;
using Unity.RenderStreaming;
using UnityEditor;
using UnityEngine;

namespace WeChatWASM.WeChatPreview.Editor
{
    /// <summary>
    /// Editor window that owns the preview lifecycle; PreviewPanel draws its UI and calls back into
    /// TogglePreview.
    /// </summary>
    public class PreviewEditor : EditorWindow
    {
        /// <summary>
        /// Shared settings asset; it is loaded or created on demand by InitPreviewSettings, so
        /// every entry point checks it first.
        /// </summary>
        public static PreviewSettings PreviewSettings;

        private Texture2D PreviewTexture
        {
            // Besides storing the texture, writes it to the PNG path that ReadQRCodeFromDisk reads
            // back, so a later run with the same IP and port can reuse it without downloading.
            set
            {
                _previewTexture = value;
                Repaint();
                var bytes = _previewTexture.EncodeToPNG();
                File.WriteAllBytes("Assets/PreviewQRCode.png", bytes);
                Debug.Log("[WeChat Preview] 预览二维码已生成：Assets/PreviewQRCode.png");
            }
        }

        /// <summary>
        /// Cache key for the QR code: LoadQRCodeDirectly downloads again whenever the current IP or
        /// port differs from these.
        /// </summary>
        private PreviewServer _webSocketServer;
        private string _lastIPAddress;
        private int _lastPort;
        private Texture2D _previewTexture;
        private PreviewManager _previewManager;

        /// <summary>
        /// Set by the init event and cleared in StopPreview; CreatePreview refuses to start while
        /// it is null.
        /// </summary>
        private static InitResponse _initResponse;
        /// <summary>
        /// True while waiting for the SDK query replies; Update enters play mode once the count
        /// drains or the timeout passes.
        /// </summary>
        private static bool _syncApiInit;
        // command
        private static bool _executeCommand, _enterPlayMode;
        // state
        private bool _isRunning;
        // memory value
        private bool _repair;
        /// <summary>
        /// Snapshot of the user's play mode options, taken by SetAPI(true) and restored by
        /// SetAPI(false).
        /// </summary>
        private static bool _enterPlayModeOptionsEnabled;
        private static EnterPlayModeOptions _enterPlayModeOptions;
        /// <summary>
        /// Outstanding SDK query replies; SyncAPIInit raises it to nine and each reply in
        /// OnAPIResponseEvent lowers it by one.
        /// </summary>
        private static int _initSyncCount;
        
        /// <summary>
        /// Seconds spent waiting for the SDK replies; reset at each Run and compared against
        /// Timeout in Update.
        /// </summary>
        private float _totalDeltaTime;
        const  float Timeout = 10f;
        
        [MenuItem("微信小游戏 / 在微信中预览", false, 104)]
        private static void Open()
        {
            Logger.Log("[WeChat Preview] Open");
            
            // Init must run before GetWindow, so that SetAPI still sees no open instance and
            // snapshots the user's original play mode options.
            Init();
            var window = (PreviewEditor)GetWindow(typeof(PreviewEditor), false, "在微信中预览", true);
            window.minSize = new Vector2(400, 800);
            window.ShowUtility();
        }
        
        private static void InitPreviewSettings()
        {
            PreviewSettings =
                AssetDatabase.LoadAssetAtPath<PreviewSettings>("Assets/PreviewSettings.asset");
            if (!PreviewSettings)
            {
                PreviewSettings = CreateInstance<PreviewSettings>();
                AssetDatabase.CreateAsset(PreviewSettings, "Assets/PreviewSettings.asset");
                AssetDatabase.SaveAssets();
            }
        }

        private static void Init()
        {
            if (!PreviewSettings)
            {
                InitPreviewSettings();
            }

            RenderStreamingSetup.SetWizardStartPopup(false);
            SetAPI(true);
        }

        private static void SetAPI(bool enable)
        {
            if (enable)
            {
                // 保存当前 API 调用结果
                if (!HasOpenInstances<PreviewEditor>())
                {
                    _enterPlayModeOptionsEnabled = EditorSettings.enterPlayModeOptionsEnabled;
                    _enterPlayModeOptions = EditorSettings.enterPlayModeOptions;
                }
            
                // 始终启用域重载选项
                EditorSettings.enterPlayModeOptionsEnabled = true;
                // Turning domain reload off keeps static fields such as _initResponse and
                // _syncApiInit alive when play mode starts.
                EditorSettings.enterPlayModeOptions = EnterPlayModeOptions.DisableDomainReload;
                Debug.Log("[WeChat Preview] Changed EnterPlayModeOptions.");
            }
            else
            {
                // 恢复之前 API 调用结果
                EditorSettings.enterPlayModeOptionsEnabled = _enterPlayModeOptionsEnabled;
                EditorSettings.enterPlayModeOptions = _enterPlayModeOptions;
                // The snapshot is cleared after the restore, so a later restore without a new
                // snapshot sets plain defaults.
                _enterPlayModeOptionsEnabled = false;
                _enterPlayModeOptions = EnterPlayModeOptions.None;
                
                Debug.Log("[WeChat Preview] Restored EnterPlayModeOptions.");
            }
        }
        
        // 窗口打开时执行
        // 事件监听器
        public void OnEnable()
        {
            Logger.Log("[WeChat Preview] OnEnable");

            // Run leaves _repair set when the RenderStreaming wizard checks stop it, so the next
            // enable tells the user to restart the preview.
            if (_repair)
            {
                _repair = false;
                Debug.LogWarning("[WeChat Preview] 环境已修复! 请重新启动预览！");
            }
            
            if (!PreviewSettings)
            {
                InitPreviewSettings();
            }
            EditorApplication.playModeStateChanged += OnPlayModeStateChanged;
            PreviewSettings.ipList = AppHelper.GetLocalIpAddresses().ToArray();
            // The network-change handler is registered only outside Windows; on Windows the IP
            // list is refreshed with the panel's refresh button.
            if (Application.platform != RuntimePlatform.WindowsEditor)
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
                    EditorWindow_NetworkAddressChanged;
            }

            WeChatWASM.WXEventCenter.AddListener<string>(WXEvent.OnInvokeHandlerMethod, OnAPIResponseEvent);
            WeChatWASM.WXEventCenter.AddListener<InitResponse>(WXEvent.OnReceiveGameStartWait, OnInitResponse);
        }
        
        // 延迟调用
        public void Update()
        {
            if (_syncApiInit)
            {
                // Example: nine replies arrive after 1.2 s, the count drops from 9 to 0 and play
                // mode starts with a timing log. If only seven arrive, the count stays at 2 and
                // play mode starts at 10 s with a warning.
                if (_initSyncCount == 0 || _totalDeltaTime >= Timeout)
                {
                    if (_totalDeltaTime >= Timeout)
                    {
                        Debug.LogWarning("[WeChat Preview] WXSDK初始化失败！InitSyncCount: " + _initSyncCount);
                    }
                    else
                    {
                        Debug.Log("[WeChat Preview] WXSDK初始化时间: " + _totalDeltaTime);
                    }
                    EditorApplication.EnterPlaymode();
                    _syncApiInit = false;
                }
                else
                {
                   _totalDeltaTime += Time.deltaTime;
                }
            }

            // Applies a request recorded by RequestPlayModeChange; the flag is cleared so the
            // command runs only once.
            if (!_executeCommand)
                return;
            if (_enterPlayMode)
                EditorApplication.EnterPlaymode();
            else
                EditorApplication.ExitPlaymode();
            _executeCommand = false;
        }

        private static void SyncAPIInit()
        {
            Logger.LogWarning("SyncAPIInit");
            // The count is raised after each call, so after all nine queries it stands at nine,
            // one per expected reply.
            _initSyncCount = 0;
            WXSDKManagerHandler.GetAppAuthorizeSetting();
            _initSyncCount++;
            WXSDKManagerHandler.GetWindowInfo();
            _initSyncCount++;
            WXSDKManagerHandler.GetSystemSetting();
            _initSyncCount++;
            WXSDKManagerHandler.GetSystemInfoSync();
            _initSyncCount++;
            WXSDKManagerHandler.GetMenuButtonBoundingClientRect();
            _initSyncCount++;
            WXSDKManagerHandler.GetLaunchOptionsSync();
            _initSyncCount++;
            WXSDKManagerHandler.GetEnterOptionsSync();
            _initSyncCount++;
            WXSDKManagerHandler.GetDeviceInfo();
            _initSyncCount++;
            WXSDKManagerHandler.GetAppBaseInfo();
            _initSyncCount++;
        }


        // 窗口关闭时执行
        // 事件监听器销毁
        public void OnDisable()
        {
            Logger.Log("[WeChat Preview] OnDisable");
            EditorApplication.playModeStateChanged -= OnPlayModeStateChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -=
                EditorWindow_NetworkAddressChanged;
            WeChatWASM.WXEventCenter.RemoveListener<string>(WXEvent.OnInvokeHandlerMethod, OnAPIResponseEvent);
            WeChatWASM.WXEventCenter.RemoveListener<InitResponse>(WXEvent.OnReceiveGameStartWait, OnInitResponse);
        }

        // API 返回事件
        // 避免过多事件在播放模式进行异步分发导致编辑器崩溃
        private static void OnAPIResponseEvent(string message)
        {
            Logger.Log("[WeChat Preview] OnAPIResponseEvent: " + message);
            
            // The message is JSON with methodName and msg fields, and the parsed reply is routed
            // to the SDK handler of that name.
            var messageParams = JsonMapper.ToObject<SendMessageParams>(message);
 
            WXSDKManagerHandler.CallHandlerMethodByName(messageParams.methodName, messageParams.msg);
            
            // Replies only count down while the init wait is active; later replies are dispatched
            // but not counted.
            if (_syncApiInit)
                _initSyncCount--;
        }

        // 窗口销毁时执行
        // 停止播放和状态重置
        public void OnDestroy()
        {
            Logger.Log("[WeChat Preview] OnDestroy");
            // Play mode is left before StopPreview so the manager and server are torn down outside
            // play; ReturnDefault then restores the options.
            if (EditorApplication.isPlaying)
            {
                EditorApplication.ExitPlaymode();
            }
            StopPreview();

            ReturnDefault();
        }

        // 窗口销毁时调用
        // 返回默认设置
        private static void ReturnDefault()
        {
            SetAPI(false);
        }

        // 播放模式状态
        // 对应播放,停止等操作
        // After EnterPlaymode, the play mode state is changed to EnteredPlaymode, along with a call to PlayModeStateChange.EnteredPlaymode.
        // After ExitPlaymode, the play mode state is changed to ExitingPlaymode, along with a call to PlayModeStateChange.ExitingPlaymode.

        private void OnPlayModeStateChanged(PlayModeStateChange state)
        {
            switch (state)
            {
                // Play mode is entered by Update after the SDK wait, so this is where the preview
                // manager is built; leaving play mode stops the whole preview.
                case PlayModeStateChange.EnteredPlayMode:
                    Logger.LogWarning("[WeChat Preview] Enter Play Mode");
                    CreatePreview();
                    break;
                case PlayModeStateChange.ExitingPlayMode:
                    Logger.LogWarning("[WeChat Preview] Exit Play Mode");
                    StopPreview();
                    break;
                case PlayModeStateChange.EnteredEditMode:
                    break;
                case PlayModeStateChange.ExitingEditMode:
                    break;
                default:
                    // Any state outside the four known values throws.
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        // 绘制界面
        public void OnGUI()
        {
            PreviewPanel.DrawSettingsGui(PreviewSettings, _isRunning, _previewTexture, TogglePreview);
        }

        // 运行游戏
        private void Run()
        {
            Debug.Log("[WeChat Preview] 开始运行");

            // _repair is set before the wizard checks and cleared only if they pass, so an early
            // return leaves it set for OnEnable.
            _repair = true;

            if (RenderStreamingSetup.RunWizardChecks())
            {
                return;
            }

            _repair = false;

            _isRunning = true;
            
            
            // These globals tell the runtime that a preview is active and where the package is
            // built; StopPreview resets them.
            WeChatWASM.WXRuntimeExtEnvDef.IsPreviewing = true;
            WeChatWASM.WXRuntimeExtEnvDef.PreviewDst = AppHelper.ResolvePath(PreviewSettings.dst);

            _totalDeltaTime = 0f;
            // 8044 is passed to the server, but the port it actually uses comes back from
            // StartServer and is the one stored and used afterwards.
            _webSocketServer = new PreviewServer(8044);
            PreviewSettings.port = _webSocketServer.StartServer();
            SetRenderStreaming(PreviewSettings.port);
            PreviewBuilder.BuildLocalPreview(PreviewSettings.dst);
            LoadQRCodeDirectly();
        }

        private Texture2D ReadQRCodeFromDisk()
        {
            Logger.Log("ReadQRCodeFromDisk");
            var filePath = "Assets/PreviewQRCode.png";
            // Returns null when no cached file exists; LoadImage resizes the 2x2 placeholder to
            // the image's real size.
            if (!File.Exists(filePath)) return null;
            var fileData = File.ReadAllBytes(filePath);
            var tex = new Texture2D(2, 2);
            tex.LoadImage(fileData); // 自动调整尺寸
            Logger.Log("[WeChat Preview] Texture loaded from: " + filePath);
            return tex;
        }

        // 加载二维码
        private void LoadQRCodeDirectly()
        {
            _previewTexture = ReadQRCodeFromDisk();
            // The cached image is used only if the file loaded and the IP and port match the last
            // download. The first run of a session always downloads, because _lastIPAddress starts
            // null.
            if (_lastIPAddress == PreviewSettings.IP && _lastPort == PreviewSettings.port && _previewTexture)
            {
                Debug.Log("[WeChat Preview] 已使用缓存二维码！");
            }
            else
            {
                _lastIPAddress = PreviewSettings.IP;
                _lastPort = PreviewSettings.port;
                QrCodeLoader.DownloadQrCode(PreviewSettings.IP, PreviewSettings.port,
                    tex => { PreviewTexture = tex; });
            }
        }

        private void EditorWindow_NetworkAddressChanged(object sender, EventArgs e)
        {
            Logger.LogWarning("OnNetworkChange");
            if (PreviewSettings)
            {
                // The selection is reset to the first address, because the rebuilt list may be
                // shorter or in a different order.
                PreviewSettings.ipIndex = 0;
            }

            // 选取 IP
            PreviewSettings.ipList = AppHelper.GetLocalIpAddresses().ToArray();
        }

        /// <summary>
        /// 开始传输使用的设置
        /// </summary>
        private RenderStreamingSettings CreateRenderStreamingSettings(int port)
        {
            var settings =
                AssetDatabase.LoadAssetAtPath<RenderStreamingSettings>("Assets/RenderStreamingSettings.asset");
            if (!settings)
            {
                settings = CreateInstance<RenderStreamingSettings>();
                // automaticStreaming is turned off only when the asset is newly created; an
                // existing asset keeps its value.
                settings.automaticStreaming = false;
                AssetDatabase.CreateAsset(settings, "Assets/RenderStreamingSettings.asset");
            }

            // Signaling is always rewritten to a WebSocket on localhost at the given port, with a
            // single public STUN server for ICE.
            settings.signalingSettings =
                new WebSocketSignalingSettings(String.Format("ws://localhost:{0}", port),
                    new IceServer[] { new IceServer(new[] { "stun:stun.l.google.com:19302" }) });
            AssetDatabase.SaveAssets();
            return settings;
        }

        private void SetRenderStreaming(int port)
        {
            var settings = CreateRenderStreamingSettings(port);

            var type = typeof(RenderStreaming);

            // 获取静态属性的 PropertyInfo
            var staticProperty =
                type.GetProperty("Settings", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            if (staticProperty != null)
            {
                staticProperty.SetValue(null, settings);
                Debug.Log("[WeChat Preview] RenderStreaming Settings have been changed.");
            }
            else
            {
                Debug.LogError("[WeChat Preview] Unable to find RenderStreaming.Settings property.");
            }
        }

        private void OnInitResponse(InitResponse response)
        {
            // Only arms the wait here; Update enters play mode once the replies are in.
            _syncApiInit = true;
            _initResponse = response;
            SyncAPIInit();
        }

        // 进入播放模式时执行
        private void CreatePreview()
        {
            // Without an init response there is no width and height for the manager, so the
            // preview stops here with an error.
            if (_initResponse == null)
            {
                Debug.LogError("[WeChat Preview] 预览插件未开始运行或连接建立失败.");
                return;
            }
            // The QR code is read from disk again and dimmed for the play mode display drawn in
            // PreviewPanel.
            _previewTexture = ReadQRCodeFromDisk();
            PreviewPanel.BuildOverlayTexture(_previewTexture);
            Repaint();
            CreatePreviewManager();
        }

        private void CreatePreviewManager()
        {
            // Only one manager exists at a time; StopPreview destroys it and clears the field so a
            // later run can create a new one.
            if (_previewManager != null)
            {
                Debug.LogWarning("[WeChat Preview] PreviewManager Created.");
                return;
            }
            _previewManager = new GameObject("Preview Manager").AddComponent<PreviewManager>();
            // DontDestroyOnLoad keeps the manager alive across scene loads during play mode.
            DontDestroyOnLoad(_previewManager);

            _previewManager.Init(PreviewSettings, _initResponse.width, _initResponse.height);
        }

        // 停止运行
        private void StopPreview()
        {
            Debug.Log("[WeChat Preview] 停止运行");
            _isRunning = false;

            WeChatWASM.WXRuntimeExtEnvDef.IsPreviewing = false;
            WeChatWASM.WXRuntimeExtEnvDef.PreviewDst = string.Empty;
            

            _syncApiInit = false;
            if (_webSocketServer != null)
            {
                _webSocketServer.StopServer();
                _webSocketServer = null;
            }

            _initResponse = null;

            if (_previewManager != null)
            {
                // DestroyImmediate is used because this can run outside play mode, for example
                // from OnDestroy or TogglePreview.
                DestroyImmediate(_previewManager.gameObject);
                _previewManager = null;
            }
        }


        // 开始和停止运行
        internal void TogglePreview()
        {
            if (_isRunning)
            {
                // While playing, leaving play mode is enough: the ExitingPlayMode event calls
                // StopPreview.
                if (EditorApplication.isPlaying)
                {
                    EditorApplication.ExitPlaymode();
                }
                else
                {
                    StopPreview();
                }
            }
            else
            {
                Run();
            }
        }

        // 设置播放模式
        internal static void RequestPlayModeChange(bool enter)
        {
            // Only records the request; the next Update of an open window performs it.
            _executeCommand = true;
            _enterPlayMode = enter;
        }
    }

    /// <summary>
    /// The next three types carry WebRTC offer, answer and ICE candidate fields for signaling.
    /// </summary>
    public class Offer
    {
        public string connectionId;
        public string sdp;
        public long timestamp;
        public bool polite;
    }

    public class Answer
    {
        public string connectionId;
        public string sdp;
        public long timestamp;
    }

    public class Candidate
    {
        public string connectionId;
        public string candidate;
        public int sdpMLineIndex;
        public string sdpMid;
        public long timestamp;
    }

    /// <summary>
    /// Client view size, passed to PreviewManager.Init as width and height.
    /// </summary>
    public class InitResponse
    {
        public int width;
        public int height;
    }

    /// <summary>
    /// Base for the WebSocket messages; type tells which subclass a message is.
    /// </summary>
    public abstract class WSInfo
    {
        public string type;
    }

    public class InitInfo : WSInfo
    {
        public string orientation;
        public float scaleFactor;
    }
    
    public class APIInvokeInfo : WSInfo
    {
        public string data;
    }

    public class DisconnectInfo : WSInfo
    {
        public string connectionId;
    }

    public class ErrorInfo : WSInfo
    {
        public string message;
    }

    public class ConnectInfo : WSInfo
    {
        public string connectionId;
        public bool polite;
    }

    public class OfferInfo : WSInfo
    {
        public string from;
        public string to;
        public Offer data;
    }

    public class AnswerInfo : WSInfo
    {
        public string from;
        public string to;
        public Answer data;
    }

    public class CandidateInfo : WSInfo
    {
        public string from;
        public string to;
        public Candidate data;
    }

    /// <summary>
    /// Shape of the JSON in OnAPIResponseEvent; only methodName and msg are read there.
    /// </summary>
    public class SendMessageParams
    {
        public string moduleName;
        public string methodName;
        public string msg;
    }
}
