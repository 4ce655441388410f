/*
 * Passes preview log messages and warnings to Unity's Debug log unchanged.
 */
using UnityEngine;

namespace WeChatWASM.WeChatPreview
{
    public static class Logger
    {
        public static void Log(string message)
        {
            Debug.Log(message);
        }

        public static void LogWarning(string message)
        {
            Debug.LogWarning(message);
        }
    }
}
