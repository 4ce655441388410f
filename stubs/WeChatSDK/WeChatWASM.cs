// Stand-in for the WeChat mini-game SDK (WeChatWASM): its event bus with the preview hand-over, the API calls that go to the phone, and the converter's steps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace WeChatWASM
{
    public enum WXEvent
    {
        OnAPIInvoke,
        InitCommandCallback,
        ExecuteCommandCallback,
        OnInvokeHandlerMethod,
        OnReceiveGameStartWait
    }

    public static class WXEventCenter
    {
        static readonly Dictionary<WXEvent, Delegate> Listeners = new Dictionary<WXEvent, Delegate>();

        static readonly Dictionary<WXEvent, WXEvent> HandOver = new Dictionary<WXEvent, WXEvent>
        {
            { WXEvent.InitCommandCallback, WXEvent.OnReceiveGameStartWait },
            { WXEvent.ExecuteCommandCallback, WXEvent.OnInvokeHandlerMethod }
        };

        public static void AddListener<T>(WXEvent eventType, Action<T> handler)
        {
            lock (Listeners)
            {
                Listeners[eventType] = Delegate.Combine(Listeners.GetValueOrDefault(eventType), handler);
            }
        }

        public static void RemoveListener<T>(WXEvent eventType, Action<T> handler)
        {
            lock (Listeners)
            {
                Listeners[eventType] = Delegate.Remove(Listeners.GetValueOrDefault(eventType), handler);
            }
        }

        public static void Broadcast<T>(WXEvent eventType, T arg)
        {
            Delegate listeners;
            lock (Listeners)
            {
                listeners = Listeners.GetValueOrDefault(eventType);
            }
            (listeners as Action<T>)?.Invoke(arg);
            if (HandOver.TryGetValue(eventType, out var next))
            {
                Broadcast(next, arg);
            }
        }
    }

    public static class WXRuntimeExtEnvDef
    {
        public static bool IsPreviewing;
        public static string PreviewDst;
    }

    public static class WXSDKManagerHandler
    {
        static readonly ConcurrentDictionary<string, string> Answers = new ConcurrentDictionary<string, string>();

        public static string GetAppAuthorizeSetting() => Invoke(nameof(GetAppAuthorizeSetting));

        public static string GetWindowInfo() => Invoke(nameof(GetWindowInfo));

        public static string GetSystemSetting() => Invoke(nameof(GetSystemSetting));

        public static string GetSystemInfoSync() => Invoke(nameof(GetSystemInfoSync));

        public static string GetMenuButtonBoundingClientRect() => Invoke(nameof(GetMenuButtonBoundingClientRect));

        public static string GetLaunchOptionsSync() => Invoke(nameof(GetLaunchOptionsSync));

        public static string GetEnterOptionsSync() => Invoke(nameof(GetEnterOptionsSync));

        public static string GetDeviceInfo() => Invoke(nameof(GetDeviceInfo));

        public static string GetAppBaseInfo() => Invoke(nameof(GetAppBaseInfo));

        public static void CallHandlerMethodByName(string methodName, string msg) => Answers[methodName] = msg;

        static string Invoke(string methodName)
        {
            if (WXRuntimeExtEnvDef.IsPreviewing)
            {
                WXEventCenter.Broadcast(WXEvent.OnAPIInvoke, JsonConvert.SerializeObject(new { moduleName = nameof(WXSDKManagerHandler), methodName }));
            }
            return Answers.GetValueOrDefault(methodName);
        }
    }

    public static class WXConvertCore
    {
        public static void ModifyWeChatConfigs(bool isInit) => Step($"ModifyWeChatConfigs({isInit})");

        public static void ModifySDKFile() => Step(nameof(ModifySDKFile));

        public static void ClearFriendRelationCode() => Step(nameof(ClearFriendRelationCode));

        public static void GameJsPlugins() => Step(nameof(GameJsPlugins));

        public static void convertDataPackageJS() => Step(nameof(convertDataPackageJS));

        /// <summary>
        /// The converter steps here only log their name and the preview destination and write no
        /// files, unlike the real converter, which edits the exported package.
        /// </summary>
        static void Step(string name) => Debug.Log($"[WXConvertCore] {name}: {WXRuntimeExtEnvDef.PreviewDst}");
    }
}
