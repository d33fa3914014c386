using Zalvenia.Tea;

namespace Zalvenia.Teltatix.Tea
{
  /// <summary>
  /// Hands one plugin's events to the shared SDK under that plugin's id.
  /// </summary>
  internal class TeaForPlugin : ITeaSdk
  {
    private readonly TeaSdk _sdk;
    private readonly string _pluginId;

    public TeaForPlugin(TeaSdk sdk, string pluginId)
    {
      _sdk = sdk;
      _pluginId = pluginId;
    }

    public void CollectEvent(string eventName, object param)
    {
      _sdk.CollectEvent(_pluginId, eventName, param);
    }
  }
}
