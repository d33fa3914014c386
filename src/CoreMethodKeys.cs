/*
 * Holds the string keys that Core.Call compares against to pick an operation. A key not listed
 * here gets a NotSupport result.
 */
namespace Zalvenia.Teltatix {
    public static class CoreMethodKeys {
        public static string GetAuthUserInfo = "Core.GetAuthUserInfo";
        public static string GetLicenseChannel = "Core.GetLicenseChannel";
        public static string CallAuthLogin = "Core.CallAuthLogin";
    }
}
