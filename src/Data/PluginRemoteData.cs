/*
 * Holds a list of plugin infos. Init must run after the list is filled so each version gets its
 * parent link; a missing list is skipped.
 */
using System;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class PluginRemoteData
    {
        public ZalveniaPluginInfo[] list;

        public void Init()
        {
            if (list == null) return;
            foreach (var i in list)
            {
                i.Init();
            }
        }
    }
}
