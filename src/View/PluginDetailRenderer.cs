/*
 * Draws the detail pane for one plugin in a Unity editor window: header, version, links,
 * description, dependency lists, notice history and an action bar at the bottom. On each Repaint
 * event, UpdateLayoutData picks the version to show and obtains its package-data load handle,
 * subscribing Repaint to it. DrawPluginDetail then draws from that handle's result, or a loading
 * or error panel while there is no result. The action bar reads the plugin's state and hands work
 * to its RunTask, Download and Clean methods. EnableGUIScope re-enables GUI for a moment so Cancel
 * stays clickable inside the busy-disabled area.
 */
using System;
using System.Globalization;
using System.Linq;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Notice;
using Zalvenia.Teltatix.Tasks;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.View
{
    internal class PluginDetailRenderer
    {
        /// <summary>
        /// Static style shared by DrawInfo and DrawError for the message text placed after their
        /// icons.
        /// </summary>
        private static readonly GUIStyle InfoLabel = new GUIStyle {margin = {left = 5, top = 9, right = 15}};
        /// <summary>
        /// Owner window, asked to repaint after a Reload, while download or error state is shown,
        /// and whenever the load handle notifies its subscriber.
        /// </summary>
        private readonly IRepaint _window;
        private Vector2 _scrollDetail;
        /// <summary>
        /// Version whose details are shown; it is recomputed only during Repaint events, so Layout
        /// and input events reuse the value from the last repaint.
        /// </summary>
        private ZalveniaPluginVersion _version;

        /// <summary>
        /// Load handle for _version's package data, or a handle wrapping the local package data
        /// when no version resolves; null until the first Repaint.
        /// </summary>
        private LoadStatusHandler<ZalveniaPluginPackageData> _packageDataStatus;
        /// <summary>
        /// Subscription to the current handle, disposed before a new one is taken so an earlier
        /// handle stops triggering repaints.
        /// </summary>
        private IDisposable _packageDataLoadListener;
        private const float Gap = 5f;

        public PluginDetailRenderer(IRepaint window)
        {
            _window = window;
        }

        /// <summary>
        /// Example: with no selection and local version 1.2.0 installed, _version becomes the
        /// remote entry for 1.2.0; with nothing installed it becomes Recommend; if the lookup finds
        /// no remote entry, _version is null and the status wraps the local data instead of
        /// loading.
        /// </summary>
        private void UpdateLayoutData(ZalveniaPluginData current, PluginRenderContext context)
        {
            if (Event.current.type == EventType.Repaint)
            {
                var localPackageData = current.LocalPackageData;
                var selectedVersion = current.FindRemoteVersion(context.SelectedVersion);
                _version = selectedVersion ?? (localPackageData == null ? current.Recommend : current.FindRemoteVersion(localPackageData.version));
                // The old listener is dropped on every repaint, even when the same version is
                // picked again.
                _packageDataLoadListener?.Dispose();
                _packageDataLoadListener = null;
                if (_version == null)
                {
                    _packageDataStatus = LoadStatusHandler<ZalveniaPluginPackageData>.Create(current.LocalPackageData);
                }
                else
                {
                    _packageDataStatus = _version.LoadPackageData();
                    // Subscribing again on each repaint keeps exactly one live listener, the one
                    // stored for the next call to dispose.
                    _packageDataLoadListener = _packageDataStatus.Subscribe(Repaint);
                }
            }
        }

        /// <summary>
        /// Draws nothing for a null plugin or before any Repaint has created a status; the whole
        /// body is disabled while context.Busy, and FlexibleSpace pushes the tool bar to the
        /// bottom.
        /// </summary>
        public void DrawPluginDetail(ZalveniaPluginData current, PluginRenderContext context)
        {
            if (current == null) return;
            UpdateLayoutData(current, context);
            if (_packageDataStatus == null)
                return;
            using (new GUILayout.VerticalScope())
            using (new EditorGUI.DisabledScope(context.Busy))
            {
                DrawContent(current);
                GUILayout.FlexibleSpace();
                DrawToolButtons(current, _version);
            }
        }

        /// <summary>
        /// Centred placeholder for a load with no result: Loading shows a progress line, Error
        /// shows the message and a Reload button, and any other status leaves the box empty.
        /// </summary>
        private void DrawNullContent()
        {
            GUILayout.Space(100);
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.FlexibleSpace();   
                using (new GUILayout.HorizontalScope(GUILayout.MinHeight(100), GUILayout.MinWidth(300)))
                {
                    if (_packageDataStatus.Status == LoadStatus.Loading)
                    {
                        GUILayout.Label("", "CN EntryInfoIcon");
                        using (new GUILayout.VerticalScope())
                        {
                            GUILayout.Space(15);
                            GUILayout.Label($"Loading... {_version.version}", Styles.MainWindow.DialogTitle);
                        }
                    } else if (_packageDataStatus.Status == LoadStatus.Error)
                    {
                        GUILayout.Label(GUIContent.none, "CN EntryErrorIcon");
                        using (new GUILayout.VerticalScope())
                        {
                            GUILayout.Space(15);
                            GUILayout.Label($"Fail to load version data of {_version.version}", Styles.MainWindow.DialogTitle);
                            GUILayout.Label($"Error: {_packageDataStatus.Message}", Styles.MainWindow.DialogContent);
                            if (GUILayout.Button("Reload"))
                            {
                                // Calls LoadPackageData with true and requests a repaint, so
                                // UpdateLayoutData fetches the handle again on the next Repaint
                                // event.
                                _version?.LoadPackageData(true);
                                Repaint();
                            }
                        }
                    }
                }
                GUILayout.FlexibleSpace();   
            }
        }

        /// <summary>
        /// Collapsible notice list, skipped when there are none; each notice shows title, publish
        /// time and content in a box at most 350 wide.
        /// </summary>
        private void DrawNotices(ZalveniaPluginData pluginData)
        {
            var notices = pluginData.Notices;
            if (notices == null || notices.Count <= 0) return;
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Space(5);
                using (new GUILayout.VerticalScope(GUILayout.MaxWidth(350)))
                {
                    if (GUILayout.Button("NoticeHistory", Styles.MainWindow.NoticeTitle))
                    {
                        // _isDropped lives on the renderer, so the open or closed state carries
                        // over between frames and between plugins.
                        _isDropped = !_isDropped;
                    }

                    if (_isDropped)
                    {
                        foreach (var notice in notices)
                        {
                            using(new GUILayout.VerticalScope())
                            {
                                using (new GUILayout.VerticalScope("IN ThumbnailShadow",GUILayout.MaxWidth(350)))
                                {
                                    using (new GUILayout.HorizontalScope())
                                    {
                                        GUILayout.Label(notice.title, Styles.MainWindow.NoticeHeader);
                                        GUILayout.FlexibleSpace();
                                        // Invariant culture keeps the timestamp format the same in
                                        // every editor locale.
                                        GUILayout.Label(notice.PublishTime.ToString(CultureInfo.InvariantCulture), Styles.MainWindow.NoticeHeader);
                                    }
                                    GUILayout.Label(notice.content, Styles.MainWindow.HeaderLabel,GUILayout.MaxWidth(350));
                                }
                            }
                            GUILayout.Space(5);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Everything sits in one scroll view whose position is kept in _scrollDetail; the
        /// null-result branch stays inside it so BeginScrollView and EndScrollView always pair.
        /// </summary>
        private void DrawContent(ZalveniaPluginData pluginData)
        {
            _scrollDetail = EditorGUILayout.BeginScrollView(_scrollDetail);
            var packageData = _packageDataStatus.Result;
            if (packageData == null)
            {
                DrawNullContent();
            }
            else
            {
                using (new GUILayout.VerticalScope())
                {
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label(pluginData.DisplayName, Styles.MainWindow.DialogTitle);
                        GUILayout.FlexibleSpace();
                        // The contact button appears only with a remote entry whose contact URL is
                        // not empty.
                        if (pluginData.HasRemote && !string.IsNullOrEmpty(pluginData.Remote.contactUrl))
                        {
                            if (GUILayout.Button("联系作者"))
                            {
                                Application.OpenURL(pluginData.Remote.contactUrl);
                            }
                        }
                    }

                    GUILayout.Space(5);
                    GUILayout.Label($"Version {packageData.version}");
                    GUILayout.Space(5);
                    GUILayout.Label("Name", Styles.MainWindow.SubTitle);
                    GUILayout.Label(packageData.name);
                    if (packageData.links != null && packageData.links.Length > 0)
                    {
                        GUILayout.Space(5);
                        GUILayout.Label("Links", Styles.MainWindow.SubTitle);
                        foreach (var link in packageData.links)
                        {
                            // Each link is a clickable label; a click opens its url through
                            // Application.OpenURL.
                            if (Utils.LinkLabelIn2D(new GUIContent(link.label))) Application.OpenURL(link.url);
                        }
                    }
                    if (!string.IsNullOrEmpty(packageData.PublishedDate))
                    {
                        GUILayout.Space(15);
                        GUILayout.Label("Published Date", Styles.MainWindow.SubTitle);
                        GUILayout.Label(packageData.PublishedDate);
                        GUILayout.Space(15);
                    }
                    GUILayout.Space(15);
                    GUILayout.Label("Description", Styles.MainWindow.SubTitle);
                    GUILayout.Label(packageData.description);
                    GUILayout.Space(15);
                    // Each dependency row shows name and version; unless the package sets
                    // IsNotNeedCheckDependency, the plugin manager's visibility result adds a
                    // warning for Private, a warning with Apply for Auth, or a state icon for
                    // Installed and Public.
                    if (packageData.Dependencies.Count > 0)
                    {
                        GUILayout.Space(5);
                        GUILayout.Label("Dependencies", Styles.MainWindow.SubTitle);
                        foreach (var dependency in packageData.Dependencies)
                        {
                            using (new GUILayout.HorizontalScope())
                            {
                                GUILayout.Label(dependency.name);
                                GUILayout.Space(10);
                                GUILayout.Label(dependency.version);
                                if (!packageData.IsNotNeedCheckDependency)
                                {
                                    var perm = SyroTia.PluginManager.CheckVersionStatus(dependency);
                                    switch (perm)
                                    {
                                        case PermissionVisibility.Private:
                                            GUILayout.Label(GUIContent.none, Styles.MainWindow.WarnIconSmall);
                                            GUILayout.Label("不可见 请联系管理员");
                                            break;
                                        case PermissionVisibility.Auth:
                                            GUILayout.Label(GUIContent.none, Styles.MainWindow.WarnIconSmall);
                                            if (GUILayout.Button("Apply"))
                                            {
                                                // ApplyPermission receives the pane's selected
                                                // version, the same one the tool bar's Apply uses.
                                                Utils.ApplyPermission(_version);
                                            }
                                            GUILayout.Label("未授权 请申请权限");
                                            break;
                                        case PermissionVisibility.Installed:
                                            GUILayout.Label(GUIContent.none, Styles.MainWindow.StateLocal);
                                            break;
                                        case PermissionVisibility.Public:
                                            GUILayout.Label(GUIContent.none, Styles.MainWindow.StateDownload);
                                            break;
                                    }
                                }
                                GUILayout.FlexibleSpace();
                            }
            
                        }
                    }

                    // UPM dependencies come from the shown version's data, while BeDependencies
                    // comes from the installed package and so appears even when another version is
                    // selected.
                    DrawDependencies("UpmDependencies", packageData.UpmDependencies);
                    if (pluginData.HasLocal)
                    {
                        DrawDependencies("BeDependencies", pluginData.Local.PackageData.BeDependencies);
                    }

                    DrawNotices(pluginData);
                }
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Plain name and version rows under a title; a null or empty list draws nothing, title
        /// included.
        /// </summary>
        private void DrawDependencies(string title, System.Collections.Generic.List<Dependency> dependencies)
        {
            if (dependencies == null || dependencies.Count == 0) return;
            GUILayout.Space(5);
            GUILayout.Label(title, Styles.MainWindow.SubTitle);
            foreach (var dependency in dependencies)
            {   
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label(dependency.name);
                    GUILayout.Space(10);
                    GUILayout.Label(dependency.version);
                    GUILayout.FlexibleSpace();
                }
            }
        }

        /// <summary>
        /// A plugin waiting for restart shows only that notice, and the early return leaves out
        /// every other control, including the trailing FlexibleSpace.
        /// </summary>
        private void DrawToolButtons(ZalveniaPluginData plugin, ZalveniaPluginVersion selectedVersion)
        {
            using (new GUILayout.HorizontalScope(Styles.MainWindow.DetailTool, GUILayout.MinHeight(30)))
            {
                if (plugin.WaitRestart)
                {
                    GUILayout.Label(GUIContent.none, "CN EntryInfoIconSmall");
                    GUILayout.Label("需要重启Unity");
                    return;
                }
                if (plugin.HasLocal)
                {
                    // Remove is disabled when the plugin is not removable, and the uninstall task
                    // runs only after the confirmation dialog is accepted.
                    using (new EditorGUI.DisabledScope(!plugin.Removable))
                    {
                        var clickedRemove = GUILayout.Button("Remove");
                        if (clickedRemove)
                        {
                            string msg = $"确定删除插件[{plugin.DisplayName}]吗？";
                            if (EditorUtility.DisplayDialog("TELTATIX", msg, "确定", "取消 "))
                            {
                                plugin.RunTask(new UninstallPluginTask(plugin), TaskContext.Create(InstallType.Uninstall));
                            }
                        }
                    }

                    if (!plugin.Removable)
                    {
                        DrawInfo("不能被移除，因为它被一些插件所依赖。");
                    }
                }

                // Install and version-change controls are hidden while no version resolved or its
                // data is still loading.
                if (selectedVersion != null && _packageDataStatus.Status != LoadStatus.Loading)
                {
                    // A version that needs authorisation offers only Apply, whether or not the
                    // plugin is installed.
                    if (selectedVersion.visibility == PermissionVisibility.Auth)
                    {
                        if (GUILayout.Button("Apply"))
                        {
                            Utils.ApplyPermission(_version);
                        }
                        DrawInfo("你需要申请权限");
                    }
                    else if (plugin.HasLocal)
                    {
                        // Selecting the installed version redirects to Recommend when a remote
                        // exists; the label reads Upgrade when CompareVersion(target, local) is
                        // above zero and Rollback otherwise, and no button shows when target
                        // equals the local version.
                        var target = selectedVersion; 
                        if (selectedVersion.version == plugin.LocalVersion && plugin.Remote != null)
                            target = plugin.Recommend;
                        if (target != null && target.version != plugin.LocalVersion)
                        {
                            var txt = Utils.CompareVersion(target.version,plugin.LocalVersion) > 0 ? $"Upgrade to {target.version}" : $"Rollback to {target.version}";
                            // The button's enabled state follows selectedVersion.Available, while
                            // the warning below checks target.Available; the two differ when
                            // target was redirected to Recommend.
                            using (new EditorGUI.DisabledScope(!selectedVersion.Available))
                            {
                                var clicked = GUILayout.Button(txt);
                                if(clicked) plugin.Download(target.version, TaskContext.Create(InstallType.Update));
                            }

                            if (!target.Available)
                            {
                                DrawInfo("Version Incompatibility");
                            }
                        }
                    }
                    else
                    {
                        using (new EditorGUI.DisabledScope(!selectedVersion.Available))
                        {
                            var clicked = GUILayout.Button($"Install {selectedVersion.version}");
                            if(clicked) plugin.Download(selectedVersion.version, TaskContext.Create(InstallType.Install));    
                        }

                        if (!selectedVersion.Available)
                        {
                            DrawInfo("Version Incompatibility");
                        }
                    }
                }

                // Downloading and ShowError keep Cancel clickable under the Busy disabled scope
                // and request a repaint on every draw, so the Info text stays current; Cancel
                // calls Clean.
                switch (plugin.State)
                {
                    case PluginState.None:
                        break;
                    case PluginState.Downloading:
                        using (new EnableGUIScope())
                        {
                            var clicked = GUILayout.Button("Cancel");
                            DrawInfo(plugin.Info);
                            if (clicked)
                                plugin.Clean();
                            Repaint();
                        }
                        break;
                    case PluginState.ShowError:
                        using (new EnableGUIScope())
                        {
                            var clicked = GUILayout.Button("Cancel");
                            DrawError(plugin.Info);
                            if (clicked)
                                plugin.Clean();
                            Repaint();
                        }
                        break;
                    case PluginState.Installing:
                        GUILayout.Label("Installing...");
                        break;
                    case PluginState.Uninstalling:
                        GUILayout.Label("Uninstalling...");
                        break;
                }

                GUILayout.FlexibleSpace();
            }
        }

        /// <summary>
        /// Info icon then text in InfoLabel; DrawError differs only in its icon.
        /// </summary>
        private void DrawInfo(string text)
        {
            GUILayout.Label(GUIContent.none, Styles.MainWindow.InfoIconSmall);
            GUILayout.Label(text,InfoLabel);
        }

        private void DrawError(string text)
        {
            GUILayout.Label(GUIContent.none, Styles.MainWindow.ErrorIconSmall);
            GUILayout.Label(text, InfoLabel);
        }

        /// <summary>
        /// Open state of the notice history, collapsed at start.
        /// </summary>
        private bool _isDropped;
        /// <summary>
        /// Puts the detail scroll view back at the top on the next draw.
        /// </summary>
        public void ResetScrollPosition()
        {
            _scrollDetail = Vector2.zero;
        }

        private void Repaint()
        {
            _window.Repaint();
        }
    }

    /// <summary>
    /// Forces GUI.enabled on and restores the earlier value on Dispose; the _disposed flag makes
    /// the restore happen once even if Dispose runs twice, and using blocks keep nested scopes
    /// unwinding in reverse order.
    /// </summary>
    internal class EnableGUIScope : IDisposable
    {
        private readonly bool _prevEnable;
        private bool _disposed;

        public EnableGUIScope()
        {
            _prevEnable = GUI.enabled;
            _disposed = false;
            GUI.enabled = true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            GUI.enabled = _prevEnable;
        }
    }
}
