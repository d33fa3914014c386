using System;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class ZalveniaPluginBadge
    {
        public BadgeType type;
        public string value;
        public string title;
    }
}
