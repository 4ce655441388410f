// The host: plays the Unity editor around the plug-in. Run it in a Unity project folder (stubs/UnityProject).
// Each line typed is a button's caption, LABEL=VALUE, "touch X Y", the menu item or "close".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEditor;
using UnityEngine;
using WeChatWASM.WeChatPreview.Editor;

// DoNotWrapExceptions makes a reflective Invoke rethrow the method's own exception, so Call can
// catch ExitGUIException directly.
const BindingFlags Methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions;

// Opens the window by calling the first method in the plug-in marked with MenuItem; typing its
// caption calls it again.
var menu = typeof(PreviewEditor).Assembly.GetTypes().SelectMany(type => type.GetMethods(Methods)).First(method => method.IsDefined(typeof(MenuItem)));
var menuItem = menu.GetCustomAttribute<MenuItem>().menuItem;
Console.WriteLine("> " + menuItem);
menu.Invoke(null, Methods, null, null, null);
var window = EditorWindow.focusedWindow;

var lines = new BlockingCollection<string>();
// Stdin is read on a background thread so frames keep running while nothing is typed; the end of
// input ends the loop.
new Thread(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null) lines.Add(typed);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

Console.WriteLine(Frame());
while (!lines.IsCompleted)
{
    if (!lines.TryTake(out var line, 50))
    {
        Frame();
        continue;
    }
    if (line == "close") break;
    // Splits at the first '=' only, so "a=b=c" sets label "a" to "b=c".
    var entry = line.Split('=', 2);
    if (line == menuItem)
    {
        menu.Invoke(null, Methods, null, null, null);
    }
    else if (entry.Length == 2)
    {
        GUI.Enter(entry[0], entry[1]);
    }
    else if (line.StartsWith("touch"))
    {
        // "touch 10 20" sets one touch at (10, 20); any other count of numbers clears the touches.
        var xy = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(float.Parse).ToArray();
        Input.touches = xy.Length == 2 ? new[] { new Touch { position = new Vector2(xy[0], xy[1]) } } : new Touch[0];
    }
    else
    {
        GUI.Press(line);
    }
    // The first frame consumes the input, and the second draws its result, which is printed.
    Frame();
    Console.WriteLine(Frame());
}
window.Close();
AssetDatabase.SaveAssets();

string Frame()
{
    Time.deltaTime = 0.05f;
    Call(window, "OnGUI");
    var text = "--- 在微信中预览 ---\n" + GUI.TakeText();
    Call(window, "Update");
    if (!Application.isPlaying) return text;
    foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
    {
        Call(behaviour, "OnGUI");
    }
    return text + "\n--- Game ---\n" + GUI.TakeText();
}

void Call(object target, string message)
{
    try
    {
        // A missing method is skipped; ExitGUIException ends the GUI pass early and is swallowed.
        target.GetType().GetMethod(message, Methods)?.Invoke(target, Methods, null, null, null);
    }
    catch (ExitGUIException)
    {
    }
}
