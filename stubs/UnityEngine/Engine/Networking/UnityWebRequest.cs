// Part of the stand-in for the Unity engine: UnityWebRequest, handed on to HttpClient. There is no image decoder here, so a
// texture download ends in a data processing error.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        readonly string _url;
        internal byte[] data;
        internal bool wantsTexture;

        public UnityWebRequest(string url) { _url = url; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await s_client.GetAsync(_url, _cancel.Token);
                    data = await response.Content.ReadAsByteArrayAsync(_cancel.Token);
                    if (!response.IsSuccessStatusCode) result = Result.ProtocolError;
                    else if (wantsTexture) result = Result.DataProcessingError;
                    else result = Result.Success;
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                }
                // Completion is marked from a thread-pool thread here, while Unity finishes its
                // requests on the main thread.
                operation.Complete();
            });
            return operation;
        }

        public void Abort() => _cancel.Cancel();

        public void Dispose() => _cancel.Dispose();
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { wantsTexture = true };
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>
        /// This stub always returns null, where Unity returns the texture that was downloaded.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) => null;
    }
}
