/*
 * Builds a local preview project. It copies a template directory into the target path, rewrites
 * game.js to create a preview plugin instance, and then patches several project files through
 * ConfigPatcher. The order of steps matters: CreateSubPackage writes the '$IP' and '$PORT'
 * literals into game.js, and ProcessProjFiles replaces them later. After patching, a series of
 * WXConvertCore steps finishes the build.
 */
using System;
using System.IO;
using UnityEngine;
using WeChatWASM;
using Logger = WeChatWASM.WeChatPreview.Logger;

namespace App
{
    internal static class PreviewBuilder
    {
        /// <summary>
        /// Maps file paths relative to the project root to ReplaceConfig rules, applied in array
        /// order. The keys begin with '/', so they are joined to the project path by plain
        /// concatenation.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, ConnectionState[]> ProjectFiles = new System.Collections.Generic.Dictionary<string, ConnectionState[]>
        {
            { "/game.js", new[] { ConnectionState.Connected, ConnectionState.Pending } },
            { "/project.config.json", new[] { ConnectionState.None, ConnectionState.Failed } }
        };

        /// <summary>
        /// Maps files to ReplaceFileContent rules; module-helper.js gets its import added first and
        /// its SendMessage calls redirected second.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, ResponseStatus[]> SubPackageFiles = new System.Collections.Generic.Dictionary<string, ResponseStatus[]>
        {
            { "/game.js", new[] { ResponseStatus.Default } },
            { "/game.json", new[] { ResponseStatus.Started } },
            { "/unity-sdk/module-helper.js", new[] {  ResponseStatus.Stopped, ResponseStatus.Error } }
        };

        /// <summary>
        /// Checks its arguments, then deletes any existing target directory completely, so files
        /// from an earlier build never survive into the new copy.
        /// </summary>
        static void CopyDirectory(string sourceDirectory, string targetDirectory)
        {
            if (string.IsNullOrWhiteSpace(sourceDirectory))
            {
                throw new System.ArgumentException("[WeChat Preview] Source directory cannot be null or empty.", nameof(sourceDirectory));
            }

            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new System.ArgumentException("[WeChat Preview] Target directory cannot be null or empty.", nameof(targetDirectory));
            }

            if (!Directory.Exists(sourceDirectory))
            {
                throw new System.IO.DirectoryNotFoundException("[WeChat Preview] The source directory does not exist: " + sourceDirectory);
            }

            if (Directory.Exists(targetDirectory))
            {
                Directory.Delete(targetDirectory, true);
            }

            Directory.CreateDirectory(targetDirectory);
            InternalCopyDirectory(sourceDirectory, targetDirectory);
        }

        /// <summary>
        /// Copies files recursively, overwriting existing ones, and skips Unity ".meta" files at
        /// every level.
        /// </summary>
        static void InternalCopyDirectory(string sourceDirectory, string targetDirectory)
        {
            var files = Directory.GetFiles(sourceDirectory);
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                var destFilePath = Path.Combine(targetDirectory, fileName);
                if (Path.GetExtension(file) == ".meta")
                {
                    continue;
                }
                File.Copy(file, destFilePath, true);
            }

            var subDirs = Directory.GetDirectories(sourceDirectory);
            foreach (var subDir in subDirs)
            {
                var subDirName = Path.GetFileName(subDir);
                var destSubDir = Path.Combine(targetDirectory, subDirName);
                Directory.CreateDirectory(destSubDir);

                InternalCopyDirectory(subDir, destSubDir);
            }
        }

        /// <summary>
        /// Copying has to happen first, because every later step edits files inside the freshly
        /// copied template.
        /// </summary>
        internal static void BuildLocalPreview(string miniGameProjSourcePath)
        {
            CopyDirectory(AppHelper.ResolvePath("Packages/com.qq.weixin.minigame/Runtime/wechat-default/"), AppHelper.ResolvePath(miniGameProjSourcePath));
            CreateSubPackage(miniGameProjSourcePath);
            ProcessProjFiles(miniGameProjSourcePath);

            WXConvertCore.ModifyWeChatConfigs(false);

            WXConvertCore.ModifySDKFile();

            WXConvertCore.ClearFriendRelationCode();

            WXConvertCore.GameJsPlugins();

            WXConvertCore.convertDataPackageJS();

            Debug.Log("[WeChat Preivew] 本地预览包已生成！");
        }

        /// <summary>
        /// Cuts game.js at the font import line, dropping that line and everything after it, then
        /// appends code that loads the preview plugin. The appended code contains the '$IP' and
        /// '$PORT' placeholders that ProcessProjFiles fills in afterwards.
        /// </summary>
        static void CreateSubPackage(string miniGameProjSourcePath)
        {
            var content = File.ReadAllText(AppHelper.ResolvePath(miniGameProjSourcePath + "/game.js"));
            var pos = content.IndexOf("import { preloadWxCommonFont } from './unity-sdk/font/index';", StringComparison.Ordinal);
            // When the import is missing, an error is logged, but the regex patches below still
            // run.
            if (pos != -1)
            {
                content = content.Substring(0, pos) + "let MiniGamePreview;\nif (requirePlugin) {\n    MiniGamePreview = requirePlugin('MiniGamePreviewPlugin', {\n      enableRequireHostModule: true,\n      customEnv: {\n        wx,\n        canvas,\n        gameGlobal: {...GameGlobal},\n      },\n    }).default;\n}\nexport const minigamePreview = new MiniGamePreview({\n  ip: '$IP',\n  port: '$PORT',\n});\nminigamePreview.initStartPage();";

                File.WriteAllText(AppHelper.ResolvePath(miniGameProjSourcePath + "/game.js"), content);
                Logger.Log("[Wechat Preview] game.js已更新。");
            }
            else
            {
                Debug.LogError("[Wechat Preview] 未找到指定的导入语句。");
            }

            foreach (var file in SubPackageFiles)
            {
                foreach (var type in file.Value)
                {
                    ConfigPatcher.ReplaceFileContent(AppHelper.ResolvePath(miniGameProjSourcePath + file.Key), type);
                }
            }
        }

        /// <summary>
        /// Must run after CreateSubPackage, otherwise the IP and port rules for game.js find
        /// nothing and only log a mismatch warning.
        /// </summary>
        static void ProcessProjFiles(string miniGameProjSourcePath)
        {
            foreach (var file in ProjectFiles)
            {
                foreach (var type in file.Value)
                {
                    ConfigPatcher.ReplaceConfig(AppHelper.ResolvePath(miniGameProjSourcePath + file.Key), type);
                }
            }
        }
    }

}
