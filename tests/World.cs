/*
 * Builds, once per test run, the shared world the tests act in. That world is a temporary project
 * folder made the current directory, an in-process server, a dev-mode install.json pointing at
 * that server, and a Core started through Shell with the first plugin load awaited. The static
 * constructor does all of this, so Start is empty and only triggers it. Parallel test runs are
 * turned off for the assembly because this state and the current directory are process-wide.
 * Until, Run, Show and Click tick the editor loop and draw windows so tests can read and click
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Semver;
using UnityEditor;
using UnityEngine;
using Xunit;
using Zalvenia.Teltatix;
using Zalvenia.Teltatix.Data;
using UnityStandIn;
using Editor = UnityStandIn.Editor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the job tests share, as one Unity Editor would: a project folder, the server
    /// stand-in, and one Core started through the example host's shell in dev mode.
    /// </summary>
    internal static class World
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID-named folder for each run keeps files from earlier runs out.
        /// </summary>
        public static readonly string Project = Path.Combine(Path.GetTempPath(), "teltatix-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Queued replies for console prompts; ReadLine takes them in order and returns null once
        /// the queue is empty.
        /// </summary>
        public static readonly Queue<string> Answers = new Queue<string>();
        public static readonly Core Core = new Core();
        public static readonly string ServerUrl;
        public static readonly Shell Shell;

        static World()
        {
            Directory.CreateDirectory(Path.Combine(Project, "Assets"));
            Directory.CreateDirectory(Path.Combine(Project, "Library", "QuameRel-TELTATIX"));
            // From here on, every relative path in any test resolves against the project folder.
            Directory.SetCurrentDirectory(Project);
            Editor.PrefsFile = Path.Combine(Project, "prefs.json");
            Editor.ReadLine = () => Answers.Count > 0 ? Answers.Dequeue() : null;
            // The server keeps its token state in a file inside the project folder.
            ServerUrl = StartServer("--token-life", "2", "--state", Path.Combine(Project, "server-tokens.json"));
            WritePackage("Packages/com.quamerel.teltatix", File.ReadAllText(Path.Combine(Root, "src", "package.json")));
            // Written before Core starts, so dev mode and the server address are in place when it
            // initialises.
            File.WriteAllText("Library/QuameRel-TELTATIX/install.json", $"{{\"IsDevMode\":true,\"serverUrl\":\"{ServerUrl}\"}}");
            Shell = new Shell(Core);
            Core.Init(Shell, SemVersion.Parse("1.0.0", SemVersionStyles.Any));
            Shell.CreateMain();
            // Waits for the first plugin load, so tests begin with the plugin list loaded.
            Until(() => !SyroTia.PluginManager.IsLoading);
        }

        public static void Start()
        {
        }

        /// <summary>
        /// Climbs parent folders until one holds Teltatix.slnx; past the drive root,
        /// GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Teltatix.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Runs the server stand-in in this process on a free port.</summary>
        public static string StartServer(params string[] args)
        {
            // Port 0 lets the OS pick a free port, which is read back and released before the
            // server binds it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((System.Net.IPEndPoint) listener.LocalEndpoint).Port}";
            listener.Stop();
            var main = Assembly.Load("TeltatixServer").EntryPoint;
            var serverArgs = new[] {"--urls", url, "--data", Path.Combine(Root, "stubs", "Server", "data")}.Concat(args).ToArray();
            // The entry point runs on a background thread, so it ends with the test process.
            new Thread(() => main.Invoke(null, new object[] {serverArgs})) {IsBackground = true}.Start();
            var deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    // Polls until a connection succeeds; after 20 seconds the exception filter
                    // lets the SocketException escape.
                    using (new TcpClient("127.0.0.1", new Uri(url).Port)) return url;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Runs the editor loop until the condition holds.</summary>
        public static void Until(Func<bool> done, double seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                // Fails the test with 'timed out' instead of hanging when the condition never
                // holds.
                Assert.True(DateTime.Now < deadline, "timed out");
                Editor.Tick();
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs the editor loop for a while.</summary>
        public static void Run(double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Editor.Tick();
                Thread.Sleep(5);
            }
        }

        public static void WritePackage(string dir, string json)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "package.json"), json);
        }

        public static ZalveniaPluginData Plugin(string name) => SyroTia.PluginManager.FindPlugin(name);

        public static void Reload()
        {
            SyroTia.Reload();
            Until(() => !SyroTia.PluginManager.IsLoading);
        }

        public static EditorWindow MainWindow => Shell.GetWindow(null).Window;

        public static List<Control> Show(EditorWindow window = null) => Editor.Draw(window ?? MainWindow, EventType.Repaint);

        public static void Click(string text, EditorWindow window = null)
        {
            // Picks the first control whose trimmed text matches on a repaint, then sends a
            // mouse-down at its centre; First throws when no control matches.
            var control = Show(window).First(c => c.Text.Trim() == text);
            Editor.Draw(window ?? MainWindow, EventType.MouseDown, control.Rect.center);
        }
    }
}
