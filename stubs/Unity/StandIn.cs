// The text editor's own controls (not part of Unity's API): the open windows and the scene view,
// the editor loop, drawing a window for one event, the kept context menu, typed text and the
// input that answers dialogs. The example host and the tests drive the stand-in through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace UnityStandIn
{
    public static class Editor
    {
        public static readonly List<EditorWindow> Windows = new List<EditorWindow>();
        public static EditorWindow Focused { get; private set; }
        public static readonly SceneView SceneView = new SceneView {position = new Rect(0, 0, 960, 540)};

        /// <summary>The last context menu shown, to pick from.</summary>
        public static GenericMenu Menu;

        /// <summary>The next input line: answers dialogs.</summary>
        public static Func<string> ReadLine;

        /// <summary>Text that the next text field drawn takes.</summary>
        public static string TypedText;

        public static string PrefsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "unity3d", "EditorPrefs.json");

        internal static string TakeTypedText()
        {
            var text = TypedText;
            TypedText = null;
            return text;
        }

        /// <summary>Calls a window's message method by its name, as Unity does.</summary>
        public static void Send(EditorWindow window, string message)
        {
            var method = window.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(window, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal static void Focus(EditorWindow window)
        {
            if (Focused == window) return;
            var old = Focused;
            Focused = window;
            if (old != null && Windows.Contains(old)) Send(old, "OnLostFocus");
        }

        internal static void Close(EditorWindow window)
        {
            if (Focused == window)
            {
                Send(window, "OnLostFocus");
                Focused = null;
            }

            if (!Windows.Remove(window)) return;
            Send(window, "OnDisable");
            Send(window, "OnDestroy");
            if (Focused == null && Windows.Count > 0) Focused = Windows[Windows.Count - 1];
        }

        /// <summary>Windows to be drawn on the next tick.</summary>
        public static readonly HashSet<EditorWindow> Dirty = new HashSet<EditorWindow>();

        /// <summary>One tick of the editor loop: the update handlers, then the windows asking for a repaint.</summary>
        public static void Tick()
        {
            EditorApplication.update?.Invoke();
            var dirty = new List<EditorWindow>(Dirty);
            Dirty.Clear();
            foreach (var window in dirty)
            {
                if (window == SceneView || Windows.Contains(window)) Draw(window, EventType.Repaint);
            }
        }

        /// <summary>
        /// Draws a window for one event, after the Layout pass that Unity runs before it, and
        /// returns the controls of the last pass. An exception ends a pass, as in Unity.
        /// </summary>
        public static List<Control> Draw(EditorWindow window, EventType type, Vector2 mouse = default)
        {
            if (type == EventType.MouseDown) Focus(window);
            foreach (var pass in new[] {EventType.Layout, type})
            {
                Event.current = new Event {type = pass, WindowMouse = mouse};
                GUI.enabled = true;
                Layout.BeginPass();
                try
                {
                    if (window is SceneView sceneView) sceneView.OnGUI();
                    else Send(window, "OnGUI");
                }
                catch (ExitGUIException)
                {
                }
                catch (Exception e)
                {
                    // Unity logs what OnGUI throws and goes on drawing.
                    Debug.LogException(e);
                }
            }

            return new List<Control>(Layout.Controls);
        }

        /// <summary>Picks an enabled item of the last context menu by its label.</summary>
        public static bool Pick(string label)
        {
            var item = Menu?.Items.Find(i => i.Label == label && i.Func != null);
            if (item?.Func == null) return false;
            Menu = null;
            try
            {
                item.Value.Func();
            }
            catch (ExitGUIException)
            {
            }
            return true;
        }
    }
}
