/*
 * Checks that a local preview build copies the template into a folder, removes .meta files and
 * patches game.js, game.json, module-helper.js and project.config.json from the current
 * PreviewSettings. A second build into the same folder must pick up changed settings. It also
 * checks that the patchers reject blank or absent paths, that building fails without the Packages
 * folder, and that the hash returns 0 for null.
 */
using System;
using System.IO;
using App;
using UnityEngine;
using WeChatWASM.WeChatPreview;
using WeChatWASM.WeChatPreview.Editor;
using Xunit;

namespace WeChatPreview.Tests
{
    public class PreviewBuilderTests
    {
        [Fact]
        public void BuildLocalPreview_patches_the_template_with_the_settings_of_each_build()
        {
            // The build reads the instance assigned to PreviewEditor.PreviewSettings. Only the
            // port is set, and the expected game.js ending shows ip 'localhost'.
            var settings = PreviewEditor.PreviewSettings = ScriptableObject.CreateInstance<PreviewSettings>();
            settings.port = 9001;

            PreviewBuilder.BuildLocalPreview("buildTest");

            Assert.Empty(Directory.GetFiles("buildTest", "*.meta", SearchOption.AllDirectories));
            var game = File.ReadAllText("buildTest/game.js");
            Assert.EndsWith("export const minigamePreview = new MiniGamePreview({\n  ip: 'localhost',\n  port: '9001',\n});\nminigamePreview.initStartPage();", game);
            Assert.DoesNotContain("$DOTNET_RUNTIME_FOLD", game);
            Assert.Contains("\"MiniGamePreviewPlugin\": {", File.ReadAllText("buildTest/game.json"));
            var helper = File.ReadAllText("buildTest/unity-sdk/module-helper.js");
            Assert.Contains("import { minigamePreview } from '../game';", helper);
            Assert.Contains("minigamePreview.getPreviewSend()(MODULE_NAME", helper);
            var config = File.ReadAllText("buildTest/project.config.json");
            // With no appid set, the template's appid text stays in place.
            Assert.Contains("\"appid\": \"<DEFAULT_APP_ID>\"", config);
            Assert.Contains("\"libVersion\": \"latest\"", config);

            settings.appid = "wx0123";
            settings.ipList = new[] { "127.0.0.1" };
            settings.port = 9002;
            PreviewBuilder.BuildLocalPreview("buildTest");

            Assert.Contains("ip: '127.0.0.1',\n  port: '9002',", File.ReadAllText("buildTest/game.js"));
            Assert.Contains("\"appid\": \"wx0123\"", File.ReadAllText("buildTest/project.config.json"));
        }

        [Fact]
        public void Patching_and_building_refuse_missing_paths()
        {
            Assert.Throws<ArgumentException>(() => ConfigPatcher.ReplaceConfig(" ", ConnectionState.None));
            Assert.Throws<FileNotFoundException>(() => ConfigPatcher.ReplaceConfig("missing.js", ConnectionState.None));
            Assert.Throws<ArgumentException>(() => ConfigPatcher.ReplaceFileContent("", ResponseStatus.Default));
            Assert.Throws<FileNotFoundException>(() => ConfigPatcher.ReplaceFileContent("missing.js", ResponseStatus.Default));

            // Hiding Packages makes the build fail with DirectoryNotFoundException. The finally
            // block moves the folder back so later tests still find it.
            Directory.Move("Packages", "Packages.hidden");
            try
            {
                Assert.Throws<DirectoryNotFoundException>(() => PreviewBuilder.BuildLocalPreview("buildTest"));
            }
            finally
            {
                Directory.Move("Packages.hidden", "Packages");
            }
        }
    }

    public class Fnv1aHashTests
    {
        [Fact]
        public void ComputeHash_is_fnv1a_and_zero_for_null()
        {
            Assert.Equal(0xE40C292Cu, Fnv1aHash.ComputeHash("a"));
            // A null input yields 0 rather than an exception.
            Assert.Equal(0u, Fnv1aHash.ComputeHash(null));
        }
    }
}
