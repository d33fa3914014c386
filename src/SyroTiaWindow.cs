/*
 * Draws the main plugin window. A toolbar holds reload, a loading spinner, the license channel,
 * login and a menu. Below it, a resizable plugin list sits beside the selected plugin's details.
 * Selection state lives in a Selection object plus per-plugin cell renderers cached by name. A
 * click recorded during a GUI pass is applied on the next Layout event, so layout and repaint see
 * the same selection. OnAttached subscribes to plugin and icon updates to trigger repaints, and
 * OnDestroy removes them. Other code opens a plugin through the static OpenPlugin.
 */
using System.Collections.Generic;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Unity;
using Zalvenia.Teltatix.View;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix {
    class SyroTiaWindow : IRepaint, IWindowDrawer {
        /// <summary>
        /// The spinner index advances once per OnGUI call, so each of the 4 images shows for 30
        /// calls and the cycle wraps at 120.
        /// </summary>
        private static readonly int SPEED = 30;

        private readonly EditorWindow _window;

        /// <summary>
        /// Holds the selected plugin name, version and fold flag. It is initialised in OnEnable
        /// before the first draw.
        /// </summary>
        private readonly Selection _selection = new Selection();

        /// <summary>
        /// One renderer per plugin name, created on first draw and kept so that each cell's
        /// selected version survives between passes. Entries are not removed here.
        /// </summary>
        private readonly Dictionary<string, PluginCellRenderer> _pluginCellRenderers =
            new Dictionary<string, PluginCellRenderer>();

        private readonly PluginDetailRenderer _detailRenderer;

        /// <summary>
        /// Width of the list column in pixels, kept between 350 and 550 by SetListWidth.
        /// </summary>
        private float _listWidth = 350;
        private Vector2 _listScrollPos;

        private ZalveniaPluginData? _current;
        /// <summary>
        /// A pending click is stored here and applied by UpdateLayoutData on the next Layout event.
        /// </summary>
        private string? _lastClickPluginName;
        
        private bool _isDoResize = false;
        /// <summary>
        /// The mouse x and list width captured at press, so that a drag resizes relative to where
        /// it began.
        /// </summary>
        private float _mouseDownX = 0;
        private float _mouseDownWidth = 0;

        private int _iconIndex = 0;
        private Texture2D[]? _refreshIcons = null;

        public SyroTiaWindow(EditorWindow window) {
            _window = window;
            _detailRenderer = new PluginDetailRenderer(this);
        }

        /// <summary>
        /// A floating window is sized 1000×600 and centred on the editor's main view, while a
        /// docked window keeps its size. The two subscriptions here are paired with the removals in
        /// OnDestroy.
        /// </summary>
        public void OnAttached(EditorWindow window) {
            _window.titleContent = new GUIContent("TELTATIX");
            if (!new EditorWindowProxy(window).Docked) {
                var mainWindowRect = Utils.GetMainViewRect();
                _window.position = new Rect(0, 0, 1000, 600) {
                    center = mainWindowRect.center,
                };
            }

            SyroTia.PluginManager.OnPluginListUpdate += OnPluginUpdate;
            SyroTia.IconManager.OnIconUpdate += OnPluginUpdate;
        }

        public void OnEnable() {
            _selection.Init();

            _lastClickPluginName = _selection.PluginName;
        }

        public void OnDisable() {
        }

        private void OnPluginUpdate() {
            Repaint();
        }

        public void OnDestroy() {
            SyroTia.PluginManager.OnPluginListUpdate -= OnPluginUpdate;
            SyroTia.IconManager.OnIconUpdate -= OnPluginUpdate;
        }

        /// <summary>
        /// Returns the cached renderer for the plugin's name or creates one. A new renderer for the
        /// currently selected plugin starts at the stored selected version.
        /// </summary>
        private PluginCellRenderer? GetRenderer(ZalveniaPluginData pluginData) {
            if (pluginData == null) {
                return null;
            }

            if (_pluginCellRenderers.TryGetValue(pluginData.Name, out var cached)) {
                return cached;
            }

            var cellRenderer = new PluginCellRenderer(this);
            if (pluginData.Name == _selection.PluginName) {
                cellRenderer.SelectedVersion = _selection.PluginVersion;
            }

            return _pluginCellRenderers[pluginData.Name] = cellRenderer;
        }

        /// <summary>
        /// Opens a plugin by name only; the version is then filled in from the plugin's local
        /// version.
        /// </summary>
        public static void OpenPlugin(string pluginName) {
            OpenPlugin(new ZalveniaPluginVersion {
                name = pluginName,
            });
        }

        /// <summary>
        /// Does nothing if the plugin is unknown or unavailable. It reuses the existing main window
        /// or creates one, and it only shows and selects the plugin when that window's drawer is
        /// this class.
        /// </summary>
        private static void OpenPlugin(ZalveniaPluginVersion pluginVersion) {
            var plugin = SyroTia.PluginManager.FindPlugin(pluginVersion.name);
            if (plugin == null || !plugin.Available) {
                return;
            }

            if (string.IsNullOrEmpty(pluginVersion.version)) {
                pluginVersion.version = plugin.LocalVersion;
            }

            IShellWindowManager windowManager = Core.ShellManager.Get<IShellWindowManager>();
            IShellWindow window = windowManager.GetWindow(null) ?? windowManager.CreateMain();
            if (window.Drawer is SyroTiaWindow teltatixWindow) {
                window.Window.Show();
                window.Window.Focus();
                teltatixWindow.OpenPluginInfo(pluginVersion);
            }
        }

        /// <summary>
        /// A null version leaves the previously selected version in place.
        /// </summary>
        private void OpenPluginInfo(ZalveniaPluginVersion selection) {
            if (selection.version != null) {
                _selection.PluginVersion = selection.version;
            }

            _selection.PluginName = selection.name;
        }

        private void DrawDev() {
            if (SyroTia.UserEnv is not DevUserEnv) {
                return;
            }

            GUILayout.Label("Dev Mode");
        }

        /// <summary>
        /// Draws the spinner only while the plugin manager is loading, and asks for another repaint
        /// each time so the animation keeps moving. The icon array is built lazily. An out-of-range
        /// index is handled by rebuilding the icons and restarting from image 0.
        /// </summary>
        private void CheckRefreshing() {
            try {
                if (!SyroTia.PluginManager.IsLoading) {
                    return;
                }

                if (_refreshIcons == null || _refreshIcons.Length == 0) {
                    _refreshIcons = Utils.CreateRefreshIcon();
                }

                // Integer division picks the image: for example, index 95 / 30 = image 3.
                Texture2D texture2D = _refreshIcons[_iconIndex / SPEED];
                GUILayout.Label(texture2D, Styles.MainWindow.RefreshIcon);
                if (++_iconIndex == 4 * SPEED) {
                    _iconIndex = 0;
                }
                
                Repaint();
            }
            catch (System.IndexOutOfRangeException) {
                _refreshIcons = Utils.CreateRefreshIcon();
                _iconIndex = 0;
            }
        }

        /// <summary>
        /// Styles are built first because everything below draws with them. The list is drawn
        /// before the details because the list pass updates _current and the selection.
        /// </summary>
        public void OnGUI() {
            Styles.InitStyles();

            EditorGUILayout.BeginHorizontal("Toolbar");
            GUILayout.Space(10);

            using (new EditorGUI.DisabledScope(SyroTia.PluginManager.IsLoading)) {
                if (GUILayout.Button(" Reload " , "ToolbarButton")) {
                    SyroTia.Reload();
                }
            }

            DrawDev();
            CheckRefreshing();
            GUILayout.FlexibleSpace();

            GUILayout.Label(SyroTia.LicenseManager.ChannelName);
            DrawAuth();
            if (GUILayout.Button("+", "ToolbarButton")) {
                ShowMenus();
            }

            EditorGUILayout.EndHorizontal();

            EditorGUILayout.BeginHorizontal();
            var context = new PluginRenderContext() {
                Busy = SyroTia.PluginManager.IsBusy,
                CellWidth = _listWidth,
            };

            DrawPluginList(context);
            
            // Set after the list, because the list loop overwrote SelectedVersion for each cell;
            // the detail pane needs the selection's own version.
            context.SelectedVersion = _selection.PluginVersion;
            // _current was chosen by the list pass just above.
            _detailRenderer.DrawPluginDetail(_current!, context);

            EditorGUILayout.EndHorizontal();
        }

        /// <summary>
        /// The Login button is hidden when the license channel is "cp". Once logged in, the user
        /// name button opens a menu with Logout.
        /// </summary>
        private void DrawAuth() {
            AuthService service = SyroTia.AuthService;
            if (service.UserAuth == null) {
                if (SyroTia.LicenseManager.ChannelName != "cp" && GUILayout.Button("Login", "ToolbarButton")) {
                    service.Start();
                }
            }
            else {
                if (GUILayout.Button(service.UserAuth.name, "ToolbarButton")) {
                    var genericMenu = new GenericMenu();
                    genericMenu.AddItem(new GUIContent("Logout"), false, () => service.Logout());
                    genericMenu.ShowAsContext();
                }
            }
        }

        /// <summary>
        /// Runs only on Layout events, so the selected plugin cannot change between a Layout pass
        /// and its matching Repaint. A pending click on a different plugin selects it with no
        /// version and unfolded. A click on the already selected plugin only clears the pending
        /// name.
        /// </summary>
        private void UpdateLayoutData() {
            if (Event.current.type == EventType.Layout) {
                if (_lastClickPluginName != null) {
                    if (_selection.PluginName != _lastClickPluginName) {
                        _selection.PluginName = _lastClickPluginName;
                        _selection.PluginVersion = null;
                        _selection.Fold = false;
                    }
                    
                    _lastClickPluginName = null;
                }

                _current = SyroTia.PluginManager.FindPlugin(_selection.PluginName);

                // An unknown or removed name falls back to the first plugin. With an empty Plugins
                // list nothing is selected.
                if (_current == null && SyroTia.PluginManager.Plugins.Count > 0) {
                    _current = SyroTia.PluginManager.Plugins[0];
                    _selection.PluginName = _current.Name;
                    _selection.PluginVersion = null;
                    _selection.Fold = false;
                }
            }
        }

        /// <summary>
        /// Sets each cell's status. The selected plugin with no version gets Fold or FocusUnfold
        /// depending on the fold flag. The selected plugin with a version gets FocusVersion. Every
        /// other plugin gets Unfocus.
        /// </summary>
        private void CheckUIStatus(PluginRenderContext context, ZalveniaPluginData plugin) {
            bool isSelectedPlugin = _selection.PluginName == plugin.Name;
            context.SelectedVersion = isSelectedPlugin ? _selection.PluginVersion : null;
            if (isSelectedPlugin) {
                if (string.IsNullOrEmpty(_selection.PluginVersion)) {
                    context.PluginUIStatus = _selection.Fold ? PluginUIStatus.Fold : PluginUIStatus.FocusUnfold;
                }
                else {
                    context.PluginUIStatus = PluginUIStatus.FocusVersion;
                }
            }
            else {
                context.PluginUIStatus = PluginUIStatus.Unfocus;
            }

            // Cleared before each cell is drawn, so a click reported by the previous cell does not
            // carry over.
            context.Clicked = false;
        }

        private void DrawPluginList(PluginRenderContext context) {
            // Selection and _current are settled first, on Layout events, before any cell is
            // drawn.
            UpdateLayoutData();

            List<ZalveniaPluginData> plugins = SyroTia.PluginManager.Plugins;

            _listScrollPos =
                EditorGUILayout.BeginScrollView(_listScrollPos, GUILayout.Width(_listWidth));
            using (new GUILayout.VerticalScope()) {
                Rect focusRect = new Rect {
                    width = _listWidth
                };

                foreach (ZalveniaPluginData plugin in plugins) {
                    if (!plugin.Available) {
                        continue;
                    }

                    // Draw Plugin
                    float y = context.CellY;
                    CheckUIStatus(context, plugin);
                    var renderer = GetRenderer(plugin);
                    renderer!.Draw(plugin, context);

                    // Update selection focus line
                    if (context.Selected) {
                        _current = plugin;

                        _selection.PluginName = plugin.Name;
                        _selection.PluginVersion = renderer.SelectedVersion;

                        focusRect.y = y;
                        focusRect.height = context.CellY - y - 1f;
                    }

                    // A click toggles the fold flag and defers the name change to the next Layout
                    // pass. ExitGUI then ends this OnGUI pass so the rest is not drawn with mixed
                    // state.
                    if (context.Clicked) {
                        _lastClickPluginName = plugin.Name;
                        _selection.Fold = !_selection.Fold;
                        _detailRenderer.ResetScrollPosition();
                        GUIUtility.ExitGUI();
                    }
                }

                context.DrawLines();

                // draw focus
                Utils.DrawBorder(focusRect, Styles.MainWindow.CellSelectedColor1);

                GUILayout.FlexibleSpace();
            }

            EditorGUILayout.EndScrollView();

            // Read after EndScrollView, this is the scroll view's rect, whose right edge positions
            // the resize handle.
            Rect listRect = GUILayoutUtility.GetLastRect();
            DrawResizeLine(listRect);
        }

        /// <summary>
        /// The handle is 8 pixels wide, centred on the list's right edge. Once a drag starts,
        /// _isDoResize keeps mouse events handled even after the pointer leaves the handle. The
        /// 1-pixel divider is drawn only on Repaint and is highlighted while dragging.
        /// </summary>
        private void DrawResizeLine(Rect listRect) {
            Rect dragRect = listRect;
            dragRect.x = dragRect.xMax - 4f;
            dragRect.width = 8f;
            
            EditorGUIUtility.AddCursorRect(dragRect, MouseCursor.ResizeHorizontal);

            if (dragRect.Contains(Event.current.mousePosition) || _isDoResize) {
                switch (Event.current.type) {
                    case EventType.MouseDown:
                        _isDoResize = true;
                        _mouseDownX = Event.current.mousePosition.x;
                        _mouseDownWidth = _listWidth;
                        Repaint();
                        break;
                    case EventType.MouseDrag:
                        if (_isDoResize) {
                            // New width = width at press + horizontal travel. For example, 350 +
                            // (420 − 400) = 370, which is then clamped.
                            SetListWidth(_mouseDownWidth + (Event.current.mousePosition.x - _mouseDownX));
                        }

                        break;
                    case EventType.MouseUp:
                        _isDoResize = false;
                        Repaint();
                        break;
                }
            }

            if (Event.current.type == EventType.Repaint) {
                Rect lineRect = listRect;
                lineRect.x = lineRect.xMax;
                lineRect.width = 1f;
                Color color = _isDoResize? Styles.MainWindow.CellSelectedColor1: Styles.MainWindow.LineNormalColor;
                EditorGUI.DrawRect(lineRect, color);
            }
        }

        private void SetListWidth(float value) {
            // Out-of-range values are clamped: 600 becomes 550 and 200 becomes 350.
            _listWidth = Mathf.Clamp(value, 350, 550);
            Repaint();
        }

        private void ShowMenus() {
            GenericMenu genericMenu = new GenericMenu();
            genericMenu.AddItem(new GUIContent("Save License"), false, () => {
                SyroTia.LicenseManager.OpenSaveDialog();
            });
            genericMenu.AddItem(new GUIContent("Help"), false, () => {
                Application.OpenURL(SyroTia.HELP_URL);
            });
            // The About dialog lists version, branch, commit and date for the shell and for the
            // core.
            genericMenu.AddItem(new GUIContent("About"), false, () => {
                var shell = Core.ShellManager.BuildInfo;
                var text = $@"
Shell:
    Version: {shell.Version}
    Commit: {shell.Branch} - {shell.Commit}
    Date: {shell.Date}
Core:
    Version: {SyroTia.BuildInfo.Version}
    Commit: {SyroTia.BuildInfo.Branch} - {SyroTia.BuildInfo.Commit}
    Date: {SyroTia.BuildInfo.Date}
";
                EditorUtility.DisplayDialog("TELTATIX", text, "OK");
            });
            genericMenu.ShowAsContext();
        }

        /// <summary>
        /// Renderers are given this object as IRepaint, so their repaint requests reach the host
        /// EditorWindow.
        /// </summary>
        public void Repaint() {
            _window.Repaint();
        }
    }
}
