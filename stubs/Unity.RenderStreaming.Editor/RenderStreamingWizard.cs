// Stand-in for the Render Streaming package's editor assembly: its setup wizard, with one check (run in background), and its project settings.
using System;
using UnityEditor;
using UnityEngine;

namespace Unity.RenderStreaming.Editor
{
    internal class RenderStreamingWizard : ScriptableObject
    {
        internal class Entry
        {
            public Func<bool> check;
            public Action fix;
        }

        Entry[] Entries => new[]
        {
            new Entry { check = () => PlayerSettings.runInBackground, fix = () => PlayerSettings.runInBackground = true }
        };
    }

    public static class RenderStreamingProjectSettings
    {
        public static bool wizardIsStartPopup { get; set; } = true;
    }
}
