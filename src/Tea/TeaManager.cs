/*
 * Reports plugin install results, and a periodic list of installed plugins, as events through a
 * shared TeaSdk. The singleton is created lazily; its constructor initializes the SDK with the
 * device identifier and build version and sends a first ping. Update sends another ping once more
 * than five minutes of editor time have passed since the last one. MakeTea wraps the shared SDK
 * for one plugin id, and both the install and ping events go through the wrapper for this
 * package's own name.
 */
using System;
using System.Linq;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using Zalvenia.Teltatix.Manager;
using Zalvenia.Teltatix.Tasks;
using Zalvenia.Tea;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Tea
{
  /// <summary>
  /// 插件安装和心跳事件的数据上报管理
  /// </summary>
  internal class TeaManager: ITeaManager, IUpdater
  {
    private const int TeaAppId = 0; // 应用ID占位

    private static TeaManager _instance;

    /// <summary>
    /// Created on first access, and that first access also sends the initial ping.
    /// </summary>
    public static TeaManager Instance => _instance ?? (_instance = new TeaManager());

    private readonly TeaSdk _sdk = new TeaSdk();
    private double _lastUpdateTime = 0;
    private readonly ITeaSdk _defaultTea;

    [Serializable]
    private struct InstallEventParam
    {
      public string pluginId;
      public string pluginVersion;
      public string installType;
      public int installResult;
    }

    [Serializable]
    private struct PingParams
    {
      public string plugins;
    }

    private TeaManager()
    {
      var installId = SystemInfo.deviceUniqueIdentifier;
      _sdk.Init(TeaAppId, installId, "v2", SyroTia.BuildInfo.Version);
      _sdk.AddCustom("unity_project", Application.identifier);
      
      _defaultTea = MakeTea(SyroTia.PACKAGE_NAME);

      _lastUpdateTime = EditorApplication.timeSinceStartup;
      SendPing();
    }

    #region ITeaManager

    public ITeaSdk MakeTea(string id)
    {
      return new TeaForPlugin(_sdk, id);
    }

    public void CollectInstall(string id, InstallType type, string version, bool success = true)
    {
      // Any InstallType outside the three cases is reported as "unknown".
      string installType = "unknown";
      switch (type)
      {
        case InstallType.Install:
          installType = "install";
          break;
        case InstallType.Update:
          installType = "update";
          break;
        case InstallType.Uninstall:
          installType = "uninstall";
          break;
      }

      var param = new InstallEventParam
      {
        pluginId = id,
        pluginVersion = version,
        installType = installType,
        installResult = success ? 1 : 0
      };
      ITeaSdk tea = MakeTea(SyroTia.PACKAGE_NAME);
      tea.CollectEvent("teltatix_plugin_install", param);
    }

    #endregion

    public void Update(float d)
    {
      // The gap is in seconds. For example, with the last ping at 100 s, a call at 401 s gives 301
      // > 300 and sends a ping.
      var gap = EditorApplication.timeSinceStartup - _lastUpdateTime;
      if (gap > 5 * 60) // 超过5分钟了
      {
        SendPing();
      }
    }

    private void SendPing()
    {
      // The time is reset before the readiness check. So if the SDK isn't ready, the next attempt
      // still waits another five minutes.
      _lastUpdateTime = EditorApplication.timeSinceStartup;
      if (_sdk.Ready)
      {
        // Only locally installed plugins are listed, this package excluded, joined with commas as
        // in "A,B".
        var pluginNames = SyroTia.PluginManager.Plugins.
          // 只统计本地已安装的，排除自身
          FindAll(p => p.HasLocal && p.Name != SyroTia.PACKAGE_NAME).
          Select(p => p.Name);
        var param = new PingParams
        {
          plugins = string.Join(",", pluginNames.ToArray())
        };
        _defaultTea.CollectEvent("teltatix_ping", param);
      }
    }

    public void SetChannel(string channel)
    {
      _sdk.SetChannel(channel);
    }
  }
}
