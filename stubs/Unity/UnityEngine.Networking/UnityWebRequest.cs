// Stand-in for UnityEngine.Networking (Unity engine): real HTTP through System.Net.Http, on a worker thread.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly string url;
        private readonly HttpMethod method;
        private WWWForm form;
        internal byte[] downloaded;

        internal UnityWebRequest(string url, HttpMethod method)
        {
            this.url = url;
            this.method = method;
        }

        // In seconds; 0 waits for ever.
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, HttpMethod.Post) { form = formData };

        /// <summary>
        /// Calling this a second time starts another request here; the engine throws
        /// InvalidOperationException for a request that was already sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0)
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            // The request runs on a thread-pool thread, and isDone is set from there; the engine
            // completes requests on the main thread.
            Task.Run(async () =>
            {
                try
                {
                    using var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = Body() }, cancel.Token);
                    downloaded = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }

        // Files make a multipart form, plain fields a url-encoded one, as the engine posts a WWWForm.
        private HttpContent Body()
        {
            if (form == null)
                return null;
            if (form.files.Count == 0)
                return new FormUrlEncodedContent(form.fields.Select(f => new System.Collections.Generic.KeyValuePair<string, string>(f.name, f.value)));
            var multipart = new MultipartFormDataContent();
            foreach (var (name, value) in form.fields)
                multipart.Add(new StringContent(value ?? ""), name);
            foreach (var (name, data, fileName, mimeType) in form.files)
            {
                var file = new ByteArrayContent(data);
                file.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                multipart.Add(file, name, fileName);
            }
            return multipart;
        }

        // A request still running is aborted.
        public void Dispose() => cancel.Cancel();
    }
}
