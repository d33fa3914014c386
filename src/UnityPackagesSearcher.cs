/*
 * Collects plugins from the directory that the plugin manager reports for Unity packages, trying
 * each immediate subfolder as a plugin. Results are appended to the caller's list. A subfolder
 * that throws while loading is logged and skipped, so the remaining folders are still checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;

namespace Zalvenia.Teltatix {
    /// <summary>
    /// Scans each folder in the package directory. Only folders whose package data is marked as a
    /// TELTATIX package are kept.
    /// </summary>
    class UnityPackagesSearcher: IPackageFileSearcher {
        
        private readonly ILogger _logger = Log.Logger.Get<UnityPackagesSearcher>();

        public void Search(List<ZalveniaPluginLocal> result) {
            string packageDir = SyroTia.PluginManager.GetDirectory(Manager.DirectoryType.UnityPackagesFolder);
            var pluginDirInfo = new DirectoryInfo(packageDir);

            // A missing directory adds nothing and leaves the caller's list unchanged.
            if (!pluginDirInfo.Exists) {
                return;
            }

            // Only direct children are tried; nested folders are not searched.
            DirectoryInfo[] subDirectories = pluginDirInfo.GetDirectories();

            foreach (DirectoryInfo subDirectory in subDirectories) {
                try {
                    ZalveniaPluginLocal pluginData = ZalveniaPluginLocal.LoadFrom(subDirectory);
                    // A null result or a package not flagged as TELTATIX is dropped without
                    // logging.
                    if (pluginData != null && pluginData.PackageData.IsTeltatixPackage) {
                        result.Add(pluginData);
                    }
                }
                catch (Exception e) {
                    _logger.Exception(e);
                }
            }
        }
    }
}
