/*
 * Declares the Core's shared interfaces, delegates and enums, plus two small types with logic.
 * UserAuth decides whether its access token is still within its lifetime, and Selection keeps the
 * main window's chosen plugin, version and fold state in EditorPrefs. Each Selection setter writes
 * to EditorPrefs only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEditor;
using Zalvenia.Teltatix.Data;

namespace Zalvenia.Teltatix {
    public interface IRepaint {
        void Repaint();
    }

    public interface IUserEnv {
        string ServerURL { get; }
    }

    public interface IManager {
        void Init();
    }

    public interface IUpdater {
        void Update(float dt);
    }

    internal interface IPackageFileSearcher {
        void Search(List<ZalveniaPluginLocal> result);
    }

    public delegate void OnPluginListUpdateHandler();

    public delegate void OnAuthUpdateHandler();

    /// <summary>
    /// The uninstall task refreshes assets and waits for compilation only when IsRoot is true.
    /// </summary>
    public interface ITaskContext {
        InstallType InstallType { get; }
        ITaskContext Parent { get; }
        bool IsRoot { get; }
    }

    internal interface IPackageDataLoader {
        string Version { get; }
        ZalveniaPluginPackageData PackageData { get; }
        Manager.LoadStatusHandler<ZalveniaPluginPackageData> LoadPackageData(bool reload = false);
    }

    internal interface IPackageInstaller {
        IPromise<ZalveniaPluginLocal> Install(string zipPath);
        IPromise Uninstall();
    }

    public enum PluginState {
        None,
        Downloading,
        Installing,
        Uninstalling,
        ShowError,
    }

    public enum PluginUIStatus {
        Unfocus,
        Fold,
        FocusUnfold,
        FocusVersion,
    }

    public enum PermissionVisibility {
        Public,
        Auth,
        Private,
        Installed,
    }

    public enum LoadStatus {
        Loading,
        Done,
        Error,
    }

    public enum InstallType {
        Install,
        Update,
        Uninstall,
    }

    public enum ScriptEvent {
        PostInstall,
        PreUninstall,
    }

    public enum NoticeType {
        UpdateVersion,
        Announcement,
    }

    public enum InputDialogState {
        Ok,
        Cancel,
    }

    /// <summary>
    /// Read from the plugin's approval state: only an accepted plugin is Normal.
    /// </summary>
    public enum ZalveniaPluginState {
        Normal,
        Waiting,
        Rejected,
    }

    public enum BadgeType {
        Normal,
        New,
        Hot,
    }

    /// <summary>
    /// One piece of a split notice: plain text, a web address, or text followed by an address.
    /// </summary>
    public class TextAndUrl {
        public string Text;
        public string Url;
    }

    /// <summary>
    /// The signed-in user's tokens. startTime is the local time they were stored.
    /// </summary>
    [Serializable]
    public class UserAuth {
        public string access_token;
        public string refresh_token;
        /// <summary>
        /// Seconds added to startTime to find the end of the token's lifetime.
        /// </summary>
        public int expires_in;
        public string open_id;
        public string teltatix_token;
        public string name;
        /// <summary>
        /// Must be local time in the form yyyy-MM-dd HH:mm:ss; with expires_in 3600, ExpiresIn
        /// stays true for one hour after it.
        /// </summary>
        public string startTime;

        /// <summary>
        /// True while the access token is still within its lifetime; a missing or unreadable
        /// startTime counts as expired.
        /// </summary>
        public bool ExpiresIn =>
            DateTime.TryParseExact(startTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) &&
            start.AddSeconds(expires_in) > DateTime.Now;
    }

    /// <summary>
    /// The main window's selected plugin, version and fold state, kept in EditorPrefs so they
    /// survive a restart.
    /// </summary>
    internal class Selection {
        /// <summary>
        /// The three stored keys are this prefix followed by "name", "version" and "fold".
        /// </summary>
        private const string Key = "teltatix.selection.";
        private string _pluginName;
        private string _pluginVersion;
        private bool _fold;

        /// <summary>
        /// Init must run before the properties are read; until then, name and version are null and
        /// fold is false. An empty stored string comes back as null.
        /// </summary>
        public void Init() {
            _pluginName = NullIfEmpty(EditorPrefs.GetString(Key + "name"));
            _pluginVersion = NullIfEmpty(EditorPrefs.GetString(Key + "version"));
            _fold = EditorPrefs.GetBool(Key + "fold");
        }

        private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// A null value is stored as an empty string, which Init reads back as null, so null
        /// survives a restart.
        /// </summary>
        private static void Store(ref string field, string key, string value) {
            if (field == value) return;
            field = value;
            EditorPrefs.SetString(Key + key, value ?? "");
        }

        public string PluginName {
            get => _pluginName;
            set => Store(ref _pluginName, "name", value);
        }

        public string PluginVersion {
            get => _pluginVersion;
            set => Store(ref _pluginVersion, "version", value);
        }

        public bool Fold {
            get => _fold;
            set {
                // As with Store, EditorPrefs is written only when the value changes.
                if (_fold == value) return;
                _fold = value;
                EditorPrefs.SetBool(Key + "fold", value);
            }
        }
    }
}

namespace Zalvenia.Teltatix.Manager {
    public enum DirectoryType {
        TempFolder,
        UnityPackagesFolder,
        AssetsBasedFolder,
    }
}

namespace Zalvenia.Teltatix.Util {
    public interface ICancellationToken {
        bool IsCancelled { get; }
        void CheckCancel();
        void Cancel();
    }
}
