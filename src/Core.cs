/*
 * Serves as the core entry point that a shell drives. Init stores the shell manager in a static
 * field and initialises resources and SyroTia once. After that, Call maps string keys to the auth
 * service or license manager fetched from that manager, and OpenMainWindow wraps an editor window
 * in the main drawer. Call and the window depend on Init having run first, because they read the
 * static ShellManager.
 */
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Semver;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix {
    public class Core: ICore {
        
        /// <summary>
        /// Static so that other classes such as SyroTiaWindow can reach the shell; it stays unset
        /// until Init runs.
        /// </summary>
        public static IShellManager ShellManager = null!;

        private bool _init = false;

        /// <summary>
        /// A key that matches no branch returns NotSupport rather than throwing. The data argument
        /// is not read by any branch here.
        /// </summary>
        public CoreOpResult Call(string key, object data) {
            if (key == CoreMethodKeys.GetAuthUserInfo) {
                var authService = ShellManager.Get<IAuthService>();
                var userAuth = authService.UserAuth;
                // Data is null when no user is logged in; otherwise it is the auth object
                // serialised to JSON.
                string? json = userAuth == null ? null : LitJson.JsonMapper.ToJson(userAuth);
                return new CoreOpResult() {
                    State = CoreOpState.Success,
                    Data = json,
                };
            }
            else if (key == CoreMethodKeys.CallAuthLogin) {
                var authService = ShellManager.Get<IAuthService>();
                authService.Start();
                return new CoreOpResult() {
                    State = CoreOpState.Success,
                };
            }
            else if (key == CoreMethodKeys.GetLicenseChannel) {
                var licenseManager = ShellManager.Get<LicenseManager>();
                return new CoreOpResult() {
                    State = CoreOpState.Success,
                    Data = licenseManager.ChannelName,
                };
            }
            
            return new CoreOpResult() {
                State = CoreOpState.NotSupport,
            };
        }

        public bool Init(IShellManager manager, SemVersion shellVersion) {
            // Repeat calls return true without replacing the stored manager or initialising again.
            if (_init) {
                return true;
            }
            
            _init = true;
            ShellManager = manager;

            ResourceData.Init();
            SyroTia.Init(manager);
            return true;
        }

        public void Unload() {
        }

        public IWindowDrawer OpenMainWindow(EditorWindow window) {
            return new SyroTiaWindow(window);
        }
    }
}
