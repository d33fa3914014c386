// The example host: it plays the shell that loads the Core (services, events, the main window)
// and the user of the text editor stand-in, who types one command a line:
//   show | click TEXT [N] | menu ITEM | type TEXT | wait SECONDS | call KEY | quit
// Dialogs take their answer from the next input line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Semver;
using UnityEditor;
using UnityEngine;
using Zalvenia.Teltatix;
using UnityStandIn;
using Editor = UnityStandIn.Editor;

// The default "Project" is relative to the starting directory, and it is made absolute before the
// working directory moves to it below.
var project = Path.GetFullPath(Arg("--project") ?? "Project");
var server = Arg("--server");
// The host's own package.json, read from its output folder, is copied into the project, and its
// "name" field names the package folder.
var packageJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "package.json"));
Directory.CreateDirectory(Path.Combine(project, "Assets"));
Directory.CreateDirectory(Path.Combine(project, "Packages"));
// From here on, relative paths such as Packages and Library resolve inside the project.
Directory.SetCurrentDirectory(project);

// The user adds the TELTATIX package to the project.
var packageDir = Path.Combine("Packages", (string) JsonNode.Parse(packageJson)["name"]);
Directory.CreateDirectory(packageDir);
File.WriteAllText(Path.Combine(packageDir, "package.json"), packageJson);

// Dev mode: the install data points the Core at the given server.
if (server != null)
{
    var installFile = Path.Combine("Library", "QuameRel-TELTATIX", "install.json");
    Directory.CreateDirectory(Path.GetDirectoryName(installFile));
    // Fields already in install.json are kept, and only the two dev-mode fields are overwritten.
    var install = File.Exists(installFile) ? JsonNode.Parse(File.ReadAllText(installFile)).AsObject() : new JsonObject();
    install["IsDevMode"] = true;
    // Trailing slashes are trimmed so the stored server address never ends with one.
    install["serverUrl"] = server.TrimEnd('/');
    File.WriteAllText(installFile, install.ToJsonString());
}

// Console input is read on a background thread into this queue so the main loop can keep ticking
// the editor while no line has arrived; CompleteAdding at end of input lets IsCompleted turn true
// once the queue is drained.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) {IsBackground = true}.Start();
// Dialogs block on the same queue until a line arrives, and they get null once input has ended and
// no line is left.
Editor.ReadLine = () => lines.TryTake(out var answer, Timeout.Infinite) ? answer : null;

var core = new Core();
var shell = new Shell(core);
// The window is created only after Init, since CreateMain asks the core for the window's drawer.
core.Init(shell, SemVersion.Parse("1.0.0", SemVersionStyles.Any));
shell.CreateMain();
Console.WriteLine($"TELTATIX host: project {project}{(server != null ? ", server " + server : "")}");

// Each pass ticks the editor and then waits up to 10 ms for a line, so ticks keep coming about
// every 10 ms while the user is idle.
while (!lines.IsCompleted)
{
    Editor.Tick();
    if (!lines.TryTake(out var line, 10)) continue;
    // The line is split at its first space: "click Install 2" gives verb "click" and rest "Install
    // 2".
    var command = line.Trim();
    var space = command.IndexOf(' ');
    var verb = space < 0 ? command : command.Substring(0, space);
    var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
    if (verb == "quit") break;
    try
    {
        Run(verb, rest);
    }
    catch (Exception e)
    {
        // A failing command is printed with its exception, and the loop goes on with the next
        // line.
        Console.WriteLine($"[Host] {verb} failed: {e}");
    }
}

return;

void Run(string verb, string rest)
{
    switch (verb)
    {
        case "show":
            // Each window is repainted, its title is printed (or its type name when the title is
            // null), and then each of its controls with non-empty text.
            foreach (var (window, controls) in DrawAll())
            {
                Console.WriteLine($"== {window.titleContent.text ?? window.GetType().Name} ==");
                foreach (var control in controls.Where(c => c.Text != "")) Console.WriteLine("  " + control);
            }

            break;
        case "click":
            // A trailing number picks the occurrence. With "Install 2" the text is "Install" and n
            // is 2, so the second control with that trimmed text across all windows is chosen.
            // With "3" alone, last is -1, so "3" is the text.
            var last = rest.LastIndexOf(' ');
            var numbered = last > 0 && int.TryParse(rest.Substring(last + 1), out _);
            var n = numbered ? int.Parse(rest.Substring(last + 1)) : 1;
            var text = numbered ? rest.Substring(0, last) : rest;
            var hit = DrawAll().SelectMany(w => w.Controls.Select(c => (w.Window, Control: c)))
                .Where(x => x.Control.Text.Trim() == text).Skip(n - 1).FirstOrDefault();
            // When nothing matches, FirstOrDefault gives the default tuple, whose Window is null.
            if (hit.Window == null)
            {
                Console.WriteLine($"[Host] no control shows \"{text}\"");
                return;
            }

            // A click is simulated as a MouseDown at the centre of the control's rect.
            Editor.Draw(hit.Window, EventType.MouseDown, hit.Control.Rect.center);
            Console.WriteLine($"[Host] clicked {hit.Control}");
            break;
        case "menu":
            Console.WriteLine(Editor.Pick(rest) ? $"[Host] picked {rest}" : $"[Host] no menu item \"{rest}\"");
            break;
        case "type":
            Editor.TypedText = rest;
            break;
        case "wait":
            // The invariant culture makes "0.5" parse the same in every locale, and the editor
            // keeps ticking during the wait so timers and coroutines advance.
            var until = DateTime.Now.AddSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
            while (DateTime.Now < until)
            {
                Editor.Tick();
                Thread.Sleep(10);
            }

            break;
        case "call":
            // The key is called with null data, and the result's state and data are printed.
            var result = core.Call(rest, null);
            Console.WriteLine($"[Host] {rest}: {result.State} {result.Data}");
            break;
        default:
            Console.WriteLine($"[Host] unknown command \"{verb}\"");
            break;
    }
}

List<(EditorWindow Window, List<Control> Controls)> DrawAll()
{
    var windows = Editor.Windows.ToList();
    // The scene view is drawn after the other windows, and any window that draws no controls is
    // dropped.
    windows.Add(Editor.SceneView);
    return windows.Select(w => (w, Editor.Draw(w, EventType.Repaint))).Where(x => x.Item2.Count > 0).ToList();
}

string Arg(string name)
{
    var i = Array.IndexOf(args, name);
    // Null when the flag is absent or is the last argument.
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

/// <summary>The shell's side: services registered by the Core, events, windows and its build.</summary>
public class Shell : IShellManager, IEventDispatcher, IShellWindowManager
{
    /// <summary>
    /// Every dispatched event, kept in the order it arrived.
    /// </summary>
    public readonly List<(string Name, object Data)> Events = new List<(string, object)>();
    private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
    private readonly ICore _core;

    public Shell(ICore core)
    {
        _core = core;
        // The shell registers itself at construction, so the window manager is available before
        // the core's Init runs.
        Register<IShellWindowManager>(this);
    }

    /// <summary>
    /// Get throws for a type never registered, and Register replaces an earlier service of the same
    /// type.
    /// </summary>
    public T Get<T>() => (T) _services[typeof(T)];
    public void Register<T>(T service) => _services[typeof(T)] = service;
    public IEventDispatcher EventDispatcher => this;
    public BuildInfo BuildInfo { get; } = new BuildInfo {Version = "1.0.0", Branch = "main", Commit = "example-host", Date = "2026-12-14"};

    public void Dispatch(string name, object data)
    {
        Events.Add((name, data));
        Console.WriteLine($"[Shell] event {name}: {data ?? "null"}");
    }

    /// <summary>
    /// A null id matches the first ShellWindow found.
    /// </summary>
    public IShellWindow GetWindow(string id) => Editor.Windows.OfType<ShellWindow>().FirstOrDefault(w => id == null || w.Id == id);

    public IShellWindow CreateMain()
    {
        var window = EditorWindow.GetWindow<ShellWindow>();
        window.Attach(_core.OpenMainWindow(window));
        return window;
    }
}

/// <summary>The shell's window: forwards its events to the Core's drawer once attached.</summary>
public class ShellWindow : EditorWindow, IShellWindow
{
    public string Id { get; } = "main";
    public IWindowDrawer Drawer { get; private set; }
    public EditorWindow Window => this;

    /// <summary>
    /// Until Attach, Drawer is null and the window's event methods do nothing, so Attach calls
    /// OnEnable itself after OnAttached.
    /// </summary>
    public void Attach(IWindowDrawer drawer)
    {
        Drawer = drawer;
        Drawer.OnAttached(this);
        Drawer.OnEnable();
    }

    private void OnEnable() => Drawer?.OnEnable();
    private void OnDisable() => Drawer?.OnDisable();
    private void OnDestroy() => Drawer?.OnDestroy();
    private void OnGUI() => Drawer?.OnGUI();
}
