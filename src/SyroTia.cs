/*
 * Holds the Core's managers as static properties, which Init creates once, and drives them from
 * the editor's update loop. Init creates the managers, wires their events, initialises three of
 * them, loads the local plugins, registers services with the shell and only then fills the updater
 * list. On each editor update, the seconds elapsed since the last one are passed to each updater,
 * and then the Promise coroutines advance.
 */
using UnityEditor;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Notice;
using Zalvenia.Teltatix.Tea;
using Zalvenia.Teltatix.View;

namespace Zalvenia.Teltatix {
    /// <summary>
    /// The Core's constants and managers, created by Init.
    /// </summary>
    internal static class SyroTia {
        public const string SERVER_URL = "https://teltatix.quamerel.com";
        public const string HELP_URL = SERVER_URL + "/help";
        public const string PACKAGE_NAME = "com.quamerel.teltatix";

        /// <summary>
        /// Seconds between two fetches of the plugin list while no task runs.
        /// </summary>
        public const int UPDATE_INTERVAL = 300;

        public static readonly BuildInfo BuildInfo = new BuildInfo {
            Version = "1.0.0",
            Branch = "main",
            Commit = "dbbcf84",
            Date = "2026-08-01",
        };

        public static PluginManager PluginManager { get; private set; }
        public static IconManager IconManager { get; private set; }
        public static LicenseManager LicenseManager { get; private set; }
        public static AuthService AuthService { get; private set; }
        public static RequestManager RequestManager { get; private set; }
        public static UnityThreadRunner UnityThreadRunner { get; private set; }
        public static NoteManager NoteManager { get; private set; }
        public static PackageDataManager PackageDataManager { get; private set; }

        /// <summary>
        /// The dev-mode flag chooses which environment, and so which server address, every API call
        /// uses.
        /// </summary>
        public static IUserEnv UserEnv => DevUserEnv.Enable ? (IUserEnv) DevUserEnv.Instance : OnlineUserEnv.Instance;
        public static bool IsDevelopMode => DevUserEnv.Enable;

        private static IUpdater[] _updaters = new IUpdater[0];
        private static double _lastUpdateTime;

        public static string GetAPI(string api) {
            // "notice_list" becomes the server address followed by "/notice_list".
            return UserEnv.ServerURL + "/" + api;
        }

        public static void Reload() {
            PluginManager.LoadPlugins();
        }

        /// <summary>
        /// The local plugins are loaded before the services are registered, so the Tea manager's
        /// first ping already names them.
        /// </summary>
        public static void Init(IShellManager shellManager) {
            RequestManager = new RequestManager();
            UnityThreadRunner = new UnityThreadRunner();
            PluginManager = new PluginManager();
            IconManager = new IconManager();
            LicenseManager = new LicenseManager();
            AuthService = new AuthService();
            NoteManager = new NoteManager();
            PackageDataManager = new PackageDataManager();

            // Starting the clock here makes the first dt the time since Init rather than since the
            // editor started.
            _lastUpdateTime = EditorApplication.timeSinceStartup;
            EditorApplication.update += Update;
            LicenseManager.OnUpdate += () => TeaManager.Instance.SetChannel(LicenseManager.ChannelName);
            OnPluginListUpdateHandler runPostInstall = null;
            // The handler unsubscribes itself before running, so the post-install scripts run only
            // on the first plugin list update.
            runPostInstall = () => {
                PluginManager.OnPluginListUpdate -= runPostInstall;
                ScriptsManager.RunAllPostInstall();
            };
            PluginManager.OnPluginListUpdate += runPostInstall;
            NoteManager.Start();

            foreach (IManager manager in new IManager[] {PluginManager, LicenseManager, AuthService}) {
                manager.Init();
            }

            Reload();

            shellManager.Register<IAuthService>(AuthService);
            shellManager.Register(LicenseManager);
            shellManager.Register<IPluginManager>(PluginManager);
            shellManager.Register<ITeaManager>(TeaManager.Instance);
            shellManager.Register<IAPIManager>(new CoreApiManager());
            // Until this line the list is empty, so any update before it advances only the Promise
            // coroutines.
            _updaters = new IUpdater[] {RequestManager, UnityThreadRunner, PluginManager, TeaManager.Instance};
        }

        private static void Update() {
            var now = EditorApplication.timeSinceStartup;
            // If the previous update ran at 10.0 s and this one runs at 10.25 s, dt is 0.25.
            var dt = (float) (now - _lastUpdateTime);
            _lastUpdateTime = now;
            foreach (var updater in _updaters) {
                updater.Update(dt);
            }

            Promise.Update();
        }
    }
}
