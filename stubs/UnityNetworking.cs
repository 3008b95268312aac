// Stand-in for the Unity engine's web requests, written from what the plug-in calls: a real
// HTTP GET that is done when the response has arrived.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly string _url;

        private UnityWebRequest(string url) { _url = url; }

        public int timeout { get; set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }

        public UnityWebRequestAsyncOperation SendWebRequest() { return new UnityWebRequestAsyncOperation(Fetch()); }

        private async Task Fetch()
        {
            using (CancellationTokenSource cancel = timeout > 0
                ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
            {
                try
                {
                    using (HttpResponseMessage response = await Client.GetAsync(_url, cancel.Token))
                    {
                        downloadHandler.data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                        if (response.IsSuccessStatusCode) return;
                        isHttpError = true;
                        error = string.Format("HTTP/{0} {1} {2}", response.Version, (int)response.StatusCode, response.ReasonPhrase);
                    }
                }
                catch (OperationCanceledException)
                {
                    isNetworkError = true;
                    error = "Request timeout";
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = e.Message;
                }
            }
        }

        /// <summary>
        /// Does nothing here, while Unity frees the request's resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }

        public override bool isDone { get { return _task.IsCompleted; } }
    }
}
