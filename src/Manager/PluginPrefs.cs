/*
 * Persists install bookkeeping in install.json in the plugin temp folder. A cached InstallData is
 * read lazily, edited by callers, and written back through Save. Writes are queued to the Unity
 * thread and collapsed, so several Save calls before the write runs produce a single write. A
 * FileSystemWatcher drops the cache when the file changes on disk, so the next read loads it
 * again.
 */
using System;
using System.IO;
using Zalvenia.Teltatix.Data;
using LitJson;
using UnityEngine;
using UnityEngine.Events;

namespace Zalvenia.Teltatix.Manager
{
    internal static class PluginPrefs
    {
        private static InstallData _installData;
        private static bool _isInvalidate;
        private static FileSystemWatcher _fileWatcher;
        
        /// <summary>
        /// Each read goes through LoadInstallData, which returns the cached object once one exists.
        /// </summary>
        public static InstallData InstallData => LoadInstallData();

        /// <summary>
        /// The version label that every plugin recommends when it lists that version.
        /// </summary>
        public static string RecommendVersionLabel => InstallData.recommendVersionLabel;

        public static void AddNewInstall(string name)
        {
            // A name is added only once.
            if (InstallData.newInstall.IndexOf(name) == -1)
            {
                InstallData.newInstall.Add(name);
                Save();
            }
        }

        public static void RemoveNewInstall(string name)
        {
            // RemoveAll drops every copy of the name.
            if (InstallData.newInstall.IndexOf(name) == -1) return;
            InstallData.newInstall.RemoveAll(t => t == name);
            Save();
        }
        
        public static void SaveInstallAfterRestartTask(string name, string zipPath)
        {
            // FileInfo resolves a relative path against the current directory, so the task stores
            // an absolute path.
            var fi = new FileInfo(zipPath);
            var data = LoadInstallData();
            InstallTask targetTask = null;
            // There is one task per name; a later call for the same name replaces its file.
            foreach (var task in data.tasks)
            {
                if (task.name == name)
                {
                    targetTask = task;
                    break;
                }
            }

            if (targetTask == null)
            {
                targetTask = new InstallTask {name = name};
                data.tasks.Add(targetTask);
            }

            targetTask.file = fi.FullName;
            Save();
        }

        private static InstallData LoadInstallData()
        {
            if (_installData != null) return _installData;
            var filePath = Path.Combine(SyroTia.PluginManager.GetDirectory(DirectoryType.TempFolder),
                "install.json");
            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                var json = File.ReadAllText(file.FullName);
                try
                {
                    // Unparsable JSON is ignored and a fresh InstallData takes its place; the next
                    // save then writes over the file.
                    _installData = JsonMapper.ToObject<InstallData>(json);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Watching starts on the first load, whether or not the file existed.
            Watch();
            
            return _installData ?? (_installData = new InstallData());
        }
        private static void SaveInstallData()
        {
            try
            {
                if (_installData == null) return;
                // Tells the watcher handler to ignore events raised while this write runs.
                _ignoreFileEvent = true;
                var filePath = Path.Combine(SyroTia.PluginManager.GetDirectory(DirectoryType.TempFolder),
                    "install.json");
                var file = new FileInfo(filePath);
                var json = JsonMapper.ToJson(_installData);
                File.WriteAllText(file.FullName, json);
                _savedJson = json;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                _ignoreFileEvent = false;
                // Cleared in finally, so a failed write does not block later Save calls.
                _isInvalidate = false;
            }
        }

        private static bool _ignoreFileEvent;
        private static string _savedJson;
        private static void Watch()
        {
            if (_fileWatcher != null) return;
            _fileWatcher = new FileSystemWatcher();
            _fileWatcher.Path = SyroTia.PluginManager.GetDirectory(DirectoryType.TempFolder);
            _fileWatcher.Filter = "install.json";
            // Only changes that alter the file's size raise Changed.
            _fileWatcher.NotifyFilter = NotifyFilters.Size;
            _fileWatcher.EnableRaisingEvents = true;
            _fileWatcher.Changed += WatcherOnChanged;
        }

        private static void WatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            // Watcher events arrive on a worker thread, so the cache reset is moved to the Unity
            // thread.
            if (_ignoreFileEvent) return;
            SyroTia.UnityThreadRunner.Run(() =>
            {
                // The event for this process's own write can arrive after the flag is reset, so a
                // file that still holds the last saved text keeps the cache and its pending changes.
                if (File.Exists(e.FullPath) && File.ReadAllText(e.FullPath) == _savedJson) return;
                _installData = null;
            });
        }
        
        public static void Save()
        {
            // A write that is already queued also covers this call.
            if (_isInvalidate) return;
            _isInvalidate = true;
            SyroTia.UnityThreadRunner.Run(SaveInstallData);
        }
    }
}
