/*
 * Tracks one plugin by name, combining its installed copy and its server listing, either of which
 * may be absent. It runs at most one plugin task at a time and exposes a State that goes back to
 * None when the task stops. It also keeps the plugin's notices free of duplicates, highest id
 * first. Download resolves a remote version, waits for its package data, installs dependencies and
 * only then starts a download task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Notice;
using Zalvenia.Teltatix.Tasks;
using UnityEngine;

namespace Zalvenia.Teltatix.Data
{
    //ZalveniaPlugin的本地数据和途中操作管理
    internal class ZalveniaPluginData : IDisposable
    {
        /// <summary>
        /// The current task, replaced by RunTask and cleared by StopTask.
        /// </summary>
        private PluginTask _task;

        public PluginState State { get; set; }
        public string Info { get; set; }
        public bool WaitRestart;

        public ZalveniaPluginLocal Local;
        public ZalveniaPluginInfo Remote;

        public ZalveniaPluginPackageData LocalPackageData
        {
            get
            {
                if (Local != null) return Local.PackageData;
                return null;
            }
        }

        public string LocalVersion
        {
            get
            {
                if (Local != null && Local.PackageData != null) return Local.PackageData.version;
                return null;
            }
        }

        public List<WsToolNotice> Notices = new List<WsToolNotice>();

        private ZalveniaPluginData(string name)
        {
            Name = name;
        }

        /// <summary>
        /// True only during install, uninstall or download; every other state is not busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                switch (State)
                {
                    case PluginState.Installing:
                    case PluginState.Uninstalling:
                    case PluginState.Downloading:
                        return true;
                }

                return false;
            }
        }

        public static ZalveniaPluginData CreateLocal(ZalveniaPluginLocal local)
        {
            // The name comes from the installed package data, which must be present.
            return new ZalveniaPluginData(local.PackageData.name) {Local = local};
        }

        public static ZalveniaPluginData CreateRemote(ZalveniaPluginInfo info)
        {
            return new ZalveniaPluginData(info.name) {Remote = info};
        }

        public bool HasLocal => Local != null;
        public bool HasRemote => Remote != null;

        public ZalveniaPluginVersion Recommend
        {
            get
            {
                if (Remote != null) return Remote.Recommend;
                return null;
            }
        }

        public ZalveniaPluginVersion FindRemoteVersion(string ver)
        {
            if (Remote != null) return Remote.FindVersion(ver);
            return null;
        }

        public string Name { get; private set; }

        public string DisplayName
        {
            get
            {
                // The remote display name takes precedence; the result is empty when neither side
                // exists.
                if (HasRemote) return Remote.displayName;
                if (HasLocal) return Local.PackageData.displayName;
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: ids 7 and 3 plus a new 5 give 7, 5, 3; a second 5 is ignored.
        /// </summary>
        public void AddNotice(WsToolNotice notice)
        {
            // Notices is public and can be set to null, so it is recreated here.
            if (Notices == null) Notices = new List<WsToolNotice>();
            //Add if not contains
            if (Notices.All(a => a.id != notice.id)) Notices.Add(notice);
            //Order by id desc
            Notices.Sort((a, b) => b.id.CompareTo(a.id));
        }

        public bool Available
        {
            get
            {
                // An installed plugin is available whatever its approval state.
                if (HasLocal) return true;
                if (Remote != null && Remote.Available) return true;
                return false;
            }
        }

        public bool Removable
        {
            get
            {
                // The package named SyroTia.PACKAGE_NAME is never removable. Any other plugin is
                // removable unless Local reports that something depends on it.
                if (Name == SyroTia.PACKAGE_NAME) return false;
                return !Local.HasBeDependency;
            }
        }

        public Texture2D Icon => SyroTia.IconManager.GetIcon(Name);


        public void Download(string version, ITaskContext context)
        {
            Promise.Wrap(DownloadImpl(version, context)).StartPromise(this);
        }

        IEnumerator DownloadImpl(string version, ITaskContext context)
        {
            ZalveniaPluginVersion v = null;
            if (Remote != null) v = Remote.FindVersion(version);
            // An unknown version or a missing remote ends the download quietly.
            if (v == null) yield break;
            LoadStatusHandler<ZalveniaPluginPackageData> handler = v.LoadPackageData(false);
            // Waits because PackageData stays null until loading finishes.
            yield return handler.Wait();
            // The download task starts only if dependency installation returns true.
            if (SyroTia.PluginManager.InstallDependencies(context, v.PackageData.Dependencies,
                handler.Result, v.PackageData.UpmDependencies))
                RunTask(new DownloadTask(this, v), context);
        }

        public void Update()
        {
            if (_task != null) _task.Update();
        }

        public void RunTask(PluginTask task, ITaskContext context)
        {
            // Any running task is stopped first, which also resets State to None before the new
            // task runs.
            StopTask();
            _task = task;
            _task.Run(context);
        }

        public void FinishTask(PluginTask task, bool error = false)
        {
            // A finish reported by a task that has since been replaced is ignored.
            if (task == _task)
            {
                // On error the task is kept and State shows the error; on success the task is
                // stopped and State returns to None.
                if (error)
                    State = PluginState.ShowError;
                else StopTask();
            }
        }

        private void StopTask()
        {
            if (_task != null) _task.Stop();
            _task = null;
            State = PluginState.None;
        }

        public void Dispose()
        {
            StopTask();
        }

        public void Clean()
        {
            StopTask();
        }
    }
}
