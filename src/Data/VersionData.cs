/*
 * Models a plugin and its versions as read from JSON, with a link from each version back to its
 * plugin that Init sets. Versions are grouped by tag, and GetMoreVersion fetches further pages for
 * one tag from the server. Each fetched page is inserted into the cached group and appended to the
 * flat versions array. Each version parses its Unity range and its tool ranges from text on first
 * use and caches the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Zalvenia.Teltatix.Manager;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class ZalveniaPluginInfo
    {
        public string name;
        public string displayName;
        public string logo;
        public string description;
        public string developer;
        public string approvalState;
        public string type;
        public bool top;
        public string top_date;
        public ZalveniaPluginTag[] tags;
        public int downloads;
        public ZalveniaPluginVersion[] versions;
        public string contactUrl;

        /// <summary>
        /// Versions asked for at a time, in the list and in each further page.
        /// </summary>
        public const int PageLimit = 3;

        /// <summary>
        /// Built on the first read of Grouping and never rebuilt, so later pages must be added to
        /// it directly.
        /// </summary>
        private List<ZalveniaPluginVersionGroup> _grouping;

        public void Init()
        {
            // Must run after deserialization, because a version's DisplayName reads parent.
            if (versions != null)
            {
                foreach (var v in versions) v.parent = this;
            }
        }

        /// <summary>
        /// Matches the exact string. The first version in array order wins, and null comes back
        /// when none matches or the array is missing.
        /// </summary>
        public ZalveniaPluginVersion FindVersion(string ver)
        {
            if (versions == null) return null;
            foreach (var v in versions)
                if (v.version == ver)
                    return v;
            return null;
        }

        public override string ToString()
        {
            // Example: name "pkg" with one version "1.0" for unity "2019.3~2020.3" gives
            // "pkg@{1.0, 2019.3~2020.3}"; the doubled braces are literal ones.
            return $"{name}@{{{string.Join<ZalveniaPluginVersion>(",", versions ?? new ZalveniaPluginVersion[0])}}}";
        }

        /// <summary>
        /// Uses the version named by the saved label if the plugin has it, otherwise the first in
        /// the array.
        /// </summary>
        public ZalveniaPluginVersion Recommend => FindVersion(PluginPrefs.RecommendVersionLabel) ?? versions[0];

        public bool HasAttention => top;

        public ZalveniaPluginState State
        {
            get
            {
                switch (approvalState)
                {
                    case ApprovalState.ACCEPTED:
                        return ZalveniaPluginState.Normal;
                    case ApprovalState.REJECTED:
                        return ZalveniaPluginState.Rejected;
                    default:
                        return ZalveniaPluginState.Waiting;
                }
            }
        }

        public string StateDescription => State == ZalveniaPluginState.Rejected ? "Rejected" : "Waiting for approval";

        /// <summary>
        /// One group per tag in the order the tags first appear, built once and kept, so pages
        /// loaded later stay in it. The server lists versions newest first; a group holds them
        /// oldest first.
        /// </summary>
        public List<ZalveniaPluginVersionGroup> Grouping
        {
            get
            {
                if (_grouping != null) return _grouping;
                _grouping = new List<ZalveniaPluginVersionGroup>();
                foreach (var v in versions ?? new ZalveniaPluginVersion[0])
                {
                    // Groups by exact tag string, so all versions with a null tag share one group.
                    var group = _grouping.Find(g => g.Tag == v.tag);
                    if (group == null)
                    {
                        // A tag missing from tags gives no badges and a Total of 0, which makes
                        // IsLastPage true at once.
                        var tag = tags?.FirstOrDefault(t => t.name == v.tag);
                        group = new ZalveniaPluginVersionGroup
                        {
                            Tag = v.tag,
                            Badges = tag?.badges ?? new ZalveniaPluginBadge[0],
                            Total = tag?.total ?? 0,
                        };
                        _grouping.Add(group);
                    }

                    // Inserting at the front reverses the server order: versions 3.0, 2.0, 1.0 of
                    // one tag end up as 1.0, 2.0, 3.0.
                    group.Versions.Insert(0, v);
                }

                return _grouping;
            }
        }

        /// <summary>
        /// Body of the version_list request, serialized by LitJson under these field names.
        /// </summary>
        [Serializable]
        private class VersionListParams
        {
            public string name;
            public string tag;
            public int offset;
            public int pageLimit;
        }

        [Serializable]
        private class VersionPage
        {
            public ZalveniaPluginVersion[] list;
        }

        /// <summary>
        /// Loads the next page of older versions of the tag. Does nothing while a page loads or
        /// after the last page.
        /// </summary>
        public void GetMoreVersion(string tag)
        {
            var group = Grouping.Find(g => g.Tag == tag);
            // An unknown tag also returns without doing anything.
            if (group == null || group.IsLoading || group.IsLastPage) return;
            // Set before the request starts, so a second call during the load returns early. The
            // Final callback clears it.
            group.IsLoading = true;
            Promise.Wrap(GetMoreVersionImpl(group)).Final(() => group.IsLoading = false).StartPromise(this);
        }

        private IEnumerator GetMoreVersionImpl(ZalveniaPluginVersionGroup group)
        {
            // offset is the count already held. With 3 loaded and PageLimit 3, the request asks
            // for the next 3.
            var body = JsonMapper.ToJson(new VersionListParams
            {
                name = name, tag = group.Tag, offset = group.Versions.Count, pageLimit = PageLimit,
            });
            var reqPromise = SyroTia.RequestManager.PostWithToken(SyroTia.GetAPI("version_list"), body);
            yield return reqPromise;
            var req = reqPromise.Value;
            // On error nothing is changed, and the group stays as it was.
            if (req.IsError) yield break;
            var page = req.Json<VersionPage>();
            // The page comes newest first, like the first list, so putting each entry at the front
            // keeps the group oldest first. For example, a group of 4, 5, 6 plus a page of 3, 2, 1
            // becomes 1 through 6.
            foreach (var v in page.list)
            {
                v.parent = this;
                group.Versions.Insert(0, v);
            }

            // Appended so FindVersion and Recommend see the new versions. Grouping is cached and
            // is not rebuilt from this array.
            versions = versions.Concat(page.list).ToArray();
        }

        /// <summary>
        /// Only accepted plugins are available; waiting and rejected ones are not.
        /// </summary>
        public bool Available
        {
            get
            {
                switch (approvalState)
                {
                    case ApprovalState.ACCEPTED:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }

    [Serializable]
    internal class ZalveniaPluginVersion
    {
        public ZalveniaPluginInfo parent; //The parent data(Easy to use), not from Json Data

        public string version;
        public string unity;
        public string changelog;
        public string file_name;
        public string changelog_ch;
        public string url;
        public string requirement;
        public string hash;
        public bool enable;
        public bool recommended;
        public string _package;
        public string tools;

        public string name;
        public string tag;
        public PermissionVisibility visibility;

        /// <summary>
        /// Needs parent, which is set by Init or by a page load.
        /// </summary>
        public string DisplayName => parent.displayName;

        private CompatVersionRange _compatVersionRange;

        /// <summary>
        /// Read from unity as "from~to"; empty means any version, and a lone version is both ends.
        /// </summary>
        public CompatVersionRange CompatVersionRange
        {
            get
            {
                if (_compatVersionRange != null) return _compatVersionRange;
                // An editor matches a lone "2020.3" whenever its major and minor are 2020.3, since
                // the patch part is ignored.
                var ends = (string.IsNullOrEmpty(unity) ? "*~*" : unity).Split('~');
                return _compatVersionRange = new CompatVersionRange(ends[0], ends.Length > 1 ? ends[1] : ends[0]);
            }
        }

        /// <summary>
        /// True when the running editor's Unity version is in the version's range.
        /// </summary>
        public bool Available => CompatVersionRange.CompatibleWithUnityVersion();

        public LoadStatusHandler<ZalveniaPluginPackageData> LoadPackageData(bool reload = false)
        {
            // The loader is looked up by this version's own name, and reload is passed through.
            return SyroTia.PackageDataManager.GetPackageDataLoader(name, this).LoadPackageData(reload);
        }

        /// <summary>
        /// Null until LoadPackageData has finished.
        /// </summary>
        public ZalveniaPluginPackageData PackageData => SyroTia.PackageDataManager.GetPackageData(name, this);

        private Dictionary<string, CompatVersionRange[]> _parsedTools;

        private bool _triedParsedTools;

        public Dictionary<string, CompatVersionRange[]> Tools
        {
            get
            {
                // Parsing runs at most once. Empty tools text leaves the result null on this and
                // every later read.
                if (_triedParsedTools) return _parsedTools;
                _triedParsedTools = true;
                if (string.IsNullOrEmpty(tools)) return _parsedTools;
                _parsedTools = new Dictionary<string, CompatVersionRange[]>();
                // Entries are split on ';' and each has the form "name:from~to|from~to". For
                // example, "a:2019.1~2019.4|2020.1~*" maps "a" to two ranges.
                var tokens = tools.Split(';');
                var ranges = new List<CompatVersionRange>();
                foreach (var token in tokens)
                {
                    ranges.Clear();
                    // The last colon separates the name from the ranges, so a name may itself
                    // contain colons. An entry with no colon, or with nothing after it, is
                    // skipped.
                    var colonIdx = token.LastIndexOf(':');
                    if (colonIdx == -1 || colonIdx == token.Length - 1) continue;
                    var name = token.Substring(0, colonIdx).Trim();
                    var rangeTexts = token.Substring(colonIdx + 1).Split('|');
                    foreach (var rangeText in rangeTexts)
                    {
                        var tildeIdx = rangeText.IndexOf('~');
                        // A range with no tilde, or with nothing after it, is dropped. An empty
                        // start is kept and parses as 0.0.
                        if (tildeIdx == -1 || tildeIdx == rangeText.Length - 1) continue;
                        var from = rangeText.Substring(0, tildeIdx);
                        var to = rangeText.Substring(tildeIdx + 1);
                        var range = new CompatVersionRange(from, to);
                        ranges.Add(range);
                    }

                    // ToArray copies the list, so clearing the shared list for the next entry does
                    // not touch this one. A name seen twice makes Add throw.
                    _parsedTools.Add(name, ranges.ToArray());
                }

                return _parsedTools;
            }
        }

        public override string ToString()
        {
            return $"{version}, {unity}";
        }
    }
}

namespace Zalvenia.Teltatix.Data
{
    /// <summary>
    /// The versions of one tag, oldest first, as far as they are loaded.
    /// </summary>
    internal class ZalveniaPluginVersionGroup
    {
        public string Tag;
        public ZalveniaPluginBadge[] Badges;
        public readonly List<ZalveniaPluginVersion> Versions = new List<ZalveniaPluginVersion>();

        /// <summary>
        /// How many versions of the tag the server has.
        /// </summary>
        public int Total;

        /// <summary>
        /// Set by GetMoreVersion while a page request is running.
        /// </summary>
        public bool IsLoading;
        /// <summary>
        /// Example: with Total 7 and 3 loaded, pages of 3 bring the count to 6 and then 7, where
        /// this becomes true.
        /// </summary>
        public bool IsLastPage => Versions.Count >= Total;
    }
}
