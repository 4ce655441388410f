/*
 * Fills placeholders in the copied mini-game project files, using plain text substitution in some
 * places and regular-expression substitution in others. Each public method checks the path, looks
 * up a rule keyed by an enum value, reads the entire file, substitutes text, and writes the whole
 * result back. If a substitution changes nothing, a warning is logged but the file is still
 * rewritten. The methods keep no state between calls, so callers can apply several rules to the
 * same file one after another.
 */
using System.Collections.Generic;
using System.IO;
using WeChatWASM.WeChatPreview.Editor;
using Logger = WeChatWASM.WeChatPreview.Logger;

namespace App
{
    internal static class ConfigPatcher
    {
        /// <summary>
        /// Uses an expression body, so the dictionary is rebuilt on every access and reads the
        /// current PreviewSettings values at that moment. Each tuple holds the literal to find, the
        /// value to insert, and a fallback used when that value is empty.
        /// </summary>
        private static Dictionary<ConnectionState, System.Tuple<string, string, string>> ConfigMap => new Dictionary<ConnectionState, System.Tuple<string, string, string>>
        {
            { ConnectionState.None, new System.Tuple<string, string, string>("$APP_ID", PreviewEditor.PreviewSettings.appid, "<DEFAULT_APP_ID>") },
            { ConnectionState.Connected, new System.Tuple<string, string, string>("$IP", PreviewEditor.PreviewSettings.IP, "localhost") },
            { ConnectionState.Pending, new System.Tuple<string, string, string>("$PORT", PreviewEditor.PreviewSettings.port.ToString(), "8044") },
            { ConnectionState.Failed, new System.Tuple<string, string, string>("3.5.1", "latest", null) }
        };

        /// <summary>
        /// Replaces every exact occurrence of the rule's placeholder, for example "$PORT" with the
        /// configured port or "3.5.1" with "latest". An enum value with no entry in the map throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static void ReplaceConfig(string filePath, ConnectionState type)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new System.ArgumentException("[WeChat Preview] File path cannot be null or empty.", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new System.IO.FileNotFoundException("[WeChat Preview] The specified file does not exist.", filePath);
            }

            if (ConfigMap.TryGetValue(type, out var content))
            {
                var placeHolder = content.Item1;
                var replaceHolder = content.Item2;
                var replaceHolderDefault = content.Item3;
                var origin = ReadText(filePath);
                // Only an empty string triggers the fallback, so an empty appid becomes
                // "<DEFAULT_APP_ID>". The Failed entry's fallback is null, but it is never used
                // because "latest" is not empty.
                var final = origin.Replace(placeHolder, replaceHolder == "" ? replaceHolderDefault : replaceHolder);
                // Equal text means the placeholder was absent, often because an earlier run
                // already replaced it; the file is still written back unchanged.
                if (origin == final)
                {
                    Logger.LogWarning("[WeChat Preview] ConfigMap Mismatched: " + placeHolder);
                }
                WriteText(filePath, final);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException(nameof(type), type, "[WeChat Preview] Invalid replace type");
            }
        }

        /// <summary>
        /// Works like ReplaceConfig, except that Item1 is a regular-expression pattern and every
        /// match is replaced with Item2.
        /// </summary>
        internal static void ReplaceFileContent(string filePath, ResponseStatus type)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new System.ArgumentException("[WeChat Preview] File path cannot be null or empty.", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new System.IO.FileNotFoundException("[WeChat Preview] The specified file does not exist.", filePath);
            }

            if (FileContentReplaceMap.TryGetValue(type, out var content))
            {
                var placeHolder = content.Item1;
                var replaceHolder = content.Item2;
                var origin = ReadText(filePath);
                // The patterns allow flexible spacing and escape '.' and '$', so for example both
                // "plugins":{ and "plugins" : { match the Started rule.
                var final = System.Text.RegularExpressions.Regex.Replace(origin, placeHolder, replaceHolder);
                if (origin == final)
                {
                    Logger.LogWarning("[WeChat Preview] FileContentMap Mismatched: " + placeHolder);
                    // Logs the full file content so the missing pattern can be checked against it.
                    Logger.LogWarning(origin);
                }
                WriteText(filePath, final);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException(nameof(type), type, "[WeChat Preview] Invalid replace type");
            }
        }

        /// <summary>
        /// Reads the entire file into one string; the reader's encoding detection applies.
        /// </summary>
        private static string ReadText(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Overwrites the file from the beginning with the new text, not appending.
        /// </summary>
        private static void WriteText(string filePath, string content)
        {
            using (var writer = new StreamWriter(filePath))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// Default deletes one import line, Started inserts a plugin block right after the opening
        /// of "plugins", Stopped adds an import of minigamePreview after the conf import, and Error
        /// redirects SendMessage calls to minigamePreview.getPreviewSend().
        /// </summary>
        private static readonly Dictionary<ResponseStatus, System.Tuple<string, string>> FileContentReplaceMap = new Dictionary<ResponseStatus, System.Tuple<string, string>>
        {
            { ResponseStatus.Default, new System.Tuple<string, string>(@"import '\.\$DOTNET_RUNTIME_FOLD/\$GAME_NAME\.wasm\.framework\.unityweb';", "") },
            { ResponseStatus.Started, new System.Tuple<string, string>(@"""plugins"" *: *{", "\"plugins\"                    : {\n    \"MiniGamePreviewPlugin\": {\n      \"version\": \"latest\",\n      \"provider\": \"<PLUGIN_PROVIDER_APP_ID>\",\n      \"contexts\": [\n        {\n          \"type\": \"isolatedContext\"\n        }\n      ]\n    },") },
            { ResponseStatus.Stopped, new System.Tuple<string, string>(@"import *{ *MODULE_NAME *} *from *'./conf';", "import { MODULE_NAME } from './conf';\nimport { minigamePreview } from '../game';") },
            { ResponseStatus.Error, new System.Tuple<string, string>("GameGlobal.Module.SendMessage", "minigamePreview.getPreviewSend()") }
        };
    }
}
