/*
 * Downloads one plugin version's zip into the temp folder, then installs its dependencies and
 * hands the file to an InstallPluginTask. Run creates the target directory and starts the
 * UnityWebRequest. After that, Update is polled: it copies the download progress into the plugin's
 * Info until the request is done. When the request succeeds, the file path goes to the install
 * task; when it fails, this task finishes as failed. Stop disposes the request if one was started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalvenia.Teltatix.Data;
using UnityEngine.Networking;

namespace Zalvenia.Teltatix.Tasks
{
  internal class DownloadTask : PluginTask
  {
    private readonly ZalveniaPluginVersion _version;
    private readonly ZalveniaPluginData _plugin;
    private readonly List<Dependency> _dependencies;
    private bool _check;
    private UnityWebRequest _webRequest;
    private readonly String _path;
    private ITaskContext _context;

    public DownloadTask(ZalveniaPluginData plugin, ZalveniaPluginVersion version, List<Dependency> dependencies = null)
    {
      _version = version;
      _plugin = plugin;
      _dependencies = dependencies;
      // The file name combines plugin name and version, e.g. "Foo-1.2.0.zip" in the temp folder.
      // The same path is later given to InstallPluginTask.
      _path = Path.Combine(SyroTia.PluginManager.GetDirectory(Manager.DirectoryType.TempFolder), string.Format("{0}-{1}.zip", _plugin.Name, _version.version));
    }

    public override void Run(ITaskContext context)
    {
      _context = context;
      _plugin.State = PluginState.Downloading;
      // Update ignores the request until this flag is set, so polling before Run never touches the
      // still-null request.
      _check = true;
      var file = new FileInfo(_path);
      // The temp directory must exist before DownloadHandlerFile writes to _path.
      if (file.Directory != null) file.Directory.Create();
      _webRequest = new UnityWebRequest(_version.url);
      _webRequest.downloadHandler = new DownloadHandlerFile(_path);
      _webRequest.SendWebRequest();
    }

    public override void Stop()
    {
      base.Stop();
      if (null != _webRequest)
        _webRequest.Dispose();
    }

    public override void Update()
    {
      base.Update();
      if (_check)
      {
        // A downloadProgress of 0.5 is shown as "50.00%".
        _plugin.Info = string.Format("{0:F2}%", _webRequest.downloadProgress * 100);
        if (_webRequest.isDone)
        {
          // Clearing the flag first makes the completion branch run only once, even though Update
          // keeps being called.
          _check = false;
          _plugin.Info = _webRequest.error;
          if (_webRequest.error == null)
          {
            ZalveniaPluginPackageData localPackage = null;
            List<Dependency> localDependencies = null;
            if (_plugin.Local != null)
            {
              localPackage = _plugin.Local.PackageData;
              localDependencies = localPackage.UpmDependencies;
            }
            // The install task is chained only when InstallDependencies returns true. On false,
            // nothing further is started from here.
            if (SyroTia.PluginManager.InstallDependencies(_context, _dependencies, localPackage, localDependencies))
              _plugin.RunTask(new InstallPluginTask(_plugin, _version, _path), _context);
          }
          else
          {
            // The second argument true marks failure, and Info already holds the request's error
            // text.
            _plugin.FinishTask(this, true);
          }
        }
      }
    }
  }
}
