/*
 * Drives the Unity Render Streaming editor wizard through reflection. It runs each of the wizard's
 * setup checks, applies the matching fix for any check that fails, and can toggle whether the
 * wizard pops up at start.
 */
using Logger = WeChatWASM.WeChatPreview.Logger;

namespace App
{
    static class RenderStreamingSetup
    {
        internal static bool RunWizardChecks()
        {
            bool ret = false;
            // The wizard type, its non-public Entries property and each entry's check and fix
            // fields are all looked up by name, so this depends on the package's internal member
            // names.
            var type = System.Type.GetType("Unity.RenderStreaming.Editor.RenderStreamingWizard, Unity.RenderStreaming.Editor");
            var wizard = UnityEngine.ScriptableObject.CreateInstance(type);
            var entriesProperty = type.GetProperty("Entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var entries = entriesProperty.GetValue(wizard) as System.Array;

            foreach (var entry in entries)
            {
                var checkField = entry.GetType().GetField("check", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var fixField = entry.GetType().GetField("fix", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                var checkDelegate = checkField.GetValue(entry) as System.Delegate;

                var result = (bool)checkDelegate.DynamicInvoke();

                if (!result)
                {
                    // The result is true when at least one check failed and its fix was attempted,
                    // not when all checks passed.
                    ret = true;
                    var fixDelegate = fixField.GetValue(entry) as System.Delegate;
                    if (fixDelegate != null)
                    {
                        fixDelegate?.DynamicInvoke();
                    }
                }
            }
            return ret;
        }

        internal static void SetWizardStartPopup(bool status)
        {
            var type = System.Type.GetType("Unity.RenderStreaming.Editor.RenderStreamingProjectSettings, Unity.RenderStreaming.Editor");
            var property = type.GetProperty("wizardIsStartPopup", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // The property is static, so null is passed as the target.
            property.SetValue(null, status);
            Logger.Log(string.Format("SetWizardStartPopup = {0}", status));
        }
    }
}
