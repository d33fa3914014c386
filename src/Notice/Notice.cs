/*
 * Serializable records for tool notices, notice lists and the client's installed-tool report;
 * WsToolNotice also looks up its plugin's display name, marks itself used through NoteManager and
 * checks its time window.
 */
using System;
using Zalvenia.Teltatix.Data;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Notice
{
    [System.Serializable]
    class WsToolNotice
    {
        public int id;
        public string tool_name;
        public string title;
        public string content;
        public string publish_time;
        public string expires_time;
        public int type_id;
        public int mode_id;
        public string publish_user;

        /// <summary>
        /// Not filled from publish_time or expires_time here; if both stay at their default,
        /// Validate is false, since no time is earlier than DateTime.MinValue.
        /// </summary>
        public DateTime PublishTime;
        public DateTime ExpiresTime;

        public bool isShowDetail;

        public string DisplayName
        {
            get
            {
                var plugin = SyroTia.PluginManager.FindPlugin(tool_name);
                // Empty when no plugin matches tool_name.
                return plugin != null ? plugin.DisplayName : string.Empty;
            }
        }

        public void MarkAsUsed()
        {
            SyroTia.NoteManager.MarkAsUsed(this);
        }

        public bool Validate()
        {
            var dt = DateTime.Now;
            return PublishTime < dt && dt < ExpiresTime;
        }
    }
    [System.Serializable]
    class WsNoteList
    {
        public WsToolNotice[] list;
    }
    [System.Serializable]
    class WsInstalledTool
    {
        public string name;
        public string version;
    }
    [System.Serializable]
    class WsUnityInfo
    {
        public string version;
        public string projectId;
    }
    [System.Serializable]
    class WsClientInfo : WsProto
    {
        public string platform;
        public WsInstalledTool[] list;
        public WsUnityInfo unity;
    }
}
