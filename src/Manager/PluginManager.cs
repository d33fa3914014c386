/*
 * Keeps the editor's list of plugins by merging packages found on disk with a tool list fetched
 * from a server, and drives installs, uninstalls and dependency checks for them. LoadPlugins reads
 * local packages first and then fetches the remote list, so each entry can hold a Local part, a
 * Remote part or both. Update polls every plugin each frame and, once none is busy, refetches the
 * remote list on a timer. Install and Uninstall wrap coroutines as promises and report each
 * outcome to TeaManager. Installs queued through PluginPrefs run during Init, after Init has
 * created the folder that holds install.json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using Zalvenia.Teltatix.Tasks;
using Zalvenia.Teltatix.Tea;
using LitJson;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEditor.PackageManager.Requests;
using UnityEngine;
using Application = UnityEngine.Application;
using ILogger = Zalvenia.Teltatix.Log.ILogger;
using Logger = Zalvenia.Teltatix.Log.Logger;

namespace Zalvenia.Teltatix.Manager
{
    /// <summary>
    /// 插件管理器
    /// </summary>
    internal class PluginManager : IPluginManager, IUpdater, IManager
    {
        /// <summary>
        /// Raised at the end of every remote fetch that gets a reply, whether parsing and merging
        /// succeeded or threw.
        /// </summary>
        public event OnPluginListUpdateHandler OnPluginListUpdate;
        private readonly ILogger _logger = Logger.Get<PluginManager>();
        private static PluginManager _instance;
        /// <summary>
        /// Entries are looked up by Name. UpdatePluginRemoteData rebuilds this list through
        /// ToDictionary keyed by name, which throws if two entries share a name.
        /// </summary>
        private readonly List<ZalveniaPluginData> _plugins = new List<ZalveniaPluginData>();
        public List<ZalveniaPluginData> Plugins => _plugins;

        /// <summary>
        /// True while any plugin reports itself busy; an empty list gives false.
        /// </summary>
        public bool IsBusy => Plugins.Any(plugin => plugin.IsBusy);
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Stamped when a remote fetch starts and again when it ends. Its default value makes the
        /// first CheckUpdatePluginList fetch at once.
        /// </summary>
        private DateTime _lastUpdateTime;
        /// <summary>
        /// Static, so coroutines from separate InstallUpmDependencies calls take turns and only one
        /// Client.Add request from this class is in flight at a time.
        /// </summary>
        private static bool _upmClientIsBusy;
        public ZalveniaPluginData FindPlugin(string name)
        {
            // Returns the first entry whose name matches exactly and case-sensitively, or null.
            return Plugins.FirstOrDefault(plugin => plugin.Name == name);
        }

        public void Init()
        {
            // The folder must exist before the queued installs run. PluginPrefs reads install.json
            // from it and points a FileSystemWatcher at it, and FileSystemWatcher throws for a
            // missing directory.
            EnsureTempFolderCreated();
            InstallAfterRestart();
        }

        /// <summary>
        /// 确保临时文件夹创建
        /// </summary>
        private void EnsureTempFolderCreated()
        {
            try
            {
                var folder = GetDirectory(DirectoryType.TempFolder);
                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                // The failure is only logged, and Init still goes on to the queued installs.
                _logger.Exception( e);
            }
        }

        /// <summary>
        /// 清理数据
        /// </summary>
        private void Clean()
        {
            // Each unavailable entry is disposed before RemoveAll drops it. The predicate reads
            // Available again after Dispose, so an entry is dropped only if it is still
            // unavailable at that point.
            Plugins.RemoveAll(p =>
            {
                if (!p.Available)
                {
                    p.Dispose();
                }

                return !p.Available;
            });
        }

        /// <summary>
        /// 清除无效的通知
        /// </summary>
        private void ClearUselessNotes()
        {
            foreach (var data in Plugins)
            {
                // Keeps only the notices whose Validate returns true.
                data.Notices.RemoveAll(val => !val.Validate());
            }
        }

        /// <summary>
        /// 加载所有插件的信息
        /// </summary>
        public void LoadPlugins()
        {
            // IsLoading stays true until the whole load finishes or fails; Final resets it in both
            // cases.
            IsLoading = true;
            Promise.Wrap(LoadPluginsImpl()).Catch(e => _logger.Exception( e)).Final(() =>
            {
                IsLoading = false;
            }).StartPromise(this);
        }

        private IEnumerator LoadPluginsImpl()
        {
            // Local entries are merged first, so the remote merge afterwards can attach Remote
            // data to entries that already hold Local data.
            var local = LoadLocalPlugins();
            foreach (var pluginLocal in local)
            {
                // A known name only has its Local part replaced. A new name gets an entry that
                // holds local data only.
                var plugin = FindPlugin(pluginLocal.PackageData.name);
                if (plugin != null)
                {
                    plugin.Local = pluginLocal;
                }
                else
                {
                    plugin = ZalveniaPluginData.CreateLocal(pluginLocal);
                    Plugins.Add(plugin);
                }
            }

            // The list is already in order while the remote fetch is being awaited.
            PluginSort();
            yield return LoadRemotePlugins();
            ClearUselessNotes();
            // Dependencies are checked last, after the remote list is in, so CheckVersionStatus
            // can find remote versions for packages that are not installed.
            CheckDependencies(local);
        }

        public void PluginSort()
        {
            if (Plugins == null) return;
            // The order puts the entry named SyroTia.PACKAGE_NAME first, then entries with local
            // data, then the rest, each group ordered by DisplayName with an ordinal comparison.
            // For example, a local "Beta" sorts before a remote-only "Alpha".
            Plugins.Sort((a, b) =>
            {
                if (a.Name == SyroTia.PACKAGE_NAME) return -1;
                else if (b.Name == SyroTia.PACKAGE_NAME) return 1;
                else if (a.HasLocal && !b.HasLocal) return -1;
                else if (!a.HasLocal && b.HasLocal) return 1;
                else return string.Compare(a.DisplayName, b.DisplayName, StringComparison.Ordinal);
            });
        }

        private void CheckDependencies(List<ZalveniaPluginLocal> localPlugins)
        {
            // One shared Install context is the parent of every download these checks start.
            ITaskContext context = TaskContext.Create(InstallType.Install);
            foreach (var pluginLocal in localPlugins)
            {
                var packageData = pluginLocal.PackageData;
                // Each installed package's own dependencies are checked, and its UPM list is
                // passed too, so those packages are added through the Package Manager.
                InstallDependencies(context, packageData.Dependencies, packageData, packageData.UpmDependencies);
            }
        }

        /// <summary>
        /// No entry by that name gives Private, and an entry with local data gives Installed.
        /// Otherwise a remote version equal to the wanted one gives Auth when that version needs
        /// permission and Public when it does not. If no remote version matches, the result is
        /// Private.
        /// </summary>
        public PermissionVisibility CheckVersionStatus(Dependency dependency)
        {
            var plugin = FindPlugin(dependency.name);
            if (plugin == null)
            {
                return PermissionVisibility.Private;
            }
            else
            {
                if (IsNeedInstall(plugin, dependency.version, out var pluginVersion))
                {
                    if (pluginVersion != null)
                        return pluginVersion.visibility == PermissionVisibility.Auth
                            ? PermissionVisibility.Auth
                            : PermissionVisibility.Public;
                    else return PermissionVisibility.Private;
                }
                else
                {
                    return PermissionVisibility.Installed;
                }
            }
        }

        public bool InstallDependencies(ITaskContext context,
            List<Dependency> dependencies, ZalveniaPluginPackageData packageData = null,
            List<Dependency> upmDependencies = null)
        {
            // The UPM coroutine starts before any early return, so UPM dependencies are added even
            // when dependencies is null or the package opts out of the check.
            this.StartCoroutine(InstallUpmDependencies(upmDependencies));
            if (dependencies == null) return true;

            // Packages flagged IsNotNeedCheckDependency skip the tool dependency checks and report
            // success.
            if (packageData != null && packageData.IsNotNeedCheckDependency) return true;

            // Permission requests are collected in this delegate and run only if the user accepts
            // the dialog.
            System.Action action = null;
            List<string> errors = new List<string>();

            foreach (var dependency in dependencies)
            {
                var visibility = CheckVersionStatus(dependency);
                var plugin = FindPlugin(dependency.name);
                switch (visibility)
                {
                    case PermissionVisibility.Installed:
                    {
                        // Records packageData as a dependent of the dependency that is already
                        // installed.
                        if (packageData != null)
                            plugin.Local.PackageData.AddBeDependencies(packageData);
                        break;
                    }
                    case PermissionVisibility.Public:
                    {
                        // Starts a download of exactly the wanted version. The download is not
                        // awaited, so this method returns before it ends.
                        plugin.Download(dependency.version,
                            TaskContext.Create(plugin.HasLocal
                                ? InstallType.Update
                                : InstallType.Install, context));
                        break;
                    }
                    case PermissionVisibility.Private:
                        // Private also covers a name with no entry and a version the server does
                        // not list.
                        errors.Add($"{dependency.name} {dependency.version} 不可见，请联系管理员");
                        break;
                    case PermissionVisibility.Auth:
                        // The version is looked up again so that the permission request can name
                        // it.
                        var pluginVersion = plugin.Remote.FindVersion(dependency.version);
                        action += () => Utils.ApplyPermission(pluginVersion);
                        errors.Add($"{dependency.name} {dependency.version} 没有下载权限，请申请权限");
                        break;
                }
            }

            if (errors.Count != 0)
            {
                // When the package is already installed, dependency failures are reported only
                // through the return value and no dialog is shown. Without package data the
                // dialog is shown.
                var mainPlugin = packageData == null ? null : FindPlugin(packageData.name);
                if (mainPlugin != null && mainPlugin.HasLocal)
                {
                    return false;
                }
                else
                {
                    // The dialog offers an apply button only when a permission error is among the
                    // errors. This is detected by text that only the Auth message carries;
                    // failures that are all Private get a plain notice.
                    string msg =
                        errors.Aggregate("安装失败 因为下列依赖项未能成功安装", (current, dependency) =>
                            current + $"{dependency} \n");
                    if (msg.Contains("申请权限"))
                    {
                        if (EditorUtility.DisplayDialog("TELTATIX", msg, "申请", "取消"))
                        {
                            action?.Invoke();
                        }
                    }
                    else
                    {
                        EditorUtility.DisplayDialog("TELTATIX", msg, "确定");
                    }

                    // Any error yields false, whether or not a dialog was shown.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 安装upm依赖
        /// </summary>
        /// <param name="upmDependencies"></param>
        /// <returns></returns>
        private IEnumerator InstallUpmDependencies(List<Dependency> upmDependencies)
        {
            // A null list means there is nothing to add.
            if (upmDependencies == null) yield break;
            foreach (var dependency in upmDependencies)
            {
                // Waits until a Client.Add started by another coroutine has finished.
                while (_upmClientIsBusy)
                {
                    yield return null;
                }

                _upmClientIsBusy = true;
                // Package Manager identifiers take the form name@version.
                AddRequest request = Client.Add($"{dependency.name}@{dependency.version}");
                while (request.Status == StatusCode.InProgress)
                {
                    yield return null;
                }

                _upmClientIsBusy = false;
                // Errors are only logged. The loop moves on to the next dependency, and the caller
                // is not told.
                if (request.Error != null)
                {
                    Debug.LogError(request.Error);
                }
            }
        }

        /// <summary>
        /// Any local version counts as installed, without comparing it to neededVersion. The result
        /// is true whenever there is no local data; pluginVersion stays null if no remote version
        /// matches.
        /// </summary>
        private bool IsNeedInstall(ZalveniaPluginData plugin, string neededVersion, out ZalveniaPluginVersion pluginVersion)
        {
            pluginVersion = null;
            if (plugin == null) return false;
            if (plugin.HasLocal)
            {
                return false;
            }

            if (plugin.HasRemote)
            {
                foreach (var version in plugin.Remote.versions)
                {
                    // A CompareVersion result of 0 means the two versions are equal; the first
                    // equal version in list order wins.
                    if (Utils.CompareVersion(version.version, neededVersion) == 0)
                    {
                        pluginVersion = version;
                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// busy only decides whether the timer check runs; every plugin's Update is called
        /// regardless.
        /// </summary>
        public void Update(float dt)
        {
            bool busy = false;
            foreach (var plugin in Plugins)
            {
                plugin.Update();
                if (!busy)
                    busy = plugin.IsBusy;
            }

            if (!busy)
                CheckUpdatePluginList();
        }

        private void CheckUpdatePluginList()
        {
            // UPDATE_INTERVAL is in seconds. With a value of 60 and a fetch that ended at
            // 10:00:00, the next fetch starts on the first idle frame after 10:01:00.
            if ((DateTime.Now - _lastUpdateTime).TotalSeconds > SyroTia.UPDATE_INTERVAL)
            {
                // Stamped before the fetch starts, so frames during the request do not start
                // another one.
                _lastUpdateTime = DateTime.Now;
                LoadRemotePlugins().Catch(e => _logger.Exception( e)).StartPromise(this);
            }
        }

        private void UpdatePluginRemoteData(PluginRemoteData data)
        {
            // Starts from the current entries keyed by name. Each remote package either updates
            // its entry's Remote part or creates a new remote-only entry.
            var localPlugins = Plugins.ToDictionary(t => t.Name);
            var newPlugins = new Dictionary<string, ZalveniaPluginData>();
            foreach (var packageRemote in data.list)
            {
                if (localPlugins.TryGetValue(packageRemote.name, out var plugin))
                {
                    plugin.Remote = packageRemote;
                    localPlugins.Remove(packageRemote.name);
                }
                else
                {
                    plugin = ZalveniaPluginData.CreateRemote(packageRemote);
                }

                newPlugins[packageRemote.name] = plugin;
                SyroTia.IconManager.LoadIcon(packageRemote.name, packageRemote.logo);
            }

            // Entries that have local data but are absent from the server stay, with Remote
            // cleared; absent entries without local data are dropped. For example, local A and
            // remote-only B, with a server list of A and C, become A (both parts) and C (remote
            // only), and B is gone.
            foreach (var plugin in Plugins)
            {
                if (plugin.HasLocal && !newPlugins.ContainsKey(plugin.Name))
                {
                    plugin.Remote = null;
                    newPlugins[plugin.Name] = plugin;
                }
            }

            // The same list object is refilled, so holders of the Plugins reference see the new
            // contents.
            Plugins.Clear();
            Plugins.AddRange(newPlugins.Values);
            if (!SyroTia.IsDevelopMode)
            {
                // Outside develop mode, the main package updates itself when its recommended
                // version is newer than the local one.
                CheckAutoUpdate(SyroTia.PACKAGE_NAME);
            }

            PluginSort();
        }

        private void CheckAutoUpdate(string name)
        {
            var p = FindPlugin(name);
            if (p != null && p.HasLocal && p.HasRemote)
            {
                var version = p.Recommend;
                // A CompareVersion result above 0 means the recommended version is newer than the
                // installed one.
                if (version != null && Utils.CompareVersion(version.version, p.Local.PackageData.version) > 0)
                {
                    p.Download(version.version, TaskContext.Create(InstallType.Update));
                }
            }
        }

        private IPromise LoadRemotePlugins()
        {
            return Promise.Wrap(LoadRemotePluginsImpl());
        }

        [Serializable]
        struct GetToolsParams
        {
            public Notice.WsInstalledTool[] tools;
            public int pageLimit;
            public string channel;
            public string license;
            public string projectId;
        }

        [Serializable]
        struct CheckProjAuthResult
        {
            public int resCode;
            public string message;
        }

        private IEnumerator LoadRemotePluginsImpl()
        {
            // Stamped again at the end, so the interval is counted from when the request finishes.
            _lastUpdateTime = DateTime.Now;

            string url = SyroTia.GetAPI("tool_list");
            GetToolsParams p = GetToolParams();
            // The body carries the installed tools and the license. PostWithToken retries once if
            // the token is rejected.
            var reqPromise = SyroTia.RequestManager.PostWithToken(url, JsonMapper.ToJson(p));
            yield return reqPromise;

            var req = reqPromise.Value;

            try
            {
                // A failed request leaves the list unchanged, but listeners are still notified in
                // finally.
                if (!req.IsError)
                {
                    var data = req.Json<PluginRemoteData>();
                    data.Init();
                    UpdatePluginRemoteData(data);
                }
            }
            catch (Exception e)
            {
                _logger.Exception(e);
            }
            finally
            {
                if (OnPluginListUpdate != null) OnPluginListUpdate();
            }

            _lastUpdateTime = DateTime.Now;
        }

        private List<ZalveniaPluginLocal> LoadLocalPlugins()
        {
            var localPlugins = new List<ZalveniaPluginLocal>();
            // Both searchers add to one list, assets-based first. A package found by both appears
            // twice, and LoadPluginsImpl keeps the later one as Local.
            IPackageFileSearcher[] searchers = new IPackageFileSearcher[]
            {
                new AssetsBasedSearcher(),
                new UnityPackagesSearcher()
            };

            foreach (var searcher in searchers)
            {
                searcher.Search(localPlugins);
            }


            return localPlugins;
        }

        public string GetDirectory(DirectoryType type)
        {
            switch (type)
            {
                case DirectoryType.TempFolder:
                    // Paths are built from Application.dataPath, the project's Assets folder, so
                    // ".." reaches the Library and Packages folders at the project root.
                    return Path.Combine(Application.dataPath, "../Library/QuameRel-TELTATIX");
                case DirectoryType.UnityPackagesFolder:
                    return Path.Combine(Application.dataPath, "../Packages");
                case DirectoryType.AssetsBasedFolder:
                    return Path.Combine(Application.dataPath, "Plugins/QuameRel");
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        public IPromise Install(string name, string zipPath, ITaskContext context)
        {
            return Promise.Wrap(InstallImpl(name, zipPath, context));
        }

        private IEnumerator InstallImpl(string name, string zipPath, ITaskContext context)
        {
            IPackageInstaller installer = new PackageInstaller(name);
            // The promise's value is the installed local package, and its version is reported
            // along with the context's install type.
            var installPromise = installer.Install(zipPath);
            yield return installPromise;
            var local = installPromise.Value;
            TeaManager.Instance.CollectInstall(name, context.InstallType, local.PackageData.version);
        }

        public IPromise Uninstall(string name)
        {
            return Promise.Wrap(UninstallImpl(name));
        }

        private IEnumerator UninstallImpl(string name)
        {
            ZalveniaPluginData plugin = FindPlugin(name);
            // For an unknown name or one without local data, nothing happens and the promise
            // simply finishes.
            if (plugin != null && plugin.HasLocal)
            {
                // Pre-uninstall scripts run before removal. The version is read now because Clean
                // may drop the entry afterwards.
                ScriptsManager.Run(name, ScriptEvent.PreUninstall);
                string version = plugin.Local.PackageData.version;
                IPackageInstaller installer = new PackageInstaller(name);
                var promise = installer.Uninstall();
                yield return promise;
                // Clean drops the entries that are no longer Available.
                Clean();
                TeaManager.Instance.CollectInstall(name, InstallType.Uninstall, version);
            }
        }

        private void InstallAfterRestart()
        {
            var context = TaskContext.Create(InstallType.Install);
            var p = Promise.Wrap(InstallAfterRestartImpl(context));
            // Errors from the queued installs are swallowed without logging.
            p.Catch(e => { }).StartPromise(this);
        }

        private IEnumerator InstallAfterRestartImpl(ITaskContext context)
        {
            var data = PluginPrefs.InstallData;
            if (data.tasks.Count > 0)
            {
                // Tasks install one after another, each awaited, all under the same context.
                foreach (var task in data.tasks)
                {
                    yield return Install(task.name, task.file, context);
                }

                // The queue is cleared and saved only after every install has finished, and then
                // the user is told.
                data.tasks.Clear();
                PluginPrefs.Save();
                EditorUtility.DisplayDialog("TELTATIX", "更新完成!", "确定");
            }
        }

        public void SaveInstallAfterRestartTask(string name, string zipPath)
        {
            // Queues the zip for the next start, when InstallAfterRestart runs it during Init.
            PluginPrefs.SaveInstallAfterRestartTask(name, zipPath);
        }

        /// <summary>
        /// The installed plugins and their local versions, as the tool and notice lists ask for
        /// them.
        /// </summary>
        public Notice.WsInstalledTool[] GetInstalledTools()
        {
            List<Notice.WsInstalledTool> tools = new List<Notice.WsInstalledTool>();
            foreach (var plugin in Plugins)
            {
                if (plugin.HasLocal)
                {
                    tools.Add(new Notice.WsInstalledTool
                    {
                        name = plugin.Name,
                        version = plugin.LocalVersion
                    });
                }
            }

            return tools.ToArray();
        }

        private GetToolsParams GetToolParams()
        {
            // channel is not set; projectId uses Application.identifier.
            return new GetToolsParams
            {
                tools = GetInstalledTools(),
                pageLimit = ZalveniaPluginInfo.PageLimit,
                license = SyroTia.LicenseManager.Data,
                projectId = Application.identifier
            };
        }
    }
}
