/*
 * Keeps license text in teltatix.txt under the plugin's assets-based folder and resolves it to a
 * channel name through the get_license_data endpoint. Init loads the file, then saves the
 * compiled-in string when it differs from what was loaded. Save and Load both feed SetData, which
 * starts LoadChannelData only when the text changes. Each Save or Load takes a fresh token from
 * _tokenSource, checked before Data changes and again after the request, so a load whose token is
 * cancelled stops without touching ChannelName. Results reach listeners through OnUpdate and the
 * OnLicenseUpdate core event.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Zalvenia.Teltatix.Log;
using Zalvenia.Teltatix.Util;
using Zalvenia.Teltatix.View;
using LitJson;
using UnityEditor;

namespace Zalvenia.Teltatix.Manager
{
    /// <summary>
    /// Shape of the get_license_data reply; only channel.name is read.
    /// </summary>
    [Serializable]
    internal class LicenseData
    {
        public string version;
        public LicenseChannel channel;
    }

    [Serializable]
    internal class LicenseChannel
    {
        public string name;
        public string desc;
    }
    
    internal class LicenseManager: ILicenseManager, IManager
    {
        public Action OnUpdate;
        
        public void Init()
        {
            if (File.Exists(Path))
            {
                Load();
            }

            var hardCodedData = "<LICENSE_DATA>";
            // Save writes the file and, through SetData, fetches the channel again; text equal to
            // Data skips the fetch.
            if (hardCodedData!=null && hardCodedData != Data )
            {
                Save(hardCodedData);
            }
        }

        private readonly ILogger _logger = Logger.Get<LicenseManager>();
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        public void OpenSaveDialog()
        {
            var window = EditorWindow.GetWindow<SaveLicenseWindow>();
            window.Show();
        }

        public void Save(string data)
        {
            var token = _tokenSource.Reset();
            _logger.Info("Save license data");
            try
            {
                // The folder is created first so the file can be written into a fresh project, and
                // FileMode.Create replaces older content; only IOException is caught, so other
                // exceptions leave Save.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                using (var fs = new FileStream(Path, FileMode.Create, FileAccess.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(data);
                    fs.Write(bytes, 0, bytes.Length);
                }
                SetData(data, token);
                // Refreshes the AssetDatabase so the editor sees the written file.
                AssetDatabase.Refresh();
            }
            catch (IOException e)
            {
                _logger.Exception(e);               
            }
        }

        private void Load()
        {
            if (File.Exists(Path))
            {
                var token = _tokenSource.Reset();
                try
                {
                    using (var fs = new FileStream(Path, FileMode.Open, FileAccess.Read))
                    {
                        var bytes = new byte[fs.Length];
                        fs.Read(bytes, 0, bytes.Length);
                        var value = Encoding.UTF8.GetString(bytes);
                        SetData(value, token);
                    }
                }
                catch (IOException e)
                {
                    // A read failure clears Data; no fetch starts, so ChannelName keeps its last
                    // value.
                    Data = null;
                    _logger.Exception(e);
                }
            }
        }

        private string Path
        {
            get
            {
                var pluginsPath = SyroTia.PluginManager.GetDirectory(DirectoryType.AssetsBasedFolder);
                return System.IO.Path.Combine(pluginsPath, "teltatix.txt");
            }
        }
        
        private void SetData(string newValue, ICancellationToken token)
        {
            // Equal text is a no-op, so repeated Save or Load calls with the same content do not
            // start duplicate requests.
            if (Data == newValue || token.IsCancelled)
            {
                return;
            }
            
            Data = newValue;
            this.StartCoroutine(LoadChannelData(token));
        }

        public string Data { get; private set; }

        private string _channelName;
        public string ChannelName
        {
            // Null or empty names read as "common", which is also what a failed fetch or a reply
            // without a channel produces.
            get { return string.IsNullOrEmpty(_channelName) ? "common" : _channelName; }
            private set { _channelName = value; }
        }

        private IEnumerator LoadChannelData(ICancellationToken token)
        {
            string channelName = null;
            // Without license text no request is sent, and ChannelName resets to "common" before
            // listeners are told.
            if (!string.IsNullOrEmpty(Data))
            {
                var reqData = new GetLicenseDataReq()
                {
                    data = Data
                };
                var url = SyroTia.GetAPI("get_license_data");
                var req = SyroTia.RequestManager.Post(url, JsonMapper.ToJson(reqData));
                yield return req.Wait();
                // A cancelled token ends here, without setting ChannelName or firing events.
                if(token.IsCancelled) yield break;
                if (!req.IsError)
                {
                    var licenseData = req.TryJson<LicenseData>();
                    if (licenseData != null && licenseData.channel != null)
                        channelName = licenseData.channel.name;                   
                }                   
            }

            ChannelName = channelName;
            OnUpdate?.Invoke();
            Zalvenia.Teltatix.Core.ShellManager.EventDispatcher.Dispatch(CoreEvents.OnLicenseUpdate, ChannelName);
        }

        [Serializable]
        private struct GetLicenseDataReq
        {
            public string data;
        }
    }
}
