/*
 * Tracks HTTP requests and polls them each frame until they finish, and adds token handling for
 * posts. PostWithToken fetches the current token, puts it into the query string and posts. On an
 * invalid-token reply it gets a new token and tries once more. LoadStatusHandler holds a loaded
 * result with its status and notifies subscribers when Dispatch is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalvenia.Teltatix.Log;

namespace Zalvenia.Teltatix.Manager
{
    /// <summary>
    ///     序列化后的对象加载状态
    /// </summary>
    internal class LoadStatusHandler<T>
    {
        public LoadStatus Status;
        public T Result;
        public string Message;

        public static LoadStatusHandler<TS> Create<TS>(TS o)
        {
            // A null object gives a null handler rather than one with an error status.
            return o != null ? new LoadStatusHandler<TS> {Result = o, Status = LoadStatus.Done} : null;
        }

        public void Dispatch()
        {
            // Copying first lets a callback dispose any subscription during dispatch. A callback
            // that throws is logged, and the rest still run.
            var objects = _subscribeObjects.ToArray();
            foreach (var o in objects)
                try
                {
                    o.Callback();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
        }

        public IDisposable Subscribe(Action callback)
        {
            var obj = new SubscribeObject {Callback = callback, Parent = this};
            _subscribeObjects.Add(obj);
            return obj;
        }

        /// <summary>
        /// Ends at once when the status is anything other than Loading.
        /// </summary>
        public IEnumerator Wait()
        {
            while (Status == LoadStatus.Loading) yield return null;
        }

        private class SubscribeObject : IDisposable
        {
            public Action Callback;

            public LoadStatusHandler<T> Parent;

            public void Dispose()
            {
                // Disposing twice is harmless, because the second Remove finds nothing.
                Parent._subscribeObjects.Remove(this);
            }
        }

        private readonly List<SubscribeObject> _subscribeObjects = new List<SubscribeObject>();
    }
    /// <summary>
    /// 请求管理器
    /// </summary>
    internal class RequestManager : IUpdater
    {
        readonly List<Request> _requests = new List<Request>();

        private readonly ILogger _logger = Logger.Get<RequestManager>();

        public void Update(float dt)
        {
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = _requests.Count - 1; i >= 0; --i)
            {
                var req = _requests[i];
                // Invalidated requests are dropped without a final Check.
                if (req.Invalidate)
                {
                    _requests.RemoveAt(i);
                }
                else
                {
                    req.Check();
                    if (req.IsDone)
                    {
                        _requests.RemoveAt(i);
                    }
                }
            }
        }

        public Request Get(string url)
        {
            var request = new Request();
            // Registered before sending, so Update polls it from then on.
            _requests.Add(request);
            request.Get(url);
            return request;
        }

        public Request Post(string url, string body)
        {
            var request = new Request();
            _requests.Add(request);
            request.Post(url, body);
            return request;
        }

        public IPromise<Request> PostWithToken(string url, string body)
        {
            return Promise.Wrap<Request>(sv => PostWithTokenImpl(url, body, sv));
        }

        private IEnumerator PostWithTokenImpl(string url, string body, IValueSetter<Request> sv)
        {
            yield return PostWithCurrentToken(url, body, sv);
            Request req = sv.Value;
            // Only one retry is made; if that one fails too, the second request is the result.
            if (req.IsInvalidToken)
            {
                var newTokenReq = SyroTia.AuthService.GetNewToken();
                yield return newTokenReq;
                string newToken = newTokenReq.Value;
                // With no new token, the first, rejected request remains the result.
                if (string.IsNullOrEmpty(newToken)) yield break;
                yield return PostWithCurrentToken(url, body, sv);
            }

        }
        private IEnumerator PostWithCurrentToken(string url, string body, IValueSetter<Request> sv)
        {
            var tokenReq = SyroTia.AuthService.GetToken();
            yield return tokenReq;
            string token = tokenReq.Value;
            // The token replaces any token parameter already present in the query.
            url = ModifyQueryParam(url, "token", token);
            Request req = Post(url, body);
            yield return req.Wait();
            sv.Value = req;
        }

        static string ModifyQueryParam(string url, string name, string value)
        {
            var uri = new Uri(url);
            string query = uri.Query;
            var dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(query))
            {
                string[] queryParams = query.Substring(1).Split(new char[] {'&'});
                foreach (var queryParam in queryParams)
                {
                    int idx = queryParam.IndexOf("=", StringComparison.Ordinal);
                    // A parameter with no '=' is kept as a bare name.
                    string key = idx < 0 ? queryParam : queryParam.Substring(0, idx);
                    string val = idx < 0 ? null : queryParam.Substring(idx + 1);
                    dict[key] = val;
                }
            }

            dict[name] = value;
            var queryStr = dict
                .Select(x => x.Value == null ? x.Key : string.Format("{0}={1}", x.Key, x.Value));
            query = string.Join("&", queryStr.ToArray());
            return string.Format("{0}://{1}:{2}{3}?{4}", uri.Scheme, uri.Host, uri.Port, uri.LocalPath, query);
        }
    }
}
