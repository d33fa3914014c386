/*
 * Caches one package-data loader per plugin name and version string, and loads each package
 * description from its URL. GetPackageDataLoader finds the name's LoaderCollection, creating it on
 * first use, then the loader whose Version equals version.version. LoadPackageData starts the GET
 * only on its first call or on reload, and returns the same status handler each time, so callers
 * can read Status and are told through Dispatch. GetPackageData returns whatever the loader last
 * parsed.
 */
using System.Collections.Generic;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using UnityEditor;

namespace Zalvenia.Teltatix.Manager
{
    internal class PackageDataManager
    {
        public IPackageDataLoader GetPackageDataLoader(string name, ZalveniaPluginVersion version)
        {
            LoaderCollection loaders;
            if(!_loadersMap.TryGetValue(name, out loaders))
            {
                loaders = new LoaderCollection();
                _loadersMap[name] = loaders;
            }

            var loader = loaders.Find(it => it.Version == version.version);
            if (loader == null)
            {
                // The package URL is fixed when the loader is created. A later version object with
                // the same version but a different _package reuses the old URL.
                loader = new RemotePackageDataLoader() {PackageUrl = version._package, Version = version.version};
                loaders.Add(loader);
            }
            return loader;
        }

        public ZalveniaPluginPackageData GetPackageData(string name, ZalveniaPluginVersion version)
        {
            var loader = GetPackageDataLoader(name, version);
            // Null until LoadPackageData has parsed a reply for this loader.
            return loader != null ? loader.PackageData : null;
        }
        
        private readonly Dictionary<string, LoaderCollection> _loadersMap = new Dictionary<string, LoaderCollection>(); 
        
        private class RemotePackageDataLoader : PackageDataLoader
	    {
		    public string PackageUrl;
		    private Request _request;
		    private readonly LoadStatusHandler<ZalveniaPluginPackageData> _handler = new LoadStatusHandler<ZalveniaPluginPackageData>();    
	        public override LoadStatusHandler<ZalveniaPluginPackageData> LoadPackageData(bool reload = false)
	        {
	            // Without reload, later calls return the existing handler, even while its request
	            // is still running or after it failed.
	            if (reload || _request == null)
	            {
		            // The handler object is shared across reloads; its status goes back to Loading
		            // while PackageData keeps the last parsed value.
		            _handler.Status = LoadStatus.Loading;
	                var request = _request = SyroTia.RequestManager.Get(PackageUrl);
	                // The callback reads _request, so an older request that finishes after a reload
	                // is ignored.
	                _request.OnComplete += () =>
	                {
	                    if (request != _request) return;
	                    try
	                    {
		                    if (_request.IsError)
		                    {
			                    _handler.Status = LoadStatus.Error;
			                    _handler.Message = _request.Error;
		                    }
		                    else
		                    {
			                    PackageData = ZalveniaPluginPackageData.FromJson(_request.Text);
		                        _handler.Result = PackageData;
		                        _handler.Status = LoadStatus.Done;   
		                    }
	                    }
	                    catch (System.Exception e)
	                    {
		                    _handler.Message = e.Message;
		                    _handler.Status = LoadStatus.Error;                            
	                    }
	                    finally
	                    {
		                    // Dispatch runs in finally, so listeners are told on a request error
		                    // and on a parse exception alike.
		                    _handler.Dispatch();
	                    }
	                };
	            }

	            return _handler;
	        }
	    }

        private abstract class PackageDataLoader : IPackageDataLoader
        {
            public string Version { get; set; }
            public ZalveniaPluginPackageData PackageData { get; protected set;}
            public abstract LoadStatusHandler<ZalveniaPluginPackageData> LoadPackageData(bool reload = false);
        }

        /// <summary>
        /// Named list of one plugin name's loaders, searched by Version.
        /// </summary>
        private class LoaderCollection : List<PackageDataLoader>
        {
           
        }
    }
}
