/*
 * Installs and uninstalls one named plugin from a zip. Install unpacks the zip into a fresh temp
 * folder and loads the package data from it. It then removes any existing local copy, and for each
 * install item it deletes the target and copies the unpacked content there. PrepareInstall derives
 * the items from the package's teltatix section, and ConvertPath expands their targets. A failed
 * delete is wrapped in PackageInstallFailException, which schedules a retry after restart; the
 * plugin manager is reloaded in every case. Uninstall deletes the same targets, computed from the
 * local package data.
 */
using System;
using System.Collections;
using System.IO;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEngine;
using ILogger = Zalvenia.Teltatix.Log.ILogger;
using Logger = Zalvenia.Teltatix.Log.Logger;

namespace Zalvenia.Teltatix.Tasks
{
  /// <summary>
  /// Carries the caught IO or access error in Inner rather than in the base InnerException, so
  /// handlers read Inner.
  /// </summary>
  internal class PackageInstallFailException: Exception
  {
    public Exception Inner { get; private set; }
    public PackageInstallFailException(Exception inner)
    {
      Inner = inner;
    }
  }

  internal class PackageInstaller: IPackageInstaller
  {
    private readonly String _name;
    /// <summary>
    /// Set by InstallImpl and read by Unzip and OnInstallFail, so those depend on an Install call
    /// having run first.
    /// </summary>
    private string _zipPath;
    private readonly ILogger _logger = Logger.Get<PackageInstaller>();

    public PackageInstaller(String name)
    {
      _name = name;
    }

    public IPromise Uninstall()
    {
      return Manager.Promise.Wrap(UninstallImpl());
    }

    private IEnumerator UninstallImpl()
    {
      // The plugin list is re-sorted only when a local copy was actually removed.
      if (RemoveLocal())
      {
        SyroTia.PluginManager.PluginSort();
      }
      yield return null;
    }

    private bool RemoveLocal()
    {
      var plugin = SyroTia.PluginManager.FindPlugin(_name);
      if (plugin != null && plugin.HasLocal)
      {
        // Uses the same item list as installing, so uninstall deletes exactly the targets an
        // install would copy to.
        var installItemList = PrepareInstall(plugin.LocalPackageData);
        foreach (var installItem in installItemList)
        {
          var path = ConvertPath(installItem.to);
          Delete(path);
        }
        // Local is cleared only after every delete succeeded, because Delete throws on failure.
        plugin.Local = null;
        return true;
      }
      return false;
    }

    public IPromise<ZalveniaPluginLocal> Install(String zipPath)
    {
      _logger.Info(String.Format("install zip: {0}", zipPath));
      return Manager.Promise.Wrap<ZalveniaPluginLocal>(vs => InstallImpl(zipPath, vs));
    }

    private IEnumerator InstallImpl(String zipPath, IValueSetter<ZalveniaPluginLocal> vs)
    {
      _zipPath = zipPath;
      var targetDirPath = Path.Combine(SyroTia.PluginManager.GetDirectory(Manager.DirectoryType.TempFolder), _name);
      // Leftovers from an earlier unpack are removed so stale files cannot mix with the new
      // content.
      if (Directory.Exists(targetDirPath)) Directory.Delete(targetDirPath, true);
      var unpackedDir = Directory.CreateDirectory(targetDirPath);
      Unzip(unpackedDir);
      var local = ZalveniaPluginLocal.LoadFrom(unpackedDir);
      // Without package data the promise ends with no value set and without the reload, because
      // the try block is never entered.
      if (local == null || local.PackageData == null) yield break;

      try
      {
        // Old files are removed before the copy. A delete failure here also leads to
        // OnInstallFail.
        RemoveLocal();
        InstallImpl(local, targetDirPath);
        Manager.PluginPrefs.AddNewInstall(local.PackageData.name);
        vs.Value = local;
        yield break;
      }
      catch (PackageInstallFailException e)
      {
        Debug.LogException(e.Inner);
        _logger.Exception(e.Inner);
        OnInstallFail();
        yield break;
      }
      finally
      {
        SyroTia.Reload();
      }
    }

    /// <summary>
    /// A non-empty installLocation wins: after trimming, "base" and "upm" map the whole package to
    /// their root token, and any other value maps it to the teltatix root. Otherwise a non-empty
    /// install array is used as is. Otherwise the whole package goes to the teltatix root. For
    /// example, " upm " gives path "./" to "${upm_root}".
    /// </summary>
    private TeltatixData.InstallItem[] PrepareInstall(ZalveniaPluginPackageData package)
    {
      TeltatixData teltatix = package.teltatix;
      if (teltatix != null)
      {
        if (!String.IsNullOrEmpty(teltatix.installLocation))
        {
          var location = teltatix.installLocation.Trim();
          switch (location)
          {
            case "default":
              return new[] {new TeltatixData.InstallItem {path = "./", to = "${teltatix_root}"}};
            case "base":
              return new[] {new TeltatixData.InstallItem {path = "./", to = "${base_root}"}};
            case "upm":
              return new[] {new TeltatixData.InstallItem {path = "./", to = "${upm_root}"}};
            default:
              return new[] {new TeltatixData.InstallItem {path = "./", to = "${teltatix_root}"}};
          }
        }
        if (null != teltatix.install && teltatix.install.Length > 0)
        {
          return teltatix.install;
        }
      }
      return new[] {new TeltatixData.InstallItem {path = "./", to = "${teltatix_root}"}};
    }

    private void InstallImpl(ZalveniaPluginLocal package, String unpackedPath)
    {
      var installItemList = PrepareInstall(package.PackageData);
      foreach (var installItem in installItemList)
      {
        var to = ConvertPath(installItem.to);
        // The source is resolved against the unpacked folder, so a path of "./" means the whole
        // folder.
        var from = Path.GetFullPath(Path.Combine(unpackedPath, installItem.path));
        // The existing target is deleted first, so the copy starts from an empty destination.
        Delete(to);
        Copy(from, to);
      }
    }

    private void Unzip(DirectoryInfo targetDir)
    {
      _logger.Info(String.Format("unzip ({0}) to ({1})", _zipPath, targetDir.FullName));
      using var zipFile = new ZipFile(_zipPath);
      foreach (ZipEntry e in zipFile)
      {
        // Each entry name is resolved to a full path and checked, so a name like "../x" that leads
        // outside the target is logged and skipped.
        var path = Path.GetFullPath(Path.Combine(targetDir.FullName, e.Name));
        if (!IsInsideDirectory(targetDir, path))
        {
          _logger.Info(String.Format("skip zip entry outside target: {0}", e.Name));
          continue;
        }
        if (e.IsDirectory)
        {
          Directory.CreateDirectory(path);
        }
        else if (e.IsFile)
        {
          var input = zipFile.GetInputStream(e);
          using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
          {
            StreamUtils.Copy(input, output, new byte[4096]);
          }
        }
      }
    }

    /// <summary>
    /// Appending a separator keeps "/tmp/Foo" from matching "/tmp/FooBar/a". With the base
    /// "/tmp/Foo/", "/tmp/Foo/a.txt" passes, and "/tmp/Foo" itself passes the second test. Ordinal
    /// comparison is case-sensitive.
    /// </summary>
    private static bool IsInsideDirectory(DirectoryInfo dir, String fullPath)
    {
      var basePath = Path.GetFullPath(dir.FullName);
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
          !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
      {
        basePath += Path.DirectorySeparatorChar;
      }
      return fullPath.StartsWith(basePath, StringComparison.Ordinal) ||
             String.Equals(fullPath + Path.DirectorySeparatorChar, basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Saves the zip for an install after restart, marks the plugin as waiting for restart, and
    /// shows a modal dialog saying the update failed and asking the user to restart Unity.
    /// </summary>
    private void OnInstallFail()
    {
      _logger.Info("install failed!");
      SyroTia.PluginManager.SaveInstallAfterRestartTask(_name, _zipPath);
      var plugin = SyroTia.PluginManager.FindPlugin(_name);
      plugin.WaitRestart = true;
      EditorUtility.DisplayDialog("TELTATIX", "更新插件失败，请尝试重启Unity", "确定");
    }

    /// <summary>
    /// Paths starting with "./" are resolved against Application.dataPath. Other paths have their
    /// tokens replaced: for plugin "Foo", "${upm_root}" becomes UnityPackagesFolder/Foo and
    /// "${base_root}" becomes dataPath/QuameRel/Foo.
    /// </summary>
    private String ConvertPath(String path)
    {
      if (path.StartsWith("./"))
      {
        path = Path.GetFullPath(Path.Combine(Application.dataPath, path));
      }
      else
      {
        var teltatixPath = Path.Combine(SyroTia.PluginManager.GetDirectory(Manager.DirectoryType.AssetsBasedFolder), _name);
        var basePath = Path.Combine(Application.dataPath, string.Format("{0}/{1}", "QuameRel", _name));
        var upmPath = Path.Combine(SyroTia.PluginManager.GetDirectory(Manager.DirectoryType.UnityPackagesFolder), _name);
        path = path.
          Replace("${teltatix_root}", teltatixPath).
          Replace("${base_root}", basePath).
          Replace("${upm_root}", upmPath);
      }
      return path;
    }

    private void Copy(String from, String to)
    {
      _logger.Info(String.Format("copy files from: {0} to: {1}", from, to));
      FileUtil.CopyFileOrDirectory(from, to);
    }

    /// <summary>
    /// Only UnauthorizedAccessException and IOException are wrapped. Any other exception passes
    /// through unwrapped and escapes InstallImpl's catch.
    /// </summary>
    private void Delete(String path)
    {
      _logger.Info(String.Format("delete: {0}", path));
      Exception e = null;
      try
      {
        Util.FileUtils.Delete(path);
      }
      catch (UnauthorizedAccessException err)
      {
        e = err;
      }
      catch (IOException io)
      {
        e = io;
      }
      if (null != e)
      {
        throw new PackageInstallFailException(e);
      }
    }
  }
}
