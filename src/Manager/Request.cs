/*
 * Wraps one UnityWebRequest with a buffered download, sending it from Get or Post. Nothing updates
 * by itself, so Check must be polled. On the first poll after the transfer ends, Check copies the
 * status, text and error, logs failures, disposes the underlying request and calls OnComplete.
 * Wait and the JSON helpers read only that copied state.
 */
using System;
using System.Text;
using Zalvenia.Teltatix.Log;
using LitJson;
using UnityEngine.Networking;

namespace Zalvenia.Teltatix.Manager
{
    internal class Request : IDisposable
    {
        private static readonly ILogger Logger = Log.Logger.Get<Request>();
        private readonly UnityWebRequest _request;
        public Action OnComplete = null;
        /// <summary>
        /// Kept only so it can appear in the error log.
        /// </summary>
        private string _body;

        public Request()
        {
            _request = new UnityWebRequest()
            {
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public bool Invalidate { get; private set; }

        public void Get(string url)
        {
            _request.url = url;
            _request.method = "GET";
            _request.SendWebRequest();
        }

        public void Post(string url, string body)
        {
            _body = body;
            _request.url = url;
            _request.method = "POST";
            // Sends the body as UTF-8 JSON.
            _request.SetRequestHeader("Content-Type", "application/json");
            _request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            _request.SendWebRequest();
        }

        public bool IsDone { get; private set; }
        public bool IsError => IsNetworkError || IsHttpError;
        public bool IsNetworkError { get; private set; }
        public bool IsHttpError { get; private set; }
        public string Text { get; private set; }
        public string Error { get; private set; }

        public bool IsInvalidToken
        {
            get
            {
                if (IsDone)
                {
                    // Parses the body as ServerMsg; empty or unparseable text counts as a valid
                    // token.
                    ServerMsg msg = TryJson<ServerMsg>();
                    return msg != null && msg.InvalidToken;
                }

                return false;
            }
        }

        public void Check()
        {
            // The IsDone guard makes the copy, the log and the callback happen once, even if Check
            // is polled again.
            if (_request.isDone && !IsDone)
            {
                IsDone = true;
                IsNetworkError = _request.isNetworkError;
                IsHttpError = _request.isHttpError;
                Text = _request.downloadHandler.text;
                Error = _request.error;
                if (IsError)
                {
                    Logger.Error("Request error\n" +
                                 $"Status: {_request.responseCode}\n" +
                                 $"Error: {Error}\n" +
                                 $"Text: {Text}" +
                                 $"Url: {_request.url}\n" +
                                 $"Body: {_body}\n");
                }

                // The request is disposed here, so every value needed later is copied above;
                // OnComplete runs after disposal.
                _request.Dispose();
                if (OnComplete != null) OnComplete();
            }
        }

        public IPromise Wait()
        {
            // Completes only once some caller has polled Check.
            return Promise.Until(() => IsDone);
        }

        public void Dispose()
        {
            Invalidate = true;
            if (_request != null) _request.Dispose();
        }

        public T Json<T>()
        {
            if (IsDone && !string.IsNullOrEmpty(Text))
            {
                // Malformed JSON throws here; TryJson returns default instead.
                return JsonMapper.ToObject<T>(Text);
            }

            return default(T);
        }

        public T TryJson<T>()
        {
            if (IsDone && !string.IsNullOrEmpty(Text))
            {
                // Parse errors are discarded and default is returned.
                try
                {
                    return JsonMapper.ToObject<T>(Text);
                }
                catch (Exception)
                {
                }
            }

            return default(T);
        }
    }
}
