/*
 * Supplies the online user environment as a lazily created single instance. Its server URL is the
 * SyroTia server address with "/v2" appended.
 */
namespace Zalvenia.Teltatix {
    public class OnlineUserEnv : IUserEnv {
        private static OnlineUserEnv _instance;

        public static OnlineUserEnv Instance {
            get => _instance ??= new OnlineUserEnv();
        }

        public string ServerURL {
            get {
                return $"{SyroTia.SERVER_URL}/v2";
            }
        }
    }
}
