/*
 * Downloads plugin icons by URL, stores each one as a file named after its key in the temp icon
 * folder, and loads textures lazily from that file. IconManager keeps one IconLoader per name, so
 * repeated calls reuse that loader and its state, and it relays each loader's finished download as
 * OnIconUpdate. While a download runs, GetIcon returns whatever texture was already loaded;
 * afterwards the cached texture is dropped so the next GetIcon rereads the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalvenia.Teltatix.Manager;
using UnityEngine;
using UnityEngine.Networking;

namespace Zalvenia.Teltatix.View
{
    internal class IconLoader
    {
        private static readonly string IconPath = $"{SyroTia.PluginManager.GetDirectory(DirectoryType.TempFolder)}/Icon";
        public IconManager.OnIconUpdateHandler OnLoaderUpdate;
        public string SaveName { set; get; }
        bool _isDownloading;
        string _url;
        Texture2D _texture;

        public void Download(string url)
        {
            this.StartCoroutine(DownloadImpl(url));
        }

        private IEnumerator DownloadImpl(string url)
        {
            // A repeat of the last requested URL, or an empty one, does nothing; _url is reset on
            // a non-200 reply so the same address can be retried.
            if (_url == url || string.IsNullOrEmpty(url)) yield break;
            _url = url;
            _isDownloading = true;
            yield return DownloadToFile(url);
            // Dropping the texture forces GetIcon to reload the new file; the update fires even
            // when the download failed.
            _texture = null;
            _isDownloading = false;
            if (OnLoaderUpdate != null) OnLoaderUpdate();
        }

        private IEnumerator DownloadToFile(string url)
        {
            var savePath = Path.Combine(IconPath, $"{SaveName}_icon.jpg");
            var fi = new FileInfo(savePath);
            fi.Directory?.Create();
            using (var uwr = new UnityWebRequest(url))
            {
                uwr.downloadHandler = new DownloadHandlerBuffer();
                uwr.SendWebRequest();
                yield return Downloading(uwr);
                // Any status other than 200 leaves an earlier file untouched.
                if (uwr.responseCode != 200)
                {
                    _url = null;
                    yield break;
                }

                var bytes = uwr.downloadHandler.data;
                using (var fs = new FileStream(savePath, FileMode.Create))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();
                }
            }
        }

        public Texture2D GetIcon()
        {
            // Reads from disk only when no download is running and nothing is cached; a missing
            // file leaves the result null and is checked again on the next call.
            if (!_isDownloading && _texture == null)
            {
                try
                {
                    var path = Path.Combine(IconPath, $"{SaveName}_icon.jpg");
                    if (File.Exists(path))
                    {
                        var bytes = File.ReadAllBytes(path);
                        _texture = new Texture2D(32, 32);
                        _texture.LoadImage(bytes);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
            }

            return _texture;
        }

        private IEnumerator Downloading(UnityWebRequest uwr)
        {
            while (!uwr.isDone)
            {
                yield return null;
            }
        }
    }

    internal class IconManager
    {
        private const string DefaultIconName = "logo.png";
        private static Texture2D _defaultIcon;

        public static Texture2D DefaultIcon
        {
            get
            {
                // Reloads when the cached texture is null or has been destroyed.
                if (!_defaultIcon)
                {
                    _defaultIcon = Utils.GetTex(DefaultIconName);
                }

                return _defaultIcon;
            }
        }

        public delegate void OnIconUpdateHandler();

        public event OnIconUpdateHandler OnIconUpdate;

        private readonly Dictionary<string, IconLoader> _iconLoaders = new Dictionary<string, IconLoader>();

        /// <summary>
        /// Calling again with the same name reuses that loader, and a different URL replaces its
        /// file.
        /// </summary>
        public void LoadIcon(string name, string url)
        {
            var loader = CreateIconLoader(name);
            loader.Download(url);
        }

        public Texture2D GetIcon(string name)
        {
            if (_iconLoaders.TryGetValue(name, out var loader))
            {
                return loader.GetIcon();
            }

            return null;
        }

        private IconLoader CreateIconLoader(string name)
        {
            if (_iconLoaders.TryGetValue(name, out var loader))
            {
                return loader;
            }

            loader = new IconLoader {SaveName = name, OnLoaderUpdate = OnIconLoaderUpdate};
            _iconLoaders[name] = loader;
            return loader;
        }

        private void OnIconLoaderUpdate()
        {
            if (OnIconUpdate != null) OnIconUpdate();
        }
    }
}
