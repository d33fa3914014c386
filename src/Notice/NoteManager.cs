using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LitJson;
using Zalvenia.Teltatix.Manager;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Notice
{
    interface INoticeView
    {
        void NoticeShow(WsToolNotice notice, Action<WsToolNotice> onClose);
        void NoticeClose();
    }

    interface INoticeBoard
    {
        void Show(WsToolNotice notice);
        void Close();
    }

    /// <summary>
    /// Base of the messages sent to the notice service.
    /// </summary>
    [Serializable]
    class WsProto
    {
    }

    /// <summary>
    /// Loads the notices of the installed tools after each plugin list update, gives each to its
    /// plugin, and shows the newest valid one not yet used on the scene view.
    /// </summary>
    class NoteManager
    {
        private const string UsedKey = "teltatix.used_notices";
        private INoticeBoard _board;
        private WsToolNotice _shown;

        public void Start()
        {
            SyroTia.PluginManager.OnPluginListUpdate += () => this.StartCoroutine(LoadNotices());
        }

        private IEnumerator LoadNotices()
        {
            var info = new WsClientInfo
            {
                platform = "unity",
                list = SyroTia.PluginManager.GetInstalledTools(),
                unity = new WsUnityInfo {version = Application.unityVersion, projectId = Application.identifier},
            };
            var req = SyroTia.RequestManager.Post(SyroTia.GetAPI("notice_list"), JsonMapper.ToJson(info));
            yield return req.Wait();
            if (req.IsError) yield break;
            foreach (var notice in req.Json<WsNoteList>()?.list ?? new WsToolNotice[0])
            {
                notice.PublishTime = ParseTime(notice.publish_time);
                notice.ExpiresTime = ParseTime(notice.expires_time);
                var plugin = SyroTia.PluginManager.FindPlugin(notice.tool_name);
                if (plugin != null && notice.Validate()) plugin.AddNotice(notice);
            }

            ShowNext();
        }

        private static DateTime ParseTime(string time)
        {
            DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result);
            return result;
        }

        private static HashSet<string> UsedIds =>
            new HashSet<string>(EditorPrefs.GetString(UsedKey).Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// The notice is not shown again. The next one is shown on the next tick, after the board
        /// that reported the close has closed.
        /// </summary>
        public void MarkAsUsed(WsToolNotice notice)
        {
            var used = UsedIds;
            used.Add(notice.id.ToString());
            EditorPrefs.SetString(UsedKey, string.Join(",", used));
            _shown = null;
            SyroTia.UnityThreadRunner.Run(ShowNext);
        }

        private void ShowNext()
        {
            var used = UsedIds;
            var next = SyroTia.PluginManager.Plugins.SelectMany(p => p.Notices)
                .Where(n => n.Validate() && !used.Contains(n.id.ToString()))
                .OrderByDescending(n => n.id).FirstOrDefault();
            if (next?.id == _shown?.id) return;
            if (_board == null) _board = new SceneViewNoticeBoard();
            _board.Close();
            _shown = next;
            if (next != null) _board.Show(next);
        }
    }
}
