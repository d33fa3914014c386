using System;
using System.Collections.Generic;
using Zalvenia.LitJson;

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

        public void Init()
        {
            if (versions != null)
            {
                foreach (var v in versions) v.parent = this;
            }
        }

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
            return $"{name}@{{{string.Join<ZalveniaPluginVersion>(",", versions)}}}";
        }

        /// <summary>
        /// Falls back to the first listed version when no version matches the saved recommend
        /// label. That fallback needs versions to be non-empty.
        /// </summary>
        public ZalveniaPluginVersion Recommend => FindVersion(PluginPrefs.RecommendVersionLabel) ?? versions[0];

        /// <summary>
        /// Only an approval state of accepted counts as available.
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

        public string DisplayName => parent.displayName;

        [JsonIgnore]
        private Dictionary<string, CompatVersionRange[]> _parsedTools;

        private bool _triedParsedTools;

        /// <summary>
        /// Parsed lazily, only once. An empty tools string stays null, even on later calls.
        /// </summary>
        public Dictionary<string, CompatVersionRange[]> Tools
        {
            get
            {
                if (_triedParsedTools) return _parsedTools;
                _triedParsedTools = true;
                if (string.IsNullOrEmpty(tools)) return _parsedTools;
                _parsedTools = new Dictionary<string, CompatVersionRange[]>();
                // The format is "name:from~to|from~to;name2:...". For example, "A:2019.3~*" maps A
                // to one range, [2019.3 - *].
                var tokens = tools.Split(';');
                var arr = new List<CompatVersionRange>();
                foreach (var token in tokens)
                {
                    arr.Clear();
                    // The last ':' splits the name from its ranges. A token with no ':', or with
                    // nothing after it, is skipped.
                    var kridx = token.LastIndexOf(':');
                    if (kridx == -1 || kridx == token.Length - 1) continue;
                    var name = token.Substring(0, kridx).Trim();
                    var versions = token.Substring(kridx + 1).Split('|');
                    foreach (var version in versions)
                    {
                        var tokenIdx = version.IndexOf('~');
                        // A range with no '~', or an empty upper bound, is skipped. An empty lower
                        // bound parses as 0.0.
                        if (tokenIdx == -1 || tokenIdx == version.Length - 1) continue;
                        var from = version.Substring(0, tokenIdx);
                        var to = version.Substring(tokenIdx + 1);
                        var range = new CompatVersionRange(from, to);
                        arr.Add(range);
                    }

                    // Add throws if the same tool name appears twice.
                    _parsedTools.Add(name, arr.ToArray());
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
