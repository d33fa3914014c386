// Stand-in for UnityEditor (not the real editor): windows, the scene view, editor GUI, menus,
// dialogs, prefs, the asset database and the package manager, doing plain work on the project
// folder that is the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEditor
{
    public class EditorWindow : ScriptableObject
    {
        public Rect position { get; set; } = new Rect(0, 0, 1000, 600);
        public GUIContent titleContent { get; set; } = new GUIContent();
        internal bool docked => false;

        /// <summary>Creates the window of that type or reuses the open one, then shows and focuses it.</summary>
        public static T GetWindow<T>() where T : EditorWindow
        {
            var window = UnityStandIn.Editor.Windows.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = (T) Activator.CreateInstance(typeof(T), true);
                UnityStandIn.Editor.Send(window, "OnEnable");
            }

            window.Show();
            return window;
        }

        public void Show()
        {
            if (!UnityStandIn.Editor.Windows.Contains(this)) UnityStandIn.Editor.Windows.Add(this);
            Focus();
            Repaint();
        }

        public void Focus() => UnityStandIn.Editor.Focus(this);
        public void Close() => UnityStandIn.Editor.Close(this);

        /// <summary>The editor loop draws the window on its next tick.</summary>
        public void Repaint() => UnityStandIn.Editor.Dirty.Add(this);
    }

    public class SceneView : EditorWindow
    {
        public delegate void OnSceneFunc(SceneView sceneView);

        public static event Action<SceneView> duringSceneGui;
        public static OnSceneFunc onSceneGUIDelegate;

        internal void OnGUI()
        {
            duringSceneGui?.Invoke(this);
            onSceneGUIDelegate?.Invoke(this);
        }

        public static void RepaintAll() => UnityStandIn.Editor.SceneView.Repaint();
    }

    public enum MouseCursor
    {
        Link = 4,
        ResizeHorizontal = 5,
    }

    public static class EditorStyles
    {
        public static GUIStyle label { get; } = new GUIStyle {name = "label"};
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where it reports whether the dark editor skin is
        /// in use.
        /// </summary>
        public static bool isProSkin => true;

        /// <summary>Cursors are painting only.</summary>
        public static void AddCursorRect(Rect position, MouseCursor mouse)
        {
        }
    }

    public static class Handles
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>Handles only paint; nothing is painted here.</summary>
        public static void BeginGUI()
        {
        }

        public static void EndGUI()
        {
        }

        public static void DrawLine(Vector3 p1, Vector3 p2)
        {
        }
    }

    public static class EditorGUI
    {
        /// <summary>Painting only.</summary>
        public static void DrawRect(Rect rect, Color color)
        {
        }

        public class DisabledScope : IDisposable
        {
            private readonly bool _wasEnabled;

            public DisabledScope(bool disabled)
            {
                _wasEnabled = GUI.enabled;
                GUI.enabled = _wasEnabled && !disabled;
            }

            public void Dispose() => GUI.enabled = _wasEnabled;
        }
    }

    public static class EditorGUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) => Layout.Begin(true, options);
        /// <summary>
        /// The style is ignored here, unlike Unity, which draws its background and adds its padding
        /// around the group.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Layout.Begin(true, options);
        public static void EndHorizontal() => Layout.End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Layout.BeginScrollView(options);
            return scrollPosition;
        }

        public static void EndScrollView() => Layout.End();
        /// <summary>
        /// In this stub this is a plain label in the layout flow, unlike Unity, which gives it a
        /// fixed prefix width and puts the next control beside it.
        /// </summary>
        public static void PrefixLabel(string label) => GUILayout.Label(label);

        /// <summary>
        /// Has one-line metrics and no multi-line editing here, unlike Unity's text area. Typed
        /// text goes in whole, since the limit is int.MaxValue.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options) =>
            GUILayout.TextField(text, int.MaxValue, options);

        public class HorizontalScope : GUILayout.HorizontalScope
        {
            public HorizontalScope(params GUILayoutOption[] options) : base(options) { }
        }

        public class VerticalScope : GUILayout.VerticalScope
        {
            public VerticalScope(params GUILayoutOption[] options) : base(options) { }
        }

        public class ScrollViewScope : GUILayout.ScrollViewScope
        {
            /// <summary>
            /// The bar flags, styles and layout options are all dropped here, whereas Unity uses
            /// them to draw and size the view.
            /// </summary>
            public ScrollViewScope(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background) : base(scrollPosition) { }
        }

        public class FadeGroupScope : GUI.Scope
        {
            public bool visible { get; }

            public FadeGroupScope(float value)
            {
                visible = value > 0;
                Layout.Begin(false, null);
            }

            protected override void CloseScope() => Layout.End();
        }
    }

    public class GenericMenu
    {
        public delegate void MenuFunction();

        internal readonly List<(string Label, MenuFunction Func)> Items = new List<(string, MenuFunction)>();

        /// <summary>
        /// The on flag is ignored, so no check mark is kept, unlike Unity, which shows a tick
        /// beside the item.
        /// </summary>
        public void AddItem(GUIContent content, bool on, MenuFunction func) => Items.Add((content.text, func));
        public void AddDisabledItem(GUIContent content) => Items.Add((content.text, null));

        /// <summary>Keeps the menu to be picked from.</summary>
        public void ShowAsContext()
        {
            UnityStandIn.Editor.Menu = this;
            Console.WriteLine("[Menu] " + string.Join(" | ", Items.Select(i => i.Func == null ? $"({i.Label})" : i.Label)));
        }
    }

    public static class EditorUtility
    {
        /// <summary>Prints the dialog and answers with the next input line: ok, or the ok button's label.</summary>
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            Console.WriteLine($"[Dialog] {title}: {message.Trim()} [{ok}{(string.IsNullOrEmpty(cancel) ? "" : " / " + cancel.Trim())}]");
            var answer = UnityStandIn.Editor.ReadLine?.Invoke()?.Trim();
            Console.WriteLine($"[Dialog] > {answer}");
            return string.Equals(answer, "ok", StringComparison.OrdinalIgnoreCase) || answer == ok;
        }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static CallbackFunction update;
        public static double timeSinceStartup => Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Fixed at false, unlike Unity, where it is true while scripts compile.
        /// </summary>
        public static bool isCompiling => false;
    }

    /// <summary>Kept in one JSON file per user, as Unity keeps them per user.</summary>
    public static class EditorPrefs
    {
        private static Dictionary<string, string> _values;
        private static string _file;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null && _file == UnityStandIn.Editor.PrefsFile) return _values;
                _file = UnityStandIn.Editor.PrefsFile;
                _values = File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file))
                    : new Dictionary<string, string>();
                return _values;
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetString(string key, string value)
        {
            Values[key] = value;
            Save();
        }

        public static bool GetBool(string key, bool defaultValue = false) =>
            Values.TryGetValue(key, out var v) ? v == "1" : defaultValue;

        public static void SetBool(string key, bool value) => SetString(key, value ? "1" : "0");

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }
    }

    public static class AssetDatabase
    {
        private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>();

        /// <summary>GUIDs of the assets under the folders whose file name contains the filter.</summary>
        public static string[] FindAssets(string filter, string[] searchInFolders)
        {
            var result = new List<string>();
            foreach (var folder in searchInFolders.Where(Directory.Exists))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    if (file.EndsWith(".meta") || !Path.GetFileNameWithoutExtension(file).Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    var path = file.Replace('\\', '/');
                    // The GUID is an MD5 of the path here, not the one Unity reads from the
                    // asset's .meta file. GUIDToAssetPath finds only GUIDs that FindAssets has
                    // already returned.
                    var guid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
                    Paths[guid] = path;
                    result.Add(guid);
                }
            }

            return result.ToArray();
        }

        public static string GUIDToAssetPath(string guid) => Paths.TryGetValue(guid, out var p) ? p : "";

        /// <summary>
        /// Only prints a line, unlike Unity, which imports the assets that changed on disk.
        /// </summary>
        public static void Refresh() => Console.WriteLine("AssetDatabase.Refresh");
    }

    public static class FileUtil
    {
        public static void CopyFileOrDirectory(string source, string dest)
        {
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
                File.Copy(source, dest);
                return;
            }

            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source)) CopyFileOrDirectory(file, Path.Combine(dest, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(source)) CopyFileOrDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
    }
}

namespace UnityEditor.AnimatedValues
{
    /// <summary>Reaches its target at once: there is no animation here.</summary>
    public class AnimBool
    {
        private bool _value;
        public UnityEvent valueChanged = new UnityEvent();

        public bool target
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                valueChanged.Invoke();
            }
        }

        public bool value => _value;
        public float faded => _value ? 1f : 0f;
    }
}

namespace UnityEditor.VersionControl
{
    public class Asset
    {
        public readonly string path;
        public Asset(string path) => this.path = path;
    }

    public class AssetList : List<Asset>
    {
    }

    public class Task
    {
        public void Wait()
        {
        }
    }

    /// <summary>No version control is connected here, so it is never enabled.</summary>
    public static class Provider
    {
        public static bool enabled => false;
        public static Asset GetAssetByPath(string unityPath) => new Asset(unityPath);

        public static Task Delete(AssetList assets)
        {
            foreach (var asset in assets.Where(a => File.Exists(a.path))) File.Delete(asset.path);
            return new Task();
        }
    }
}

namespace UnityEditor.PackageManager
{
    public enum StatusCode
    {
        InProgress,
        Success,
        Failure,
    }

    public class Error
    {
        public string message { get; internal set; }
        public override string ToString() => message;
    }

    public static class Client
    {
        /// <summary>Records "name@version" in Packages/manifest.json's dependencies and completes.</summary>
        public static Requests.AddRequest Add(string identifier)
        {
            var request = new Requests.AddRequest();
            try
            {
                var at = identifier.LastIndexOf('@');
                var file = Path.Combine("Packages", "manifest.json");
                var manifest = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
                if (manifest["dependencies"] is not JsonObject dependencies) manifest["dependencies"] = dependencies = new JsonObject();
                dependencies[identifier.Substring(0, at)] = identifier.Substring(at + 1);
                Directory.CreateDirectory("Packages");
                File.WriteAllText(file, manifest.ToJsonString(new JsonSerializerOptions {WriteIndented = true}));
                // The request is finished when Add returns, unlike Unity, where it starts
                // InProgress and the package manager completes it later.
                request.Status = StatusCode.Success;
            }
            catch (Exception e)
            {
                request.Status = StatusCode.Failure;
                request.Error = new Error {message = e.Message};
            }

            return request;
        }
    }
}

namespace UnityEditor.PackageManager.Requests
{
    public class AddRequest
    {
        public StatusCode Status { get; internal set; }
        public Error Error { get; internal set; }
    }
}
