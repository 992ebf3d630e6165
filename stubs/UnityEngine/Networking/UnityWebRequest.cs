// Stand-in for Unity's UnityEngine.Networking web requests: real HTTP through HttpClient, file paths and file:// URLs read from disk.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly System.Collections.Generic.Dictionary<string, string> _headers = new System.Collections.Generic.Dictionary<string, string>();
        Task<(long code, byte[] body, Result result, string error)> _task;

        readonly string _url, _method;

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        // The transfer runs on a worker thread; the frame loop polls the operation, and the outcome is
        // copied onto the request on the main thread when it completes.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new transfer here, while Unity throws InvalidOperationException
            // when a request is sent a second time.
            _task = Task.Run(Transfer);
            return new UnityWebRequestAsyncOperation(() =>
            {
                // result, responseCode and error are copied onto the request only when a poll
                // finds the task complete. Until then they stay InProgress, 0 and null, even if
                // the transfer has already ended.
                if (!_task.IsCompleted) return false;
                (responseCode, byte[] body, Result r, string err) = _task.Result;
                string handlerError = downloadHandler?.Receive(body ?? Array.Empty<byte>());
                if (r == Result.Success && handlerError != null) { r = Result.DataProcessingError; err = handlerError; }
                result = r;
                error = err;
                return true;
            });
        }

        async Task<(long, byte[], Result, string)> Transfer()
        {
            if (!_url.Contains("://") || _url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string path = _url.Contains("://") ? new Uri(_url).LocalPath : _url;
                if (!File.Exists(path)) return (0, null, Result.ConnectionError, "Cannot connect to destination host");
                return (200, await File.ReadAllBytesAsync(path), Result.Success, null);
            }
            var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
            if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
            using var client = new HttpClient(handler);
            client.Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan;
            using var msg = new HttpRequestMessage(new HttpMethod(_method), _url);
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var h in _headers)
            {
                if (msg.Content != null && h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    msg.Content.Headers.Remove("Content-Type");
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            try
            {
                using HttpResponseMessage resp = await client.SendAsync(msg);
                byte[] body = await resp.Content.ReadAsByteArrayAsync();
                long code = (long)resp.StatusCode;
                return code >= 400
                    ? (code, body, Result.ProtocolError, $"HTTP/1.1 {code} {resp.ReasonPhrase}")
                    : (code, body, Result.Success, null);
            }
            catch (TaskCanceledException) { return (0, null, Result.ConnectionError, "Request timeout"); }
            catch (HttpRequestException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound)
            {
                return (0, null, Result.ConnectionError, "Cannot resolve destination host");
            }
            catch (HttpRequestException) { return (0, null, Result.ConnectionError, "Cannot connect to destination host"); }
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(Func<bool> poll) : base(poll) { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; } = "application/octet-stream";
        public void Dispose() => data = null;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);

        // Takes the response body; a non-null return is a data-processing error.
        internal virtual string Receive(byte[] body) { data = body; return null; }
        public virtual void Dispose() => data = null;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(body)) return "Failed to decode the image";
            texture = tex;
            return null;
        }

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _name;
        readonly AudioType _type;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { _name = Path.GetFileNameWithoutExtension(uri); _type = audioType; }

        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        // Nothing is decoded: a WAV header gives the clip's channels, rate and length; other kinds get an empty clip.
        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            int channels = 1, rate = 44100, samples = 0;
            if (_type == AudioType.WAV)
            {
                if (body.Length < 44 || body[0] != 'R' || body[8] != 'W') return "Failed to decode the audio";
                channels = BitConverter.ToInt16(body, 22);
                rate = BitConverter.ToInt32(body, 24);
                int bytesPerFrame = Math.Max(1, (int)BitConverter.ToInt16(body, 32));
                samples = (body.Length - 44) / bytesPerFrame;
            }
            audioClip = AudioClip.Create(_name, samples, channels, rate, streamAudio);
            return null;
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }
}
