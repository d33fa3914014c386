/*
 * Lazily created singleton whose dev-mode flag and server URL are read straight from
 * PluginPrefs.InstallData on each access; the nested serializable types describe a server response
 * holding a list of host and port addresses, each with a cluster tag.
 */
using System;
using System.Collections.Generic;
using Zalvenia.Teltatix.Manager;
using UnityEngine;

namespace Zalvenia.Teltatix
{
    public class DevUserEnv : IUserEnv
    {
        private static DevUserEnv _instance;

        public static DevUserEnv Instance => _instance ?? (_instance = new DevUserEnv());

        public static bool Enable => PluginPrefs.InstallData.IsDevMode;

        public string ServerURL => PluginPrefs.InstallData.serverUrl;

        [Serializable]
        public class Tag
        {
            public string cluster;
        }

        [Serializable]
        public class Address
        {
            public string host;
            public int port;
            public Tag tags;
        }

        [Serializable]
        private class ConsulServerInfoResp : ServerMsg
        {
            public List<Address> list;
        }
    }
}
