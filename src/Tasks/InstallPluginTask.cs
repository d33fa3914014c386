/*
 * Installs a downloaded plugin zip through a promise built from the RunImpl coroutine. RunImpl
 * waits briefly, then lets the plugin manager install the zip and waits for that promise. In a
 * root context it also refreshes the asset database and waits for compilation, and finally it
 * finishes the task as succeeded. The Catch handler puts the error message into Info, finishes the
 * task as failed and reports a failed install event.
 */
using System;
using System.Collections;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tea;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Tasks
{
  internal class InstallPluginTask : PluginTask
  {
    private readonly ZalveniaPluginData _plugin;
    private readonly ZalveniaPluginVersion _version;
    private readonly String _zipFile;
    private ITaskContext _context;

    public InstallPluginTask(ZalveniaPluginData plugin, ZalveniaPluginVersion version, String zipFile)
    {
      _plugin = plugin;
      _version = version;
      _zipFile = zipFile;
    }

    public override void Run(ITaskContext context)
    {
      _context = context;
      _plugin.State = PluginState.Installing;

      var promise = Promise.Wrap(RunImpl()).
        Catch(e => {
          _plugin.Info = e.Message;
          _plugin.FinishTask(this, true);
          // 上报失败
          TeaManager.Instance.CollectInstall(_plugin.Name, context.InstallType, _version.version, false);
        });

      promise.StartPromise(this);
    }

    private IEnumerator RunImpl()
    {
      // Without this short delay the progress bar does not show its progress.
      yield return new WaitForSeconds(0.1f); // 没加上的话，由于进度条进度不会显示，不知道为什么
      var promise = SyroTia.PluginManager.Install(_plugin.Name, _zipFile, _context);
      yield return promise;

      // 根节点再做
      if (_context.IsRoot)
      {
        AssetDatabase.Refresh();
        yield return Utils.WaitCompile();
      }

      // false means success. This is reached only after Install has completed and, for a root
      // context, after compilation.
      _plugin.FinishTask(this, false);
    }
  }
}
