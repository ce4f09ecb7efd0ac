// Stand-in of the Unity engine: UnityWebRequest. It hands the request on to System.Net.Http (one
// shared HttpClient) on a worker task; the script reads the results on the main thread once
// isDone. When BackendOverride (by default the environment variable TS_BACKEND_URL, read per
// request) is set, an http(s) request keeps its path and query and goes to the override's scheme,
// host and port instead of the host that the script names (a loopback address is kept).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's UnityWebRequest also has certificateHandler, redirectLimit and useHttpContinue,
    /// which this stub lacks; here every certificate gets the platform's default checks.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        /// <summary>Stand-in only: the timeout used when timeout is 0 (the engine's default).</summary>
        private const int DefaultTimeoutSeconds = 60;

        /// <summary>
        /// Every request follows at most 32 redirects, as with Unity's default redirectLimit, but
        /// no request here can change that. The client's own timeout is off because each request
        /// cancels through its own linked token instead.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            UseCookies = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private static volatile string backendOverride;

        private readonly object gate = new object();
        private readonly Dictionary<string, string> requestHeaders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource abortSource = new CancellationTokenSource();
        private string requestUrl;
        private string requestMethod = kHttpVerbGET;
        private DownloadHandler download;
        private UploadHandler upload;
        private bool sent;
        private bool disposed;
        private volatile bool done;
        private volatile Result resultValue = Result.InProgress;
        private string errorText;
        private long code;
        private Dictionary<string, string> responseHeaders;
        private long receivedBytes;
        private long expectedBytes = -1;
        private long sentBytes;

        /// <summary>
        /// Stand-in only: the scheme, host and port that every http(s) request goes to instead of
        /// the one the script names. Reads TS_BACKEND_URL (per request) until it is set; setting
        /// null goes back to the environment variable, setting "" turns the override off.
        /// </summary>
        public static string BackendOverride
        {
            // Unity has no such property and sends every request to the host its url names. A
            // value of only spaces also turns the override off, because ResolveTarget tests it
            // with IsNullOrWhiteSpace.
            get { return backendOverride ?? Environment.GetEnvironmentVariable("TS_BACKEND_URL"); }
            set { backendOverride = value; }
        }

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url)
        {
            requestUrl = url;
        }

        /// <summary>
        /// Unity also has constructors that take a Uri and ones that take both handlers; this stub
        /// has only these string forms.
        /// </summary>
        public UnityWebRequest(string url, string method)
        {
            requestUrl = url;
            this.method = method;
        }

        public string url
        {
            get { return requestUrl; }
            set
            {
                CheckModifiable();
                requestUrl = value;
            }
        }

        public string method
        {
            get { return requestMethod; }
            set
            {
                CheckModifiable();
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string");
                }
                requestMethod = value.ToUpperInvariant();
            }
        }

        /// <summary>Seconds; 0 means the engine's default.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler
        {
            get { return download; }
            set
            {
                CheckModifiable();
                download = value;
            }
        }

        public UploadHandler uploadHandler
        {
            get { return upload; }
            set
            {
                CheckModifiable();
                upload = value;
            }
        }

        public bool isDone => done;

        public Result result => resultValue;

        public string error => done ? errorText : null;

        public bool isNetworkError => resultValue == Result.ConnectionError;

        public bool isHttpError => resultValue == Result.ProtocolError;

        public long responseCode => Interlocked.Read(ref code);

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref receivedBytes);

        public ulong uploadedBytes => (ulong)Interlocked.Read(ref sentBytes);

        public float downloadProgress
        {
            get
            {
                if (done)
                {
                    return 1f;
                }
                long expected = Interlocked.Read(ref expectedBytes);
                if (expected <= 0)
                {
                    return 0f;
                }
                return Math.Min(1f, (float)Interlocked.Read(ref receivedBytes) / expected);
            }
        }

        public float uploadProgress
        {
            get
            {
                if (done)
                {
                    return 1f;
                }
                return upload == null ? 0f : upload.ProgressValue;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with a null or empty name");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a request header with a null value");
            }
            CheckModifiable();
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            return name != null && requestHeaders.TryGetValue(name, out string value) ? value : "";
        }

        public string GetResponseHeader(string name)
        {
            Dictionary<string, string> headers = responseHeaders;
            if (headers == null || name == null)
            {
                return null;
            }
            return headers.TryGetValue(name, out string value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            Dictionary<string, string> headers = responseHeaders;
            return headers == null ? null : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be reused");
            }
            sent = true;

            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation(this);
            EngineLoop.TrackAsyncOperation(operation);

            // Everything the worker needs is taken now, on the caller's thread.
            string targetUrl = requestUrl;
            string verb = requestMethod;
            int seconds = timeout > 0 ? timeout : DefaultTimeoutSeconds;
            byte[] body = upload?.Payload;
            string uploadType = upload?.contentType;
            KeyValuePair<string, string>[] headers = new KeyValuePair<string, string>[requestHeaders.Count];
            ((ICollection<KeyValuePair<string, string>>)requestHeaders).CopyTo(headers, 0);
            DownloadHandler handler = download;
            UploadHandler uploader = upload;

            Task.Run(() => RunAsync(targetUrl, verb, seconds, body, uploadType, headers, handler, uploader));
            return operation;
        }

        public void Abort()
        {
            if (!sent || done)
            {
                return;
            }
            try
            {
                abortSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            Complete(Result.ConnectionError, "Request aborted", download);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            Abort();
            disposed = true;
            // Both handlers are always disposed here. Unity disposes them only while
            // disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true, their
            // default, so a handler can be kept there; this stub has no such flags.
            download?.Dispose();
            upload?.Dispose();
        }

        public static UnityWebRequest Get(string uri)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbGET);
            request.downloadHandler = new DownloadHandlerBuffer();
            return request;
        }

        /// <summary>
        /// Only the WWWForm overload of Post exists here. Unity also offers Post with a string
        /// body, a field dictionary or multipart sections, as well as Put, Head and Delete helpers.
        /// </summary>
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST);
            request.downloadHandler = new DownloadHandlerBuffer();
            if (formData == null)
            {
                return request;
            }
            byte[] data = formData.data;
            if (data.Length > 0)
            {
                request.uploadHandler = new UploadHandlerRaw(data);
            }
            foreach (KeyValuePair<string, string> header in formData.headers)
            {
                request.SetRequestHeader(header.Key, header.Value);
            }
            return request;
        }

        public static string EscapeURL(string s)
        {
            if (s == null)
            {
                return null;
            }
            if (s.Length == 0)
            {
                return "";
            }
            return EscapeBytes(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>Stand-in internal: the engine's URL escaping (space as '+', %XX otherwise).</summary>
        internal static string EscapeBytes(byte[] bytes)
        {
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            const string hex = "0123456789ABCDEF";
            StringBuilder sb = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                if (b == (byte)' ')
                {
                    sb.Append('+');
                }
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0)
                {
                    sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 15]);
                }
                else
                {
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }

        /// <summary>Stand-in internal: where a request for this url goes (the backend override applied).</summary>
        internal static Uri ResolveTarget(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new UriFormatException("The URL is empty");
            }
            string text = url.Trim();
            if (!text.Contains("://"))
            {
                text = "http://" + text;
            }
            Uri uri = new Uri(text, UriKind.Absolute);
            // A request already addressed to this machine (TS_DEV_AUTH_URL) keeps its address.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback)
            {
                return uri;
            }
            string overrideUrl = BackendOverride;
            if (string.IsNullOrWhiteSpace(overrideUrl))
            {
                return uri;
            }
            overrideUrl = overrideUrl.Trim();
            if (!overrideUrl.Contains("://"))
            {
                overrideUrl = "http://" + overrideUrl;
            }
            Uri backend = new Uri(overrideUrl, UriKind.Absolute);
            return new Uri(backend.GetLeftPart(UriPartial.Authority) + uri.PathAndQuery, UriKind.Absolute);
        }

        private void CheckModifiable()
        {
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its request parameters cannot be modified");
            }
        }

        private async Task RunAsync(string targetUrl, string verb, int seconds, byte[] body, string uploadType,
            KeyValuePair<string, string>[] headers, DownloadHandler handler, UploadHandler uploader)
        {
            using CancellationTokenSource timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(abortSource.Token, timeoutSource.Token);
            try
            {
                Uri target;
                try
                {
                    target = ResolveTarget(targetUrl);
                }
                catch (UriFormatException)
                {
                    Complete(Result.ConnectionError, "Malformed URL", handler);
                    return;
                }

                if (target.IsFile)
                {
                    ReadFile(target, handler, uploader);
                    return;
                }

                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(verb), target);
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    message.Content.Headers.ContentType =
                        ParseContentType(string.IsNullOrEmpty(uploadType) ? "application/octet-stream" : uploadType);
                }
                bool agentSet = false;
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (message.Content != null)
                        {
                            message.Content.Headers.ContentType = ParseContentType(header.Value);
                        }
                        continue;
                    }
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                    {
                        agentSet = true;
                    }
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (!agentSet)
                {
                    message.Headers.TryAddWithoutValidation("User-Agent", "UnityPlayer/2022.3 (UnityWebRequest/1.0)");
                }

                using HttpResponseMessage response = await Client
                    .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                    .ConfigureAwait(false);
                if (uploader != null)
                {
                    // Upload progress and uploadedBytes jump to complete only once the response
                    // headers arrive; Unity reports them as the body goes out.
                    uploader.ProgressValue = 1f;
                }
                Interlocked.Exchange(ref sentBytes, body?.Length ?? 0);

                Dictionary<string, string> received = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
                {
                    received[header.Key] = string.Join(", ", header.Value);
                }
                foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                {
                    received[header.Key] = string.Join(", ", header.Value);
                }
                long status = (long)response.StatusCode;
                Interlocked.Exchange(ref code, status);
                responseHeaders = received;
                Interlocked.Exchange(ref expectedBytes, response.Content.Headers.ContentLength ?? -1);

                byte[] data;
                try
                {
                    data = await ReadBodyAsync(response, verb, linked.Token).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    Complete(Result.ConnectionError, "Failed to receive data", handler);
                    return;
                }
                catch (HttpRequestException)
                {
                    Complete(Result.ConnectionError, "Failed to receive data", handler);
                    return;
                }

                CompleteWithBody(status, StatusText(status, response.ReasonPhrase),
                    response.Content.Headers.ContentType?.CharSet, data, handler);
            }
            catch (OperationCanceledException)
            {
                Complete(Result.ConnectionError, abortSource.IsCancellationRequested ? "Request aborted" : "Request timeout", handler);
            }
            catch (HttpRequestException e)
            {
                string text;
                switch (e.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError:
                        text = "Cannot resolve destination host";
                        break;
                    case HttpRequestError.SecureConnectionError:
                        text = "Unable to complete SSL connection";
                        break;
                    case HttpRequestError.ResponseEnded:
                    case HttpRequestError.InvalidResponse:
                        text = "Received no data in response";
                        break;
                    default:
                        text = "Cannot connect to destination host";
                        break;
                }
                Complete(Result.ConnectionError, text, handler);
            }
            catch (Exception e)
            {
                Complete(Result.ConnectionError, e.Message, handler);
            }
        }

        private async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, string verb, CancellationToken token)
        {
            if (verb == kHttpVerbHEAD)
            {
                return Array.Empty<byte>();
            }
            using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using MemoryStream buffer = new MemoryStream();
            byte[] chunk = new byte[16384];
            while (true)
            {
                int n = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }
                buffer.Write(chunk, 0, n);
                Interlocked.Add(ref receivedBytes, n);
            }
            return buffer.ToArray();
        }

        private void ReadFile(Uri target, DownloadHandler handler, UploadHandler uploader)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(target.LocalPath);
            }
            catch (Exception)
            {
                Complete(Result.ConnectionError, "Cannot connect to destination host", handler);
                return;
            }
            if (uploader != null)
            {
                uploader.ProgressValue = 1f;
            }
            Interlocked.Exchange(ref expectedBytes, data.Length);
            Interlocked.Exchange(ref receivedBytes, data.Length);
            Interlocked.Exchange(ref code, 200);
            responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CompleteWithBody(200, null, null, data, handler);
        }

        private void Complete(Result outcome, string message, DownloadHandler handler)
        {
            lock (gate)
            {
                if (done)
                {
                    return;
                }
                errorText = message;
                resultValue = outcome;
                if (handler != null)
                {
                    handler.isDone = true;
                }
                done = true;
            }
        }

        private void CompleteWithBody(long status, string statusText, string charset, byte[] data, DownloadHandler handler)
        {
            lock (gate)
            {
                if (done)
                {
                    return;
                }
                bool handled = true;
                if (handler != null)
                {
                    handler.Charset = charset;
                    handled = handler.Receive(data);
                }
                if (status >= 400)
                {
                    Complete(Result.ProtocolError, "HTTP/1.1 " + status + " " + statusText, handler);
                }
                else if (!handled)
                {
                    Complete(Result.DataProcessingError, "Data Processing Error, see Download Handler error", handler);
                }
                else
                {
                    Complete(Result.Success, null, handler);
                }
            }
        }

        private static MediaTypeHeaderValue ParseContentType(string value)
        {
            if (MediaTypeHeaderValue.TryParse(value, out MediaTypeHeaderValue parsed))
            {
                return parsed;
            }
            return new MediaTypeHeaderValue("application/octet-stream");
        }

        private static string StatusText(long status, string reason)
        {
            switch (status)
            {
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 402: return "Payment Required";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 406: return "Not Acceptable";
                case 408: return "Request Timeout";
                case 409: return "Conflict";
                case 410: return "Gone";
                case 413: return "Request Entity Too Large";
                case 415: return "Unsupported Media Type";
                case 422: return "Unprocessable Entity";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                case 501: return "Not Implemented";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                case 504: return "Gateway Timeout";
                default: return string.IsNullOrEmpty(reason) ? "Unknown HTTP Error" : reason;
            }
        }
    }
}
