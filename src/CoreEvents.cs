/*
 * Holds the string names of the events the core raises when auth or license state changes.
 */
namespace Zalvenia.Teltatix {
    public static class CoreEvents {
        public static string OnAuthUpdate = "Core.OnAuthUpdate";
        public static string OnLicenseUpdate = "Core.OnLicenseUpdate";
    }
}
