/*
 * Unit tests pin down the rules the package jobs depend on: version ranges and ordering,
 * package.json parsing, version grouping, auth expiry, the coroutine promise runner, query
 * rewriting, install path mapping, zip extraction and link splitting. Most tests call public
 * members directly. The rest reach private methods and fields by reflection, so renaming those
 * members breaks the tests at run time rather than at compile time. Both installer tests call
 * World.Start first, so the shared project folder is the current directory before any path is
 * resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;
using Zalvenia.Teltatix;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tasks;

namespace Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Covers wildcards and partial versions. The test expects '*' on either bound to leave
        /// that side open, and a bare major or 'major.*' to cover every minor of that year. A null
        /// string parses as 0.0, and an empty unity field gives a full-wildcard range.
        /// </summary>
        [Fact]
        public void CompatVersionRangesHonourWildcardsAndMissingMinor()
        {
            // 2019.3.33f1 carries a patch and build suffix, yet 2019.3 as a lower bound is
            // expected to include it.
            var v2019 = CompatVersion.Parse("2019.3.33f1");
            Assert.True(new CompatVersionRange("2019.3", "2020.3").Contains(v2019));
            Assert.True(new CompatVersionRange("*", "2020.3").Contains(v2019));
            Assert.False(new CompatVersionRange("2020.3", "*").Contains(v2019));
            Assert.False(new CompatVersionRange("2017.1", "2018.4").Contains(v2019));
            // A lone major matches every minor of that year.
            Assert.True(new CompatVersionRange("2019", "2019").Contains(v2019));
            Assert.True(new CompatVersionRange("2019.*", "2019.*").Contains(v2019));
            // FullWildcard is expected only when both bounds are '*'; an open upper bound alone is
            // not enough.
            Assert.True(new CompatVersionRange("*", "*").FullWildcard);
            Assert.False(new CompatVersionRange("2019.1", "*").FullWildcard);
            Assert.Equal("0.0", CompatVersion.Parse(null).ToString());
            // The unity field holds both bounds split by '~'; a range ending at 2018.4 is expected
            // to report the version as not Available.
            Assert.False(new ZalveniaPluginVersion {unity = "2017.1~2018.4"}.Available);
            Assert.True(new ZalveniaPluginVersion {unity = ""}.CompatVersionRange.FullWildcard);
        }

        [Fact]
        public void VersionsCompareAcrossSystemAndSemanticVersions()
        {
            // Parts compare as numbers, so 1.2.0 sorts before 1.10.0, where plain string order
            // would put it after.
            Assert.True(Utils.CompareVersion("1.2.0", "1.10.0") < 0);
            // Pre-release labels order among themselves, with preview after alpha. A pre-release
            // sorts below its own release but above any lower release.
            Assert.True(Utils.CompareVersion("2.0.0-preview", "2.0.0-alpha") > 0);
            Assert.True(Utils.CompareVersion("1.4.0", "2.0.0-preview") < 0);
            Assert.True(Utils.CompareVersion("2.0.0-preview", "1.4.0") > 0);
            Assert.True(Utils.CompareVersion("2.0.0-preview", "2.0.0") < 0);
            // An unparsable input compares as equal (0) instead of throwing.
            Assert.Equal(0, Utils.CompareVersion("not a version", "1.0.0"));
        }

        [Fact]
        public void PackageJsonReadsUpmAndTeltatixParts()
        {
            // One package.json carries both the standard fields and a teltatix block, and the
            // asserts check that each part lands in its own member.
            var data = ZalveniaPluginPackageData.FromJson(@"{
                ""name"": ""com.a.b"", ""version"": ""1.2.0"", ""displayName"": ""B"", ""unity"": ""2019.4"",
                ""publishedDate"": ""2026-07-01"", ""links"": [{""label"": ""Docs"", ""url"": ""docs.a.com""}],
                ""dependencies"": {""com.unity.x"": ""1.0.0""},
                ""scripts"": {""postinstall"": ""A.B.Setup"", ""preuninstall"": ""A.B.Clean""},
                ""teltatix"": {""installLocation"": ""base"", ""install"": [{""path"": ""./Editor"", ""to"": ""./Editor/B""}],
                    ""dependencies"": {""com.a.core"": ""1.3.0""}, ""notNeedCheckDependency"": true}}");
            Assert.Equal("com.unity.x", data.UpmDependencies.Single().name);
            // Dependencies includes the entry from the teltatix block, while UpmDependencies holds
            // the top-level map, here its single entry.
            Assert.Equal("1.3.0", data.Dependencies.Single(d => d.name == "com.a.core").version);
            Assert.Equal(("A.B.Setup", "A.B.Clean"), (data.scripts.postinstall, data.scripts.preuninstall));
            Assert.Equal("./Editor/B", data.teltatix.install.Single().to);
            Assert.Equal("base", data.teltatix.installLocation);
            Assert.Equal("2026-07-01", data.PublishedDate);
            Assert.Equal("docs.a.com", data.links.Single().url);
            Assert.True(data.IsTeltatixPackage && data.IsNotNeedCheckDependency);

            // A file without a teltatix block reads as a plain package: both flags are false, and
            // Dependencies is an empty list rather than null, since Assert.Empty would throw on
            // null.
            var plain = ZalveniaPluginPackageData.FromJson(@"{""name"": ""com.unity.x"", ""version"": ""1.0.0""}");
            Assert.False(plain.IsTeltatixPackage || plain.IsNotNeedCheckDependency);
            Assert.Empty(plain.Dependencies);
            plain.AddBeDependencies(data);
            // Adding the same dependent twice leaves a single entry, so AddBeDependencies skips
            // one already recorded.
            plain.AddBeDependencies(data);
            Assert.Equal("com.a.b", plain.BeDependencies.Single().name);
        }

        [Fact]
        public void VersionsGroupByTagOldestFirstWithPaging()
        {
            // Release holds 1.4.0 and 1.3.0 in that order, and the grouping is expected to return
            // them as 1.3.0 then 1.4.0.
            var info = new ZalveniaPluginInfo
            {
                tags = new[]
                {
                    new ZalveniaPluginTag {name = "release", total = 5, badges = new[] {new ZalveniaPluginBadge {title = "Stable"}}},
                    new ZalveniaPluginTag {name = "preview", total = 1},
                },
                versions = new[]
                {
                    new ZalveniaPluginVersion {version = "1.4.0", tag = "release"},
                    new ZalveniaPluginVersion {version = "2.0.0", tag = "preview"},
                    new ZalveniaPluginVersion {version = "1.3.0", tag = "release"},
                },
            };
            var release = info.Grouping.Single(g => g.Tag == "release");
            Assert.Equal(new[] {"1.3.0", "1.4.0"}, release.Versions.Select(v => v.version));
            Assert.Equal("Stable", release.Badges.Single().title);
            // Release has 2 of its total of 5 loaded, so it is not the last page; preview has 1 of
            // 1, so it is.
            Assert.False(release.IsLastPage);
            Assert.True(info.Grouping.Single(g => g.Tag == "preview").IsLastPage);
            // Grouping returns the same instance on each read.
            Assert.Same(info.Grouping, info.Grouping);
        }

        [Fact]
        public void UserAuthExpiresAfterItsLifetime()
        {
            // Ago formats the local time that many seconds back in the yyyy-MM-dd HH:mm:ss form
            // used for startTime here.
            string Ago(int seconds) => DateTime.Now.AddSeconds(-seconds).ToString("yyyy-MM-dd HH:mm:ss");
            // ExpiresIn is true while the token is within its lifetime. Ten seconds into 60 is
            // valid, 120 seconds is past it, and a missing startTime counts as expired.
            Assert.True(new UserAuth {startTime = Ago(10), expires_in = 60}.ExpiresIn);
            Assert.False(new UserAuth {startTime = Ago(120), expires_in = 60}.ExpiresIn);
            Assert.False(new UserAuth {expires_in = 60}.ExpiresIn);
        }

        /// <summary>
        /// Exercises each kind of yield the promise runner handles: a nested enumerator, a
        /// Promise.Until gate and a WaitForSeconds. The log records how far it got.
        /// </summary>
        private static IEnumerator Steps(List<string> log, Func<bool> gate)
        {
            log.Add("start");
            yield return Nested(log);
            yield return Promise.Until(gate);
            log.Add("gate");
            yield return new WaitForSeconds(0.05f);
            log.Add("waited");
        }

        private static IEnumerator Nested(List<string> log)
        {
            yield return null;
            log.Add("nested");
        }

        /// <summary>
        /// Throws only after its first yield, so the exception comes out of an Update call rather
        /// than out of StartPromise.
        /// </summary>
        private static IEnumerator Fails()
        {
            yield return null;
            throw new InvalidOperationException("boom");
        }

        /// <summary>
        /// Yields an inner promise, so a failure inside it has to reach this outer promise's Catch.
        /// </summary>
        private static IEnumerator Awaits(IPromise inner)
        {
            yield return inner;
        }

        [Fact]
        public void CoroutinesRunTheirYieldsAndReportFailures()
        {
            var log = new List<string>();
            var open = false;
            var finals = 0;
            // StartPromise runs the enumerator up to its first yield at once, which is why 'start'
            // is logged before any Update.
            var promise = Promise.Wrap(Steps(log, () => open)).Final(() => finals++).StartPromise(this);
            Assert.Equal(new[] {"start"}, log);
            Promise.Update();
            Promise.Update();
            // After two ticks the nested enumerator has finished, but the closed gate still keeps
            // 'gate' from being logged.
            Assert.Equal(new[] {"start", "nested"}, log);
            open = true;
            // WaitForSeconds waits in real time, so the loop ticks until the promise is done,
            // capped at 5 seconds, rather than a fixed number of times.
            var end = DateTime.Now.AddSeconds(5);
            while (!promise.IsDone && DateTime.Now < end) Promise.Update();
            Assert.Equal(new[] {"start", "nested", "gate", "waited"}, log);
            // Final ran exactly once on success.
            Assert.Equal(1, finals);

            Exception caught = null;
            // The inner exception reaches the outer Catch in a single Update, and Final still
            // runs, raising finals to 2.
            var failing = Promise.Wrap(Awaits(Promise.Wrap(Fails()))).Catch(e => caught = e).Final(() => finals++).StartPromise(this);
            Promise.Update();
            Assert.True(failing.IsDone);
            Assert.Equal("boom", caught?.Message);
            Assert.Equal(2, finals);

            // Wrap<int> hands the enumerator a value setter. Setting Value before yield break
            // makes the result readable right after StartPromise, with no Update.
            var valued = Promise.Wrap<int>(vs => SetValue(vs)).StartPromise(this);
            Assert.Equal(7, ((IPromise<int>) valued).Value);
        }

        private static IEnumerator SetValue(IValueSetter<int> vs)
        {
            vs.Value = 7;
            yield break;
        }

        [Fact]
        public void ModifyQueryParamRebuildsTheAddress()
        {
            // ModifyQueryParam is private and static, so it is fetched by reflection.
            var modify = typeof(RequestManager).GetMethod("ModifyQueryParam", BindingFlags.NonPublic | BindingFlags.Static);
            // The rebuilt address always shows the port, 80 when none was given. It replaces the
            // existing token value and keeps the other parameters in place.
            Assert.Equal("http://h:80/api/tool_list?token=new&x=1",
                modify.Invoke(null, new object[] {"http://h/api/tool_list?token=old&x=1", "token", "new"}));
            // The fragment is dropped, and the parameter becomes the only query.
            Assert.Equal("http://h:8080/tool_list?token=t", modify.Invoke(null, new object[] {"http://h:8080/tool_list#f", "token", "t"}));
            // A valueless flag is kept as it is, and the new parameter is appended after it.
            Assert.Equal("http://h:80/a?flag&token=t", modify.Invoke(null, new object[] {"http://h/a?flag", "token", "t"}));
        }

        /// <summary>
        /// Calls a private instance method by name; a wrong name makes GetMethod return null, and
        /// the call then throws NullReferenceException.
        /// </summary>
        private static object Invoke(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void InstallLocationsAndPathsFollowThePackage()
        {
            World.Start();
            var installer = new PackageInstaller("com.a.b");
            // To builds a package.json from a teltatix fragment, runs PrepareInstall on it and
            // returns the single install target.
            string To(string teltatix) => ((TeltatixData.InstallItem[]) Invoke(installer, "PrepareInstall",
                ZalveniaPluginPackageData.FromJson($"{{\"name\":\"com.a.b\"{teltatix}}}"))).Single().to;
            // With no teltatix block, or with an unknown location, the target is the teltatix
            // root.
            Assert.Equal("${teltatix_root}", To(""));
            Assert.Equal("${teltatix_root}", To(",\"teltatix\":{\"installLocation\":\"elsewhere\"}"));
            // The padded ' base ' still maps to the base root, so the location is trimmed before
            // matching.
            Assert.Equal("${base_root}", To(",\"teltatix\":{\"installLocation\":\" base \"}"));
            // An upm location with an install list still maps to the upm root, while a list under
            // the default location keeps its own 'to' path.
            Assert.Equal("${upm_root}", To(",\"teltatix\":{\"installLocation\":\"upm\",\"install\":[{\"path\":\"./\",\"to\":\"./B\"}]}"));
            Assert.Equal("./Editor/B", To(",\"teltatix\":{\"install\":[{\"path\":\"./Editor\",\"to\":\"./Editor/B\"}]}"));

            // ConvertPath expands each root variable to a folder ending in the package name, and
            // resolves a ./ path against Assets.
            string Full(string path) => Path.GetFullPath((string) Invoke(installer, "ConvertPath", path));
            Assert.Equal(Path.GetFullPath("Assets/Plugins/QuameRel/com.a.b"), Full("${teltatix_root}"));
            Assert.Equal(Path.GetFullPath("Assets/QuameRel/com.a.b"), Full("${base_root}"));
            Assert.Equal(Path.GetFullPath("Packages/com.a.b"), Full("${upm_root}"));
            Assert.Equal(Path.GetFullPath("Assets/Editor/B"), Full("./Editor/B"));
        }

        [Fact]
        public void ZipEntriesOutsideTheTargetAreSkipped()
        {
            World.Start();
            // The archive holds a directory entry, a normal file and one entry whose name climbs
            // out of the target with ../.
            var zip = Path.GetFullPath("Library/outside.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("ok/");
                foreach (var name in new[] {"ok/a.txt", "../outside.txt"})
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
            }

            var target = Directory.CreateDirectory("Library/unpacked");
            var installer = new PackageInstaller("com.a.b");
            // Unzip reads the archive from the private _zipPath field, which is set here by
            // reflection.
            typeof(PackageInstaller).GetField("_zipPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(installer, zip);
            Invoke(installer, "Unzip", target);
            Assert.Equal("ok/a.txt", File.ReadAllText("Library/unpacked/ok/a.txt"));
            // The ../ entry would land in Library itself, and it is expected to be skipped while
            // the inside entry is written.
            Assert.False(File.Exists("Library/outside.txt"));
        }

        [Fact]
        public void SplitContentSeparatesTextAndLinks()
        {
            var pieces = new List<TextAndUrl>();
            // Text splits into pieces of plain text each followed by a link. Bare domains count as
            // links, and trailing text gets a null Url.
            Utils.SplitContent("Read docs.quamerel.com/corelib or http://a.com now", pieces);
            Assert.Equal(new[] {("Read ", "docs.quamerel.com/corelib"), (" or ", "http://a.com"), (" now", null)},
                pieces.Select(p => (p.Text, p.Url)));
            pieces.Clear();
            // Empty input adds no pieces.
            Utils.SplitContent("", pieces);
            Assert.Empty(pieces);
        }
    }
}
