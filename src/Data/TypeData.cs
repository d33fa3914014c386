/*
 * Groups the string codes used in the plugin type and approval state fields.
 */
namespace Zalvenia.Teltatix.Data
{
    internal class TypeData
    {
        public const string NONE = "none";
        public const string WEBSITE = "1";
        public const string SETTING = "2";
        public const string BUILD = "3";
        public const string RESOURCE = "4";
        public const string TOOL = "5";
    }

    /// <summary>
    /// ZalveniaPluginInfo maps accepted and rejected directly; any other value, "wait" included,
    /// reads as waiting.
    /// </summary>
    internal class ApprovalState
    {
        public const string WAIT = "wait";
        public const string ACCEPTED = "accepted";
        public const string REJECTED = "rejected";
    }
}
