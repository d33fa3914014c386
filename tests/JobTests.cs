using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;
using Zalvenia.Teltatix;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tasks;
using Zalvenia.Teltatix.Tea;
using Zalvenia.Teltatix.View;
using UnityStandIn;
using Editor = UnityStandIn.Editor;

namespace Tests
{
    public static class ScriptProbe
    {
        /// <summary>
        /// These are static, so they keep their counts for as long as the test process runs, not
        /// just for one test.
        /// </summary>
        public static int PreUninstallRuns;
        public static int FailRuns;
        private static void PreUninstall() => PreUninstallRuns++;

        private static void Fail()
        {
            FailRuns++;
            throw new InvalidOperationException("script failed");
        }
    }

    /// <summary>Each job as a user runs it, through the Core that the example host's shell started.</summary>
    public class JobTests
    {
        private static readonly HttpClient Http = new HttpClient();
        private const string CoreLib = "com.quamerel.corelib";

        /// <summary>
        /// xUnit builds a new instance for each test, so World.Start runs again before every test.
        /// </summary>
        public JobTests() => World.Start();

        /// <summary>
        /// The shell's event record grows as tests run, so callers take a count first and compare
        /// later counts against it, never against zero.
        /// </summary>
        private static int LicenceEvents() => World.Shell.Events.Count(e => e.Name == CoreEvents.OnLicenseUpdate);
        private static List<Control> Scene() => World.Show(Editor.SceneView);

        /// <summary>What the stand-ins print while the action runs.</summary>
        private static string Output(Action run)
        {
            // Output and everything it calls share the process-wide Console.Out, so anything else
            // that prints during run also lands in this buffer.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                run();
            }
            finally
            {
                // Console.Out is put back in a finally block, so an action that throws does not
                // leave later output going to the buffer.
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private static void Uninstall(string name)
        {
            // Uninstall does nothing for an unknown plugin or one with no local copy: for null, ?.
            // gives null and ?? gives true, and for HasLocal false, the ! gives true.
            if (!World.Plugin(name)?.HasLocal ?? true) return;
            var promise = SyroTia.PluginManager.Uninstall(name).StartPromise(typeof(JobTests));
            World.Until(() => promise.IsDone);
        }

        private static void Download(string name, string version, InstallType type)
        {
            World.Plugin(name).Download(version, TaskContext.Create(type));
            // A download only counts as done once the local version matches the one requested and
            // the manager is neither busy nor loading, so dependency work queued by the install
            // has finished too.
            World.Until(() => World.Plugin(name).LocalVersion == version && !SyroTia.PluginManager.IsBusy && !SyroTia.PluginManager.IsLoading);
        }

        [Fact]
        public void StartRegistersTheServicesAndAnswersCalls()
        {
            // Logging out first makes the user info call answer successfully with null data.
            SyroTia.AuthService.Logout();
            Assert.Equal(CoreOpState.Success, World.Core.Call(CoreMethodKeys.GetAuthUserInfo, null).State);
            Assert.Null(World.Core.Call(CoreMethodKeys.GetAuthUserInfo, null).Data);
            // The licence channel is only read after at least one licence update event has been
            // raised.
            World.Until(() => LicenceEvents() > 0);
            var channel = World.Core.Call(CoreMethodKeys.GetLicenseChannel, null);
            Assert.Equal((CoreOpState.Success, (object) "common"), (channel.State, channel.Data));
            // A method key the Core does not know gives NotSupport, not a failure.
            Assert.Equal(CoreOpState.NotSupport, World.Core.Call("Core.Nope", null).State);
            Assert.Equal(World.ServerUrl + "/x", World.Shell.Get<IAPIManager>().GetAPI("x"));
            Assert.Same(SyroTia.AuthService, World.Shell.Get<IAuthService>());
            Assert.Same(SyroTia.LicenseManager, World.Shell.Get<LicenseManager>());
            Assert.Same(SyroTia.PluginManager, World.Shell.Get<IPluginManager>());
            Assert.Same(TeaManager.Instance, World.Shell.Get<ITeaManager>());
        }

        [Fact]
        public void SavedLicenceIsLookedUpAndRefusedToCommon()
        {
            var before = LicenceEvents();
            // A saved value of "older" is written first, so the typed licence has to replace it.
            SyroTia.LicenseManager.Save("older");
            World.Click("+");
            // Pick chooses "Save License" from the menu that the "+" click opened.
            Assert.True(Editor.Pick("Save License"));
            var window = Editor.Windows.OfType<SaveLicenseWindow>().Single();
            Editor.TypedText = "team licence";
            World.Click("Save", window);
            World.Until(() => LicenceEvents() > before);
            // Running on for half a second and then finding exactly one new event shows that the
            // save raised a single licence update.
            World.Run(0.5);
            Assert.Equal(before + 1, LicenceEvents());
            Assert.Equal("team licence", File.ReadAllText("Assets/Plugins/QuameRel/teltatix.txt"));
            // The typed text is written to the file, yet the channel stays "common".
            Assert.Equal("common", SyroTia.LicenseManager.ChannelName);
        }

        [Fact]
        public void PingNamesTheInstalledPluginsButItself()
        {
            World.WritePackage("Assets/QuameRel/com.test.ping", "{\"name\":\"com.test.ping\",\"version\":\"1.0.0\",\"teltatix\":{}}");
            World.Reload();
            // SendPing is private and is called by reflection, and the ping it prints is taken
            // from the captured output.
            var output = Output(() => typeof(TeaManager).GetMethod("SendPing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(TeaManager.Instance, null));
            // The regex captures the comma-separated plugins value, which is split into names and
            // compared with the installed set as unordered lists.
            var pinged = Regex.Match(output, "teltatix_ping {\"plugins\":\"([^\"]*)\"").Groups[1].Value.Split(',');
            // The manager's own package is left out of the expected set, as it is installed but
            // must not appear in the ping.
            var installed = SyroTia.PluginManager.Plugins.Where(p => p.HasLocal && p.Name != SyroTia.PACKAGE_NAME).Select(p => p.Name);
            Assert.Equal(installed.OrderBy(n => n), pinged.OrderBy(n => n));
            Assert.Contains("com.test.ping", pinged);
        }

        [Fact]
        public void ListMergesLocalAndRemotePlugins()
        {
            World.WritePackage("Assets/QuameRel/com.test.dropped", "{\"name\":\"com.test.dropped\",\"displayName\":\"Dropped Kit\",\"version\":\"0.1.0\",\"teltatix\":{}}");
            World.Reload();
            var plugins = SyroTia.PluginManager.Plugins;
            // The manager's own package comes first in the list.
            Assert.Equal(SyroTia.PACKAGE_NAME, plugins[0].Name);
            // SkipWhile takes everything after the leading run of local plugins; finding no local
            // one in that tail shows that local plugins come first. The tail must also be in
            // ordinal order by display name.
            var remoteOnly = plugins.SkipWhile(p => p.HasLocal).ToList();
            Assert.All(remoteOnly, p => Assert.False(p.HasLocal));
            Assert.Equal(remoteOnly.Select(p => p.DisplayName).OrderBy(n => n, StringComparer.Ordinal), remoteOnly.Select(p => p.DisplayName));
            var dropped = World.Plugin("com.test.dropped");
            // A plugin that is only local is available even though it has no remote entry.
            Assert.True(dropped.Available && !dropped.HasRemote);
            var waiting = World.Plugin("com.quamerel.betatool");
            Assert.False(waiting.Available);
            // A remote plugin in the Waiting state is unavailable and is left out of the drawn
            // window.
            Assert.Equal(ZalveniaPluginState.Waiting, waiting.Remote.State);
            var shown = World.Show();
            Assert.Contains(shown, c => c.Text == "Dropped Kit");
            Assert.DoesNotContain(shown, c => c.Text == "Beta Tool");

            // Before the first load the list is empty, and the window still draws.
            var all = plugins.ToList();
            // The list is emptied to test drawing before the first load, then restored so that
            // later steps see the same plugins.
            plugins.Clear();
            var output = Output(() => World.Show());
            plugins.AddRange(all);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void LogosReplaceTheCachedIcon()
        {
            var cached = "Library/QuameRel-TELTATIX/Icon/" + CoreLib + "_icon.jpg";
            // A 4096-byte zero file stands in for a stale cached icon, so a match with the
            // server's bytes afterwards shows it was overwritten.
            File.WriteAllBytes(cached, new byte[4096]);
            var icons = new IconManager();
            var updated = false;
            // OnIconUpdate is how the test learns that the download and write have finished.
            icons.OnIconUpdate += () => updated = true;
            icons.LoadIcon(CoreLib, World.Plugin(CoreLib).Remote.logo);
            World.Until(() => updated);
            Assert.Equal(Http.GetByteArrayAsync(World.Plugin(CoreLib).Remote.logo).Result, File.ReadAllBytes(cached));
        }

        [Fact]
        public void DetailPaneShowsTheChosenVersion()
        {
            bool Shows(string text) => World.Show().Any(c => c.Text == text);
            World.Click("Pro Kit");
            // When "0.5.0" is not showing after the first click, the plugin is clicked a second
            // time so that its version list is open.
            if (!Shows("0.5.0")) World.Click("Pro Kit");
            World.Until(() => Shows("Version 1.0.0"));
            World.Click("0.5.0");
            World.Until(() => Shows("Version 0.5.0"));

            // The scenekit plugin is removed first, then a local corelib 1.1.0 is written, and the
            // pane must show the installed version.
            Uninstall("com.quamerel.scenekit");
            World.WritePackage("Assets/Plugins/QuameRel/" + CoreLib, "{\"name\":\"com.quamerel.corelib\",\"version\":\"1.1.0\",\"teltatix\":{}}");
            World.Reload();
            World.Click("Core Lib");
            World.Until(() => Shows("Version 1.1.0"));
        }

        [Fact]
        public void ShowMoreLoadsOlderVersionsUntilTheLastPage()
        {
            var info = World.Plugin(CoreLib).Remote;
            var release = info.Grouping.Single(g => g.Tag == "release");
            // The first page of the release group holds three versions and is not the last page.
            Assert.Equal(3, release.Versions.Count);
            Assert.False(release.IsLastPage);
            info.GetMoreVersion("release");
            World.Until(() => !release.IsLoading);
            // After one more page the group holds five versions in ascending order and is marked
            // as the last page, and the oldest one can now be found by FindVersion.
            Assert.Equal(new[] {"1.0.0", "1.1.0", "1.2.0", "1.3.0", "1.4.0"}, release.Versions.Select(v => v.version));
            Assert.True(release.IsLastPage);
            Assert.NotNull(info.FindVersion("1.0.0"));
        }

        [Fact]
        public void LocalPluginsAreFoundInTheThreeFolders()
        {
            // Package builds a package.json, adding an empty teltatix object only when asked for
            // one.
            string Package(string name, bool teltatix) => $"{{\"name\":\"{name}\",\"version\":\"1.0.0\"{(teltatix ? ",\"teltatix\":{}" : "")}}}";
            World.WritePackage("Assets/Plugins/QuameRel/com.test.a", Package("com.test.a", false));
            World.WritePackage("Assets/QuameRel/Tools/com.test.b", Package("com.test.b", false));
            World.WritePackage("Packages/com.test.c", Package("com.test.c", true));
            World.WritePackage("Packages/com.test.d", Package("com.test.d", false));
            var found = new List<ZalveniaPluginLocal>();
            new AssetsBasedSearcher().Search(found);
            new UnityPackagesSearcher().Search(found);
            var names = found.Select(p => p.PackageData.name).ToList();
            Assert.Contains("com.test.a", names);
            Assert.Contains("com.test.b", names);
            Assert.Contains("com.test.c", names);
            // Packages found under the Assets folders count without a teltatix key, but under
            // Packages only those that have one (c is found, d is not).
            Assert.DoesNotContain("com.test.d", names);
            // Deleting "Assets/QuameRel/Tools" removes the whole folder that package b was written
            // into.
            foreach (var dir in new[] {"Assets/Plugins/QuameRel/com.test.a", "Assets/QuameRel/Tools", "Packages/com.test.c", "Packages/com.test.d"})
                Directory.Delete(dir, true);
        }

        [Fact]
        public void InstallBringsItsDependencyAndRecordsTheNewInstall()
        {
            Uninstall("com.quamerel.scenekit");
            Uninstall(CoreLib);
            Download("com.quamerel.scenekit", "1.0.0", InstallType.Install);
            // Installing scenekit alone must also bring corelib, so the wait is for corelib's
            // local copy and an idle manager.
            World.Until(() => World.Plugin(CoreLib).HasLocal && !SyroTia.PluginManager.IsBusy && !SyroTia.PluginManager.IsLoading);
            Assert.True(File.Exists("Assets/QuameRel/com.quamerel.scenekit/Editor/SceneKit.cs"));
            // The dependency arrives as corelib 1.3.0, read from the content of the file that was
            // installed.
            Assert.Equal("// Core Lib 1.3.0\n", File.ReadAllText("Assets/Plugins/QuameRel/com.quamerel.corelib/Runtime/CoreLib.cs"));
            Assert.Contains("com.quamerel.scenekit", PluginPrefs.InstallData.newInstall);
            World.Reload();
            // After a reload corelib cannot be removed while scenekit is installed.
            Assert.False(World.Plugin(CoreLib).Removable);

            // The queued answer must be taken by InstallDependencies when the dependency is
            // unknown; the call then returns false.
            World.Answers.Enqueue("确定");
            Assert.False(SyroTia.PluginManager.InstallDependencies(TaskContext.Create(InstallType.Install),
                new List<Dependency> {new Dependency {name = "com.test.none", version = "1.0.0"}}));
            Assert.Empty(World.Answers);
        }

        [Fact]
        public void UpgradeReplacesTheFilesWithTheOtherVersion()
        {
            Uninstall("com.quamerel.scenekit");
            // Installing 1.2.0 and then updating to 1.4.0 must leave only the 1.4.0 content in the
            // file.
            Download(CoreLib, "1.2.0", InstallType.Install);
            Download(CoreLib, "1.4.0", InstallType.Update);
            Assert.Equal("// Core Lib 1.4.0\n", File.ReadAllText("Assets/Plugins/QuameRel/com.quamerel.corelib/Runtime/CoreLib.cs"));
        }

        [Fact]
        public void RemoveRunsThePreUninstallScriptAndDeletesTheFiles()
        {
            World.WritePackage("Assets/QuameRel/com.test.probe", "{\"name\":\"com.test.probe\",\"displayName\":\"Probe\",\"version\":\"1.0.0\"," +
                                                                  "\"scripts\":{\"preuninstall\":\"Tests.ScriptProbe.PreUninstall\"},\"teltatix\":{\"installLocation\":\"base\"}}");
            // A .meta file beside the folder checks that removal deletes it along with the folder.
            File.WriteAllText("Assets/QuameRel/com.test.probe.meta", "guid: 1");
            World.Reload();
            World.Click("Probe");
            // The wait is for the "Probe" text at x 350 or more, so the detail pane is showing
            // before Remove is clicked.
            World.Until(() => World.Show().Any(c => c.Text == "Probe" && c.Rect.x >= 350));
            World.Answers.Enqueue("确定");
            World.Click("Remove");
            // Removal has finished once the plugin is gone from the list.
            World.Until(() => World.Plugin("com.test.probe") == null);
            Assert.Equal(1, ScriptProbe.PreUninstallRuns);
            Assert.False(Directory.Exists("Assets/QuameRel/com.test.probe"));
            Assert.False(File.Exists("Assets/QuameRel/com.test.probe.meta"));
        }

        [Fact]
        public void ScriptFailuresAreReportedWithoutThrowing()
        {
            World.WritePackage("Assets/QuameRel/com.test.scripts", "{\"name\":\"com.test.scripts\",\"version\":\"1.0.0\"," +
                                                                    "\"scripts\":{\"postinstall\":\"Tests.NoSuchType.Run\",\"preuninstall\":\"Tests.ScriptProbe.Fail\"},\"teltatix\":{}}");
            World.Reload();
            // Run returns false for each failure rather than throwing, and the throwing script
            // still ran exactly once.
            Assert.False(ScriptsManager.Run("com.test.scripts", ScriptEvent.PostInstall));
            Assert.False(ScriptsManager.Run("com.test.scripts", ScriptEvent.PreUninstall));
            Assert.Equal(1, ScriptProbe.FailRuns);
        }

        [Fact]
        public void QueuedInstallRunsOnTheNextStart()
        {
            PluginPrefs.AddNewInstall("com.test.first");
            // The first entry is added, a tick passes and time goes by, and the second entry must
            // still reach install.json.
            Editor.Tick();
            Thread.Sleep(300);
            PluginPrefs.AddNewInstall("com.test.second");
            World.Run(0.3);
            Assert.Contains("com.test.second", File.ReadAllText("Library/QuameRel-TELTATIX/install.json"));
            // Both test entries are removed again so that they do not stay in the shared install
            // data.
            PluginPrefs.RemoveNewInstall("com.test.first");
            PluginPrefs.RemoveNewInstall("com.test.second");

            var zip = Path.GetFullPath("Library/audiotools.zip");
            // The package zip is fetched from the test server and saved into Library, to be queued
            // for installing after a restart.
            File.WriteAllBytes(zip, Http.GetByteArrayAsync(World.ServerUrl + "/zip/com.quamerel.audiotools/1.0.0").Result);
            SyroTia.PluginManager.SaveInstallAfterRestartTask("com.quamerel.audiotools", zip);
            World.Run(0.2);
            World.Answers.Enqueue("确定");
            // Calling Init again acts as the next start, and it runs the queued install and takes
            // the queued answer.
            SyroTia.PluginManager.Init();
            World.Until(() => World.Plugin("com.quamerel.audiotools").HasLocal && World.Answers.Count == 0 && !SyroTia.PluginManager.IsLoading);
            World.Run(0.2);
            Assert.True(File.Exists("Packages/com.quamerel.audiotools/Editor/AudioTools.cs"));
            // Once the install has run, the task list in install.json is empty and the package's
            // dependency has been added to Packages/manifest.json.
            Assert.Empty(JsonNode.Parse(File.ReadAllText("Library/QuameRel-TELTATIX/install.json"))["tasks"].AsArray());
            Assert.Contains("com.unity.nuget.newtonsoft-json", File.ReadAllText("Packages/manifest.json"));
        }

        private static void SignIn()
        {
            World.Core.Call(CoreMethodKeys.CallAuthLogin, null);
            // Sign-in is finished once UserAuth is set.
            World.Until(() => SyroTia.AuthService.UserAuth != null);
        }

        [Fact]
        public void SignInThroughTheCallbackAndSignOut()
        {
            var auth = SyroTia.AuthService;
            auth.Logout();
            // The port of the local callback listener is read from a private field by reflection.
            var port = (int) typeof(AuthService).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(auth);
            // Two callbacks are sent: one from a foreign origin with JSON, and one from the
            // server's origin as text/plain. Neither may sign the user in.
            foreach (var (origin, type) in new[] {("http://other.example", "application/json"), (World.ServerUrl, "text/plain")})
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/") {Content = new StringContent("{\"access_token\":\"x\"}")};
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
                request.Headers.Add("Origin", origin);
                Http.Send(request);
            }

            World.Run(0.3);
            Assert.Null(auth.UserAuth);
            SignIn();
            // A proper sign-in gives the user "dev", which shows up in the user info JSON, in an
            // auth event with data and in the window.
            Assert.Equal("dev", auth.UserAuth.name);
            Assert.Contains("\"name\":\"dev\"", (string) World.Core.Call(CoreMethodKeys.GetAuthUserInfo, null).Data);
            Assert.Contains(World.Shell.Events, e => e.Name == CoreEvents.OnAuthUpdate && e.Data != null);
            Assert.Contains(World.Show(), c => c.Text == "dev");
            auth.Logout();
            Assert.Null(World.Core.Call(CoreMethodKeys.GetAuthUserInfo, null).Data);
            // After logout the user info is null and the window offers Login again.
            Assert.Contains(World.Show(), c => c.Text == "Login");
        }

        [Fact]
        public void ExpiredOrRejectedTokensAreRenewed()
        {
            var auth = SyroTia.AuthService;
            SignIn();
            var first = auth.UserAuth.access_token;
            // The wait lasts until ExpiresIn is false, so the next post goes out with an expired
            // token and must renew it.
            World.Until(() => !auth.UserAuth.ExpiresIn);
            IPromise<Request> Post() => (IPromise<Request>) SyroTia.RequestManager.PostWithToken(SyroTia.GetAPI("tool_list"), "{}").StartPromise(this);
            var expired = Post();
            World.Until(() => expired.IsDone);
            Assert.NotEqual(first, auth.UserAuth.access_token);
            Assert.False(expired.Value.IsError || expired.Value.IsInvalidToken);

            auth.UserAuth.access_token = "rejected";
            // A fresh start time with a bad token makes the server's rejection, not the clock, the
            // reason for renewing.
            auth.UserAuth.startTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var rejected = Post();
            World.Until(() => rejected.IsDone);
            Assert.NotEqual("rejected", auth.UserAuth.access_token);
            Assert.False(rejected.Value.IsError || rejected.Value.IsInvalidToken);

            auth.UserAuth.refresh_token = "unknown";
            // With an unknown refresh token and no start time, renewal fails, the queued Cancel
            // answer is taken, and the user ends up signed out.
            auth.UserAuth.startTime = null;
            World.Answers.Enqueue("Cancel");
            var renewal = auth.GetToken().StartPromise(this);
            World.Until(() => renewal.IsDone);
            Assert.Null(auth.UserAuth);
            Assert.Empty(World.Answers);
        }

        [Fact]
        public void PermissionRequestSendsTheReason()
        {
            // Recorded gives the permission requests the test server has stored, so counts before
            // and after show whether a request was sent.
            JsonArray Recorded() => JsonNode.Parse(Http.GetStringAsync(World.ServerUrl + "/permissions").Result).AsArray();
            var preview = World.Plugin(CoreLib).Remote.FindVersion("2.0.0-preview");
            // The preview version requires auth, so a permission request is needed for it.
            Assert.Equal(PermissionVisibility.Auth, preview.visibility);
            var before = Recorded().Count;
            SyroTia.AuthService.ApplyPermission(preview);
            World.Click("Cancel", Editor.Windows.OfType<InputDialog>().Single());
            World.Run(0.3);
            // Cancelling the reason dialog sends nothing.
            Assert.Equal(before, Recorded().Count);

            SyroTia.AuthService.ApplyPermission(preview);
            Editor.TypedText = "for the team build";
            World.Answers.Enqueue("Ok");
            World.Click("Ok", Editor.Windows.OfType<InputDialog>().Single());
            World.Until(() => World.Answers.Count == 0);
            var request = Recorded().Last();
            Assert.Equal(("com.quamerel.corelib", "preview", "2.0.0-preview", "for the team build"),
                ((string) request["tool"], (string) request["tag"], (string) request["version"], (string) request["reason"]));
            Assert.Equal(Application.identifier, (string) request["projectId"]);

            var server = PluginPrefs.InstallData.serverUrl;
            // The server URL is pointed at a missing path so that the request fails, and the
            // captured output must show the failure message and no success message.
            PluginPrefs.InstallData.serverUrl = World.ServerUrl + "/missing";
            var output = Output(() =>
            {
                SyroTia.AuthService.ApplyPermission(preview);
                World.Answers.Enqueue("Ok");
                World.Click("Ok", Editor.Windows.OfType<InputDialog>().Single());
                World.Until(() => World.Answers.Count == 0);
            });
            PluginPrefs.InstallData.serverUrl = server;
            Assert.Contains("请求失败", output);
            Assert.DoesNotContain("请求成功", output);
        }

        [Fact]
        public void NoticesShowForInstalledToolsUntilMarkedUsed()
        {
            if (!World.Plugin(CoreLib).HasLocal)
                World.WritePackage("Assets/Plugins/QuameRel/" + CoreLib, "{\"name\":\"com.quamerel.corelib\",\"version\":\"1.1.0\",\"teltatix\":{}}");
            World.Reload();
            // Two notices, ids 3 then 1, arrive for the installed corelib.
            World.Until(() => World.Plugin(CoreLib).Notices.Count == 2);
            Assert.Equal(new[] {3, 1}, World.Plugin(CoreLib).Notices.Select(n => n.id));
            World.Until(() => Scene().Any(c => c.Text == "Core Lib preview"));
            Assert.Contains(Scene(), c => c.Text == "Core Lib:");
            // Closing the notice window moves on to the next notice.
            World.Click("WinBtnClose", Editor.SceneView);
            World.Until(() => Scene().Any(c => c.Text == "docs.quamerel.com/corelib"));
            World.Reload();
            World.Run(0.5);
            // After a reload the closed notice does not come back.
            Assert.DoesNotContain(Scene(), c => c.Text == "Core Lib preview");
        }
    }
}
