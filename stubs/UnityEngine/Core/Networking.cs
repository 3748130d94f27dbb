// Stand-in of UnityEngine.Networking (UnityWebRequest and its handlers) (UnityEngine), written from the mod's callers in src/.
// http(s) requests go out for real through HttpClient; file:// URIs are read from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        public override bool isDone => webRequest.isDone;

        /// <summary>
        /// This progress stays at 0 until the request ends and then jumps to 1, whereas Unity
        /// reports fractional progress while the transfer runs.
        /// </summary>
        public override float progress => webRequest.isDone ? 1f : 0f;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();
        private Dictionary<string, string> responseHeaders;
        private volatile bool done;
        private bool sent;
        private CancellationTokenSource cancel;
        private Result resultValue = Result.InProgress;
        private string errorValue;
        private long responseCodeValue;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url) : this()
        {
            this.url = url;
        }

        public UnityWebRequest(Uri uri) : this(uri.AbsoluteUri)
        {
        }

        public UnityWebRequest(string url, string method) : this(url)
        {
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method) : this(uri.AbsoluteUri, method)
        {
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public Uri uri
        {
            get => new Uri(url);
            set => url = value.AbsoluteUri;
        }

        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>
        /// This flag is stored but never read; SendHttp adds no Expect header for it, so it has no
        /// effect on the request.
        /// </summary>
        public bool useHttpContinue { get; set; } = true;
        /// <summary>
        /// This limit is stored but never read. Redirects follow the shared HttpClient's default
        /// handling instead of this count, which Unity would enforce.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public bool isDone => done;
        public bool isModifiable => !sent;

        public Result result
        {
            get
            {
                lock (gate)
                {
                    return resultValue;
                }
            }
        }

        public string error
        {
            get
            {
                lock (gate)
                {
                    return errorValue;
                }
            }
        }

        public long responseCode
        {
            get
            {
                lock (gate)
                {
                    return responseCodeValue;
                }
            }
        }

        [Obsolete("Use result")]
        public bool isNetworkError => result == Result.ConnectionError;

        [Obsolete("Use result")]
        public bool isHttpError => result == Result.ProtocolError;

        /// <summary>
        /// Like the operation's progress, both values are only 0 or 1 here, with no byte-based
        /// fractions as in Unity.
        /// </summary>
        public float downloadProgress => done ? 1f : 0f;
        public float uploadProgress => done ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);
        public ulong uploadedBytes => (ulong)(uploadHandler?.data?.Length ?? 0);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name)
        {
            lock (gate)
            {
                return responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;
            }
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (gate)
            {
                return responseHeaders != null ? new Dictionary<string, string>(responseHeaders) : null;
            }
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? string.Empty));

        public static UnityWebRequest Post(string uri, string postData)
        {
            byte[] body = Encoding.UTF8.GetBytes(Uri.EscapeDataString(postData ?? string.Empty).Replace("%20", "+").Replace("%3D", "=").Replace("%26", "&"));
            UnityWebRequest r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(body) { contentType = "application/x-www-form-urlencoded" });
            return r;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            UnityWebRequest r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? string.Empty)) { contentType = contentType });
            return r;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            }
            sent = true;
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation(this);
            Host.TrackOperation(op);
            Uri target;
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out target))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host", 0, null, null);
                return op;
            }
            if (target.IsFile)
            {
                // A file URI is read synchronously inside SendWebRequest, so isDone is already
                // true when the operation is returned, whereas Unity completes even file requests
                // asynchronously.
                ReadFile(target);
                return op;
            }
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                Finish(Result.ConnectionError, "Unsupported Protocol", 0, null, null);
                return op;
            }
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(() => SendHttp(target, cancel.Token));
            return op;
        }

        private void ReadFile(Uri target)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(target.LocalPath);
                Finish(Result.Success, null, 200, bytes, null);
            }
            catch (FileNotFoundException)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null, null);
            }
            catch (DirectoryNotFoundException)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null, null);
            }
            catch (IOException e)
            {
                Finish(Result.ConnectionError, e.Message, 0, null, null);
            }
            catch (UnauthorizedAccessException e)
            {
                Finish(Result.ConnectionError, e.Message, 0, null, null);
            }
        }

        private async Task SendHttp(Uri target, CancellationToken token)
        {
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target))
                {
                    string contentType = null;
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        contentType = uploadHandler.contentType;
                    }
                    foreach (KeyValuePair<string, string> h in requestHeaders)
                    {
                        if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            contentType = h.Value;
                            continue;
                        }
                        if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                        {
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    if (message.Content != null && contentType != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    using (HttpResponseMessage response = await Client.SendAsync(message, token).ConfigureAwait(false))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
                        {
                            headers[h.Key] = string.Join(", ", h.Value);
                        }
                        foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
                        {
                            headers[h.Key] = string.Join(", ", h.Value);
                        }
                        int code = (int)response.StatusCode;
                        if (code >= 400)
                        {
                            Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + response.ReasonPhrase, code, body, headers);
                        }
                        else
                        {
                            Finish(Result.Success, null, code, body, headers);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, token.IsCancellationRequested && !aborted ? "Request timeout" : "Request aborted", 0, null, null);
            }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host" + (e.Message != null ? " (" + e.Message + ")" : string.Empty), 0, null, null);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message, 0, null, null);
            }
        }

        private volatile bool aborted;

        private void Finish(Result r, string err, long code, byte[] body, Dictionary<string, string> headers)
        {
            lock (gate)
            {
                if (done)
                {
                    return;
                }
                resultValue = r;
                errorValue = err;
                responseCodeValue = code;
                responseHeaders = headers;
                if (downloadHandler != null)
                {
                    downloadHandler.Receive(body ?? new byte[0], this);
                    if (r == Result.Success && downloadHandler.error != null)
                    {
                        resultValue = Result.DataProcessingError;
                        errorValue = downloadHandler.error;
                    }
                }
            }
            done = true;
        }

        public void Abort()
        {
            if (done)
            {
                return;
            }
            aborted = true;
            cancel?.Cancel();
            Finish(Result.ConnectionError, "Request aborted", 0, null, null);
        }

        public void Dispose()
        {
            if (!done && sent)
            {
                Abort();
            }
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
            cancel?.Dispose();
        }

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? string.Empty);

        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? string.Empty);
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] received;

        public byte[] data => GetData();
        public string text => GetText();
        public bool isDone { get; private set; }
        public string error { get; protected set; }

        internal void Receive(byte[] bytes, UnityWebRequest request)
        {
            received = bytes;
            ReceiveContent(bytes, request);
            isDone = true;
        }

        internal virtual void ReceiveContent(byte[] bytes, UnityWebRequest request)
        {
        }

        protected virtual byte[] GetData() => received;

        protected virtual string GetText()
        {
            byte[] d = GetData();
            return d != null ? Encoding.UTF8.GetString(d) : null;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;
        private byte[] bytes;
        private AudioClip clip;
        private string uri;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            uri = url;
            this.audioType = audioType;
        }

        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.AbsoluteUri, audioType)
        {
        }

        /// <summary>
        /// Both flags are stored only. audioClip ignores them and always decodes the whole buffer
        /// into a fully loaded clip, so no streaming or compressed clip is produced.
        /// </summary>
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }

        /// <summary>
        /// Unlike Unity, which decodes several compressed formats, this stub accepts only RIFF/WAVE
        /// data. Any other declared type fails with a DataProcessingError through Finish, and so
        /// does UNKNOWN content without a WAVE header.
        /// </summary>
        internal override void ReceiveContent(byte[] content, UnityWebRequest request)
        {
            bytes = content;
            if (audioType != AudioType.WAV && !(audioType == AudioType.UNKNOWN && WavDecoder.IsWav(content)))
            {
                error = "Unable to decode " + audioType + " audio: the engine stand-in decodes WAV only.";
            }
            else if (!WavDecoder.IsWav(content))
            {
                error = "Unable to decode audio: not a RIFF/WAVE file.";
            }
        }

        public AudioClip audioClip
        {
            get
            {
                if (clip == null && bytes != null && error == null)
                {
                    string name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
                    clip = WavDecoder.Decode(bytes, name);
                    if (clip == null)
                    {
                        // WAVE files that are neither integer PCM at 8, 16, 24 or 32 bits nor
                        // 32-bit float yield a null clip and this error. Unity would decode
                        // further encodings, and it reports decode failures when the request
                        // completes, not on first access to audioClip.
                        error = "Unable to decode audio: unsupported WAVE encoding.";
                    }
                }
                return clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is DownloadHandlerAudioClip handler)
            {
                return handler.audioClip;
            }
            return null;
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public float progress => 1f;

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
            contentType = "application/octet-stream";
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        }

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.AbsoluteUri, audioType);
    }

    internal static class WavDecoder
    {
        internal static bool IsWav(byte[] b)
        {
            return b != null && b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E';
        }

        internal static AudioClip Decode(byte[] b, string name)
        {
            if (!IsWav(b))
            {
                return null;
            }
            int pos = 12;
            int format = 0;
            int channels = 0;
            int rate = 0;
            int bits = 0;
            int dataStart = -1;
            int dataLength = 0;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26)
                    {
                        format = BitConverter.ToInt16(b, body + 24);
                    }
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = Math.Min(size, b.Length - body);
                    break;
                }
                pos = body + size + (size & 1);
            }
            if (dataStart < 0 || channels <= 0 || rate <= 0 || (format != 1 && format != 3))
            {
                return null;
            }
            int bytesPerSample = bits / 8;
            if (bytesPerSample <= 0)
            {
                return null;
            }
            int total = dataLength / bytesPerSample;
            float[] samples = new float[total];
            for (int i = 0; i < total; i++)
            {
                int at = dataStart + i * bytesPerSample;
                float v;
                if (format == 3 && bits == 32)
                {
                    v = BitConverter.ToSingle(b, at);
                }
                else if (bits == 8)
                {
                    v = (b[at] - 128) / 128f;
                }
                else if (bits == 16)
                {
                    v = BitConverter.ToInt16(b, at) / 32768f;
                }
                else if (bits == 24)
                {
                    int s = b[at] | (b[at + 1] << 8) | ((sbyte)b[at + 2] << 16);
                    v = s / 8388608f;
                }
                else if (bits == 32)
                {
                    v = BitConverter.ToInt32(b, at) / 2147483648f;
                }
                else
                {
                    return null;
                }
                samples[i] = v;
            }
            int frames = total / channels;
            if (frames <= 0)
            {
                return null;
            }
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
