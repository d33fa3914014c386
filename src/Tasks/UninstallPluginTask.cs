/*
 * Uninstalls one plugin as a task: it marks the plugin Uninstalling, waits a tenth of a second,
 * and has the plugin manager remove it. A root task then refreshes assets and waits for
 * compilation. On failure, the plugin's Info gets the error message, the task finishes flagged as
 * failed, and a failed uninstall of the version held at the start is reported.
 */
using System.Collections;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tea;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Tasks
{
  internal class UninstallPluginTask : PluginTask
  {
    private readonly ZalveniaPluginData _plugin;
    private ITaskContext _context;

    public UninstallPluginTask(ZalveniaPluginData plugin)
    {
      _plugin = plugin;
    }

    public override void Run(ITaskContext context)
    {
      _context = context;
      _plugin.State = PluginState.Uninstalling;
      var version = _plugin.LocalVersion;

      Promise.Wrap(RunImpl()).
        Catch(e => {
          _plugin.Info = e.Message;
          _plugin.FinishTask(this, true);
          TeaManager.Instance.CollectInstall(_plugin.Name, InstallType.Uninstall, version, false);
        }).
        StartPromise(this);
    }

    private IEnumerator RunImpl()
    {
      yield return new WaitForSeconds(0.1f);
      yield return SyroTia.PluginManager.Uninstall(_plugin.Name);

      if (_context.IsRoot)
      {
        AssetDatabase.Refresh();
        yield return Utils.WaitCompile();
      }

      _plugin.FinishTask(this, false);
    }
  }
}
