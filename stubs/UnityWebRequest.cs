// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient, only the members the launcher calls.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// This stub has no DataProcessingError, which Unity's Result also has.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new HttpClient();
        private readonly HttpMethod method;
        private readonly string url;
        private HttpResponseMessage response;
        private long received;
        private long? length;

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public float downloadProgress => result != Result.InProgress ? 1f : length > 0 ? (float)received / length.Value : 0f;

        private UnityWebRequest(string url, HttpMethod method, DownloadHandler handler)
        {
            this.url = url;
            this.method = method;
            downloadHandler = handler;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, HttpMethod.Get, new DownloadHandler());

        public static UnityWebRequest Head(string url) => new UnityWebRequest(url, HttpMethod.Head, null);

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Task.Run(SendAsync));

        private async Task SendAsync()
        {
            bool complete = false;
            try
            {
                response = await client.SendAsync(new HttpRequestMessage(method, url), HttpCompletionOption.ResponseHeadersRead);
                length = response.Content.Headers.ContentLength;
                if (downloadHandler != null)
                {
                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (Stream target = downloadHandler.Open())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            target.Write(buffer, 0, read);
                            received += read;
                        }
                    }
                }
                complete = response.IsSuccessStatusCode;
                if (complete)
                {
                    result = Result.Success;
                }
                else
                {
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                downloadHandler?.Close(complete);
            }
        }

        public string GetResponseHeader(string name)
        {
            if (response == null) return null;
            var headers = response.Headers.Concat(response.Content.Headers);
            return headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                          .Select(h => string.Join(", ", h.Value)).FirstOrDefault();
        }

        public void Dispose() => response?.Dispose();
    }

    /// <summary>
    /// Only isDone exists here; Unity's operation also has progress and a completed event.
    /// </summary>
    public class UnityWebRequestAsyncOperation
    {
        private readonly Task task;

        internal UnityWebRequestAsyncOperation(Task task) { this.task = task; }

        public bool isDone => task.IsCompleted;
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandler
    {
        private MemoryStream buffer = new MemoryStream();

        internal virtual Stream Open() => buffer = new MemoryStream();

        internal virtual void Close(bool complete) { }

        public string text => Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Writes the body to a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path) { this.path = path; }

        internal override Stream Open() => File.Create(path);

        internal override void Close(bool complete)
        {
            if (!complete && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }
}
