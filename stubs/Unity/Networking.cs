// Stand-in for UnityEngine.Networking (not Unity's): UnityWebRequest does real HTTP with HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly HttpRequestMessage _message = new HttpRequestMessage();
        private long _received, _total = -1;
        private volatile bool _done;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) => this.url = url;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone => _done;
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress => _total > 0 ? (float) Interlocked.Read(ref _received) / _total : _done ? 1f : 0f;

        public void SetRequestHeader(string name, string value) => _message.Headers.TryAddWithoutValidation(name, value);

        /// <summary>
        /// Returns nothing and runs the request on a thread-pool task, unlike Unity, which returns
        /// an async operation to wait on. Callers poll isDone instead.
        /// </summary>
        public void SendWebRequest() => Task.Run(Send);

        private async Task Send()
        {
            try
            {
                _message.Method = new HttpMethod(method);
                _message.RequestUri = new Uri(url);
                if (uploadHandler != null)
                {
                    _message.Content = new ByteArrayContent(uploadHandler.data);
                    if (_message.Headers.TryGetValues("Content-Type", out var types))
                    {
                        _message.Headers.Remove("Content-Type");
                        _message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.Join(";", types));
                    }
                }

                using var response = await Client.SendAsync(_message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
                responseCode = (long) response.StatusCode;
                _total = response.Content.Headers.ContentLength ?? -1;
                await using var input = await response.Content.ReadAsStreamAsync(_cancel.Token);
                using (var output = downloadHandler?.Open() ?? Stream.Null)
                {
                    var buffer = new byte[16384];
                    int n;
                    while ((n = await input.ReadAsync(buffer, _cancel.Token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n), _cancel.Token);
                        Interlocked.Add(ref _received, n);
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    isHttpError = true;
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.GetBaseException().Message;
            }
            finally
            {
                _done = true;
            }
        }

        public void Dispose() => _cancel.Cancel();
    }

    public abstract class DownloadHandler
    {
        internal abstract Stream Open();
        public virtual byte[] data => null;
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _buffer = new MemoryStream();
        internal override Stream Open() => _buffer;

        /// <summary>A MemoryStream still gives its bytes once closed.</summary>
        public override byte[] data => _buffer.ToArray();
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        public DownloadHandlerFile(string path) => _path = path;
        internal override Stream Open() => new FileStream(_path, FileMode.Create, FileAccess.Write);
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }
}
