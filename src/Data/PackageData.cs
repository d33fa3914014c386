using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class Dependency
    {
        public string name;
        public string version;
    }

    /// <summary>
    /// The "teltatix" section of a package.json: where the package installs and which TELTATIX
    /// plugins it needs.
    /// </summary>
    [Serializable]
    internal class TeltatixData
    {
        public string installLocation;
        public InstallItem[] install;
        public Dictionary<string, string> dependencies;
        public bool notNeedCheckDependency;

        [Serializable]
        public class InstallItem
        {
            public string path;
            public string to;
        }
    }

    /// <summary>
    /// A package.json: UPM's own fields and, for a TELTATIX package, its teltatix section.
    /// </summary>
    [Serializable]
    internal class ZalveniaPluginPackageData
    {
        public string name;
        public string displayName;
        public string version;
        public string description;
        public string publishedDate;
        public Link[] links;
        public Scripts scripts;
        public Dictionary<string, string> dependencies;
        public TeltatixData teltatix;

        [Serializable]
        public class Link
        {
            public string label;
            public string url;
        }

        [Serializable]
        public class Scripts
        {
            public string postinstall;
            public string preuninstall;
        }

        public string PublishedDate => publishedDate;

        /// <summary>
        /// TELTATIX plugins this package needs, from the teltatix section.
        /// </summary>
        public List<Dependency> Dependencies { get; private set; } = new List<Dependency>();

        /// <summary>
        /// UPM packages this package needs, from UPM's own dependencies.
        /// </summary>
        public List<Dependency> UpmDependencies { get; private set; } = new List<Dependency>();

        /// <summary>
        /// Installed plugins that depend on this one, added while dependencies are checked.
        /// </summary>
        public List<Dependency> BeDependencies { get; } = new List<Dependency>();

        public bool IsTeltatixPackage => teltatix != null;
        public bool IsNotNeedCheckDependency => teltatix != null && teltatix.notNeedCheckDependency;

        public void AddBeDependencies(ZalveniaPluginPackageData dependent)
        {
            if (BeDependencies.All(d => d.name != dependent.name))
                BeDependencies.Add(new Dependency {name = dependent.name, version = dependent.version});
        }

        public static ZalveniaPluginPackageData FromJson(string json)
        {
            var data = JsonMapper.ToObject<ZalveniaPluginPackageData>(json);
            data.UpmDependencies = ToList(data.dependencies);
            data.Dependencies = ToList(data.teltatix?.dependencies);
            return data;
        }

        private static List<Dependency> ToList(Dictionary<string, string> map)
        {
            return map == null
                ? new List<Dependency>()
                : map.Select(pair => new Dependency {name = pair.Key, version = pair.Value}).ToList();
        }
    }

    /// <summary>
    /// A plugin found in the project, read from the package.json of its folder.
    /// </summary>
    internal class ZalveniaPluginLocal
    {
        public ZalveniaPluginPackageData PackageData { get; private set; }

        public bool HasBeDependency => PackageData.BeDependencies.Count > 0;

        /// <summary>
        /// Null when the folder holds no package.json.
        /// </summary>
        public static ZalveniaPluginLocal LoadFrom(DirectoryInfo directory)
        {
            var file = new FileInfo(Path.Combine(directory.FullName, "package.json"));
            if (!file.Exists) return null;
            return new ZalveniaPluginLocal {PackageData = ZalveniaPluginPackageData.FromJson(File.ReadAllText(file.FullName))};
        }
    }

    [Serializable]
    internal class InstallTask
    {
        public string name;
        public string file;
    }

    /// <summary>
    /// Kept in install.json: plugins whose post-install script has yet to run, installs queued for
    /// the next start, and the dev-mode server.
    /// </summary>
    [Serializable]
    internal class InstallData
    {
        public List<string> newInstall = new List<string>();
        public List<InstallTask> tasks = new List<InstallTask>();
        public bool IsDevMode;
        public string serverUrl;
        public string recommendVersionLabel = "";
    }
}
