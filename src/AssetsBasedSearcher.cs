/*
 * Collects locally installed plugins through the Unity asset database. It searches two project
 * folders for assets matching "package" and keeps only files named package.json that exist on
 * disk. It then loads plugin data from the folder of each such file. Search appends to the
 * caller's list. A folder that fails to load is logged and skipped, so one bad package does not
 * stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using UnityEditor;

namespace Zalvenia.Teltatix {
    class AssetsBasedSearcher: IPackageFileSearcher {
        private readonly ILogger _logger = Log.Logger.Get<AssetsBasedSearcher>();
        
        public void Search(List<ZalveniaPluginLocal> result) {
            List<FileInfo> packageFileInfos = SearchPackageFiles();
            
            foreach (var fileInfo in packageFileInfos) {
                DirectoryInfo directoryInfo = fileInfo.Directory!;

                try {
                    ZalveniaPluginLocal pluginData = ZalveniaPluginLocal.LoadFrom(directoryInfo);

                    // A null result from LoadFrom is skipped without logging, unlike a thrown
                    // exception.
                    if (pluginData != null) {
                        result.Add(pluginData);
                    }
                }
                catch (Exception e) {
                    _logger.Exception(e);
                }
            }
        }

        private List<FileInfo> SearchPackageFiles() {
            var result = new List<FileInfo>();

            // FindAssets matches by name fragment, so assets such as other files containing
            // "package" can come back too.
            string[] guids = AssetDatabase.FindAssets("package", new[] {
                "Assets/Plugins/QuameRel",
                "Assets/QuameRel",
            });

            foreach (string guid in guids) {
                string assetPath = AssetDatabase.GUIDToAssetPath(guid);
                var assetFile = new FileInfo(assetPath);
                // The exact name check filters out the other matches, and Exists drops entries
                // whose file is no longer on disk.
                if (assetFile.Name == "package.json" && assetFile.Exists) {
                    result.Add(assetFile);
                }
            }

            return result;
        }
    }
}
