/*
 * Holds an inclusive range between two parsed versions and tests whether a version lies inside it,
 * by default the running editor's version. A "*" at either end leaves that side open.
 */
using UnityEngine;

namespace Zalvenia.Teltatix.Data
{
    internal class CompatVersionRange
    {
        private readonly CompatVersion _from;
        private readonly CompatVersion _to;

        public CompatVersionRange(string from, string to)
        {
            _from = CompatVersion.Parse(from);
            _to = CompatVersion.Parse(to);
        }

        public CompatVersionRange(CompatVersion from, CompatVersion to)
        {
            _from = from;
            _to = to;
        }

        /// <summary>
        /// True when both ends are "*", e.g. the range built for an empty unity field.
        /// </summary>
        public bool FullWildcard => _from.FullWildcard && _to.FullWildcard;

        public bool CompatibleWithUnityVersion()
        {
            return Contains(CompatVersion.UnityVersion);
        }

        /// <summary>
        /// Example: with from 2019.3 and to 2020.3, Unity 2019.4 passes both tests (minor 4 &gt; 3,
        /// then major 2020 &gt; 2019), while 2020.4 fails the upper one.
        /// </summary>
        public bool Contains(CompatVersion v)
        {
            return v.GreaterEq(_from) && _to.GreaterEq(v);
        }

        public override string ToString()
        {
            return $"[{_from} - {_to}]";
        }

        public static void Test()
        {
            var cv = CompatVersion.Parse("2019.3.33f1");
            var range1 = new CompatVersionRange("*", "2020.3");
            var range2 = new CompatVersionRange("2020.3", "*");
            var range3 = new CompatVersionRange("2019.3", "2020.3");
            var range4 = new CompatVersionRange("2019.*", "2019.*");
            var range5 = new CompatVersionRange("*", "*");
        }
    }
}
