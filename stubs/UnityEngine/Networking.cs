// Stand-in for the Unity engine's networking (not Unity's code): UnityWebRequest over HttpClient, real requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone { get => task.IsCompleted; internal set { } }
    }

    public class UploadHandler { internal byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        internal virtual void Received(byte[] bytes) { data = bytes; }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D texture;
        // The stand-in does not decode images: the texture keeps the file's bytes and a PNG's size.
        internal override void Received(byte[] bytes)
        {
            data = bytes;
            bool png = bytes.Length >= 24 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
            texture = new Texture2D(png ? BigEndian(bytes, 16) : 0, png ? BigEndian(bytes, 20) : 0) { data = bytes };
        }
        static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        static readonly HttpClient client = new HttpClient();

        public string url, method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        /// <summary>
        /// No Content-Type header is set here unless the caller sets one, whereas Unity sends this
        /// form as application/x-www-form-urlencoded.
        /// </summary>
        public static UnityWebRequest PostWwwForm(string uri, string form) => new UnityWebRequest(uri, kHttpVerbPOST)
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")),
            downloadHandler = new DownloadHandlerBuffer()
        };

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;
        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        async Task Send()
        {
            try
            {
                var uri = new Uri(url);
                byte[] body;
                if (uri.IsFile)
                {
                    body = await File.ReadAllBytesAsync(uri.LocalPath);
                    responseCode = 200;
                }
                else
                {
                    var msg = new HttpRequestMessage(new HttpMethod(method), uri);
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        if (requestHeaders.TryGetValue("Content-Type", out string ct))
                            msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                    }
                    foreach (var h in requestHeaders)
                        if (h.Key != "Content-Type") msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    // A timeout of zero or less gives 30 seconds here, whereas Unity applies no
                    // timeout when it is zero; a timeout ends as ConnectionError with the
                    // cancellation's message.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 30));
                    HttpResponseMessage resp = await client.SendAsync(msg, cts.Token);
                    responseCode = (long)resp.StatusCode;
                    // Only the response's own headers are kept, not the content headers that
                    // HttpClient holds apart, so GetResponseHeader gives null for Content-Type or
                    // Content-Length, which Unity returns.
                    foreach (var h in resp.Headers) responseHeaders[h.Key] = string.Join(",", h.Value);
                    body = await resp.Content.ReadAsByteArrayAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                        result = Result.ProtocolError;
                    }
                }
                downloadHandler?.Received(body);
                if (result == Result.InProgress) result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() { }
    }
}
