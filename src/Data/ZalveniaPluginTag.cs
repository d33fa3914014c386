using System;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class ZalveniaPluginTag
    {
        public string name;
        public ZalveniaPluginBadge[] badges;
        public int total;
    }
}
