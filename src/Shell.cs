using Semver;
using UnityEditor;
using Zalvenia.Tea;

namespace Zalvenia.Teltatix {
    /// <summary>
    /// What the shell calls on the Core it loads.
    /// </summary>
    public interface ICore {
        CoreOpResult Call(string key, object data);
        bool Init(IShellManager manager, SemVersion shellVersion);
        void Unload();
        IWindowDrawer OpenMainWindow(EditorWindow window);
    }

    /// <summary>
    /// The shell's side: the services the Core registers, its event dispatcher and its build.
    /// </summary>
    public interface IShellManager {
        T Get<T>();
        void Register<T>(T service);
        IEventDispatcher EventDispatcher { get; }
        BuildInfo BuildInfo { get; }
    }

    public interface IEventDispatcher {
        void Dispatch(string name, object data);
    }

    public interface IShellWindowManager {
        /// <summary>
        /// The open window with that id; null asks for the main window. Null when none is open.
        /// </summary>
        IShellWindow GetWindow(string id);
        IShellWindow CreateMain();
    }

    public interface IShellWindow {
        IWindowDrawer Drawer { get; }
        EditorWindow Window { get; }
    }

    /// <summary>
    /// Receives the events of the shell's window once it is attached to it.
    /// </summary>
    public interface IWindowDrawer {
        void OnAttached(EditorWindow window);
        void OnEnable();
        void OnDisable();
        void OnDestroy();
        void OnGUI();
    }

    public enum CoreOpState {
        Success,
        NotSupport,
    }

    public class CoreOpResult {
        public CoreOpState State;
        public object Data;
    }

    public class BuildInfo {
        public string Version;
        public string Branch;
        public string Commit;
        public string Date;
    }

    public interface IAuthService {
        UserAuth UserAuth { get; }
        void Start();
    }

    public interface ILicenseManager {
    }

    public interface IPluginManager {
    }

    public interface ITeaManager {
        ITeaSdk MakeTea(string id);
        void CollectInstall(string id, InstallType type, string version, bool success = true);
    }

    public interface IAPIManager {
        string GetAPI(string api);
    }
}
