// Stand-in for the Tea analytics SDK (not the real SDK): it keeps the app's identity, custom
// fields and channel, and prints each event with them instead of sending it.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zalvenia.Tea
{
    public interface ITeaSdk
    {
        void CollectEvent(string eventName, object param);
    }

    public class TeaSdk
    {
        private readonly Dictionary<string, string> _custom = new Dictionary<string, string>();
        private int _appId;
        private string _deviceId, _appChannel, _appVersion, _channel;

        public bool Ready { get; private set; }

        public void Init(int appId, string deviceId, string appChannel, string appVersion)
        {
            _appId = appId;
            _deviceId = deviceId;
            _appChannel = appChannel;
            _appVersion = appVersion;
            Ready = true;
        }

        public void AddCustom(string key, string value) => _custom[key] = value;

        public void SetChannel(string channel)
        {
            _channel = channel;
            Console.WriteLine($"[Tea] channel {channel}");
        }

        /// <summary>Prints the event of one plug-in with the app's fields; nothing before Init.</summary>
        public void CollectEvent(string pluginId, string eventName, object param)
        {
            if (!Ready) return;
            var fields = JsonSerializer.Serialize(param, param.GetType(), new JsonSerializerOptions {IncludeFields = true});
            Console.WriteLine($"[Tea] {eventName} {fields} plugin={pluginId} app={_appId}/{_appChannel}/{_appVersion} " +
                              $"device={_deviceId} channel={_channel} custom={JsonSerializer.Serialize(_custom)}");
        }
    }
}
