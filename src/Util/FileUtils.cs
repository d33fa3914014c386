/*
 * Deletes an asset path together with its .meta file. When Unity's version control Provider is
 * enabled, it first deletes the same files through the provider and waits for that to finish. The
 * file list collects every file under the path recursively plus the path's own .meta, converted to
 * paths relative to the current directory.
 */
using System.Collections.Generic;
using System.IO;
using UnityEditor.VersionControl;

namespace Zalvenia.Teltatix.Util
{
  internal static class FileUtils
  {
    private static bool P4Enable => Provider.enabled;

    /// <summary>
    /// 收集一个文件路径下的所有资源
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static AssetList ListAssets(string path)
    {
      // The paths are relative to the current directory, which is the form Provider.GetAssetByPath
      // is given here.
      var paths = ListFilePaths(path);
      var assets = new AssetList();
      foreach (var p in paths)
      {
        var asset = Provider.GetAssetByPath(p);
        assets.Add(asset);
      }
      return assets;
    }

    private static List<string> ListFilePaths(string path)
    {
      // The full path of "./" ends with a separator, e.g. "/proj/", so "/proj/Assets/a.cs" becomes
      // "Assets/a.cs".
      var curPath = Path.GetFullPath("./");
      var length = curPath.Length;
      var fileInfos = ListFiles(path);
      var paths = new List<string>();
      foreach (var file in fileInfos)
      {
        // Files outside the current directory are left out of the list.
        if (file.FullName.StartsWith(curPath))
        {
          var p = file.FullName.Substring(length);
          paths.Add(p);
        }
      }
      return paths;
    }
    /// <summary>
    /// 列出路径下的文件（含meta）
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    private static List<FileInfo> ListFiles(string path)
    {
      var files = new List<FileInfo>();
      if (Directory.Exists(path))
      {
        // 是个文件夹
        var di = new DirectoryInfo(path);
        ListFiles(files, di);
      }
      else if (File.Exists(path))
      {
        files.Add(new FileInfo(path));
      }

      // 加入meta
      var metaPath = string.Format("{0}.meta", path);
      if (File.Exists(metaPath))
      {
        files.Add(new FileInfo(metaPath));
      }
      return files;
    }

    /// <summary>
    /// 查见目录里所有文件
    /// </summary>
    /// <param name="list"></param>
    /// <param name="di"></param>
    private static void ListFiles(List<FileInfo> list, DirectoryInfo di)
    {
      // Walks depth-first: a directory's files are added before those of its subdirectories.
      var files = di.GetFiles();
      list.AddRange(files);

      var subDiList = di.GetDirectories();
      foreach (var subDi in subDiList)
      {
        ListFiles(list, subDi);
      }
    }

    /// <summary>
    /// 删除文件，如果启用了P4，则先从P4删除
    /// </summary>
    /// <param name="path"></param>
    public static void Delete(string path)
    {
      if (P4Enable)
      {
        // 因为参与P4版本管理的文件在删除的时候要先从P4服务器删除，参考官方：https://docs.unity3d.com/Manual/PerforceDelete.html
        var assets = ListAssets(path);
        var p4Task = Provider.Delete(assets);
        // Blocks until the provider finishes, before the local files are removed.
        p4Task.Wait();
      }

      // 删文件或文件夹
      if (Directory.Exists(path))
      {
        Directory.Delete(path, true);
      }
      else if (File.Exists(path))
      {
        File.Delete(path);
      }

      // 删除meta
      var metaFilePath = string.Format("{0}.meta", path);
      // The .meta is removed even when the path itself no longer exists.
      if (File.Exists(metaFilePath)) File.Delete(metaFilePath);
    }
  }
}
