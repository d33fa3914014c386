/*
 * Compares Unity-style version strings by their major and minor numbers only, where "*" in either
 * part matches anything. Parse splits the text on dots, keeps the first two parts and the raw
 * text, and GreaterEq compares major first, going on to minor only on a tie.
 */
using System;
using UnityEngine;

namespace Zalvenia.Teltatix.Data
{
    internal class CompatVersion
    {
        /// <summary>
        /// Only Less is zero, so GreaterEq treats every other result as true, a wildcard match
        /// included.
        /// </summary>
        private enum CompareResult
        {
            Less = 0,
            Eq = 1,
            GreaterEq = 2,
            Greater = 3,
        }

        private struct VersionPart
        {
            private int _value;
            public bool Wildcard { get; private set; }

            /// <summary>
            /// A part that is not "*" and does not parse as an int, such as "3f1", counts as 0.
            /// </summary>
            public void Set(string v)
            {
                Wildcard = v == "*";
                _value = 0;
                if (!Wildcard) int.TryParse(v, out _value);
            }

            public CompareResult Compare(VersionPart other)
            {
                // A wildcard on either side satisfies the test in both directions.
                if (Wildcard || other.Wildcard) return CompareResult.GreaterEq;
                if (_value > other._value) return CompareResult.Greater;
                if (_value == other._value) return CompareResult.Eq;
                return CompareResult.Less;
            }
        }

        public static readonly CompatVersion UnityVersion = Parse(Application.unityVersion);
        public static readonly CompatVersion NullVersion = new CompatVersion("0.0", "0", "0");
        private readonly string _raw;
        private VersionPart _major;
        private VersionPart _minor;

        private CompatVersion(string raw, string major, string minor)
        {
            _raw = raw;
            _major.Set(major);
            _minor.Set(minor);
        }

        public static CompatVersion Parse(string v)
        {
            // Null or empty text gives 0.0, which is not a wildcard.
            if (string.IsNullOrEmpty(v)) return NullVersion;
            var parts = v.Trim().Split('.');
            var major = parts[0];
            // A lone number means any minor, so "2020" becomes 2020.*. Later parts are dropped, as
            // with "33f1" in "2019.3.33f1".
            var minor = parts.Length > 1 ? parts[1] : "*";
            return new CompatVersion(v, major, minor);
        }

        public bool GreaterEq(CompatVersion other)
        {
            var r = _major.Compare(other._major);
            // Example: 2020.1 against 2020.3 ties on major, then minor gives Less, so the result
            // is false.
            if (r == CompareResult.Eq) r = _minor.Compare(other._minor);
            return (int) r > 0;
        }

        /// <summary>
        /// Only the major part is checked. "*" on its own parses with both parts wild.
        /// </summary>
        public bool FullWildcard => _major.Wildcard;

        public override string ToString()
        {
            return _raw;
        }
    }
}
