// Stand-in for UnityEngine.Networking's UnityWebRequest (the engine is the host; written from the mod's callers only).
// Requests really go out through HttpClient (file:// reads the disk) on a worker; the result is taken in on the main
// thread once isDone is asked, so a coroutine can wait for it with `yield return request.SendWebRequest()`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
public class UnityWebRequestAsyncOperation : AsyncOperation {
    public UnityWebRequest webRequest { get; internal set; }
    public override bool isDone {
        get {
            if (!base.isDone && webRequest != null && webRequest.isDone) Finish();
            return base.isDone;
        }
    }
    public override float progress => isDone ? 1f : webRequest != null ? webRequest.downloadProgress * 0.99f : 0f;
}

public abstract class DownloadHandler : IDisposable {
    internal byte[] bytes;
    public bool isDone { get; internal set; }
    public byte[] data => bytes;
    public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
    public string error { get; internal set; }
    // Runs on the worker once the bytes are in; an error string fails the request as DataProcessingError.
    internal virtual string Received(byte[] body) { bytes = body; return null; }
    public virtual void Dispose() {}
}

public sealed class DownloadHandlerBuffer : DownloadHandler {
    public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
}

public sealed class DownloadHandlerFile : DownloadHandler {
    private readonly string path;
    public DownloadHandlerFile(string path) { this.path = path; }
    internal override string Received(byte[] body) { bytes = body; File.WriteAllBytes(path, body); return null; }
}

// Decodes WAV PCM16 only; other audio types are refused as not decodable here.
public sealed class DownloadHandlerAudioClip : DownloadHandler {
    private readonly AudioType type;
    private readonly string clipName;
    private float[] samples;
    private int channels, frequency;
    private AudioClip clip;
    public bool streamAudio { get; set; }
    public bool compressed { get; set; }

    public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; clipName = Path.GetFileNameWithoutExtension(new Uri(url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(url).LocalPath : url); }
    public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.AbsoluteUri, audioType) {}

    internal override string Received(byte[] body) {
        bytes = body;
        if (type != AudioType.WAV && type != AudioType.UNKNOWN) return $"Cannot decode {type} audio on this machine (only WAV PCM16)";
        return Wav(body, out samples, out channels, out frequency);
    }

    // The clip, made on the main thread the first time it is asked for.
    public AudioClip audioClip {
        get {
            if (clip == null && samples != null && channels > 0 && samples.Length / channels > 0) {
                clip = AudioClip.Create(clipName, samples.Length / channels, channels, frequency, false);
                clip.SetData(samples, 0);
            }
            return clip;
        }
    }

    public static AudioClip GetContent(UnityWebRequest www) {
        if (!(www?.downloadHandler is DownloadHandlerAudioClip handler)) throw new InvalidOperationException("GetContent: the request has no DownloadHandlerAudioClip");
        return handler.audioClip;
    }

    private static string Wav(byte[] body, out float[] samples, out int channels, out int frequency) {
        samples = null; channels = 0; frequency = 0;
        if (body.Length < 12 || Encoding.ASCII.GetString(body, 0, 4) != "RIFF" || Encoding.ASCII.GetString(body, 8, 4) != "WAVE") return "Not a WAV file";
        int format = 0, bits = 0;
        for (int at = 12; at + 8 <= body.Length;) {
            string id = Encoding.ASCII.GetString(body, at, 4);
            int size = BitConverter.ToInt32(body, at + 4);
            int start = at + 8;
            if (size < 0) return "Bad WAV chunk";
            if (id == "fmt " && start + 16 <= body.Length) {
                format = BitConverter.ToInt16(body, start);
                channels = BitConverter.ToInt16(body, start + 2);
                frequency = BitConverter.ToInt32(body, start + 4);
                bits = BitConverter.ToInt16(body, start + 14);
            } else if (id == "data") {
                if (format != 1 || bits != 16 || channels <= 0 || frequency <= 0) return "Only PCM 16-bit WAV can be decoded";
                int length = Math.Min(size, body.Length - start) / 2;
                samples = new float[length];
                for (int i = 0; i < length; i++) samples[i] = BitConverter.ToInt16(body, start + i * 2) / 32768f;
                return samples.Length / channels > 0 ? null : "WAV has no samples";
            }
            at = start + size + (size & 1);
        }
        return "WAV has no data";
    }
}

public class UploadHandler : IDisposable {
    internal byte[] payload;
    public byte[] data => payload;
    public string contentType { get; set; }
    public virtual void Dispose() {}
}
public sealed class UploadHandlerRaw : UploadHandler {
    public UploadHandlerRaw(byte[] data) { payload = data; }
}

public static class UnityWebRequestMultimedia {
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.AbsoluteUri, audioType);
}

public class UnityWebRequest : IDisposable {
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
    public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";
    private static readonly HttpClient client = new HttpClient();

    private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
    private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
    private Task work;
    private CancellationTokenSource cancel;
    private volatile bool finished, aborted;
    private Result outcome = Result.InProgress;
    private string failure;
    private long status;
    private UnityWebRequestAsyncOperation operation;

    public UnityWebRequest() {}
    public UnityWebRequest(string url) { this.url = url; }
    public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
    public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) {
        this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
    }
    public UnityWebRequest(Uri uri) : this(uri.AbsoluteUri) {}

    public string url { get; set; }
    public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
    public string method { get; set; } = kHttpVerbGET;
    public DownloadHandler downloadHandler { get; set; }
    public UploadHandler uploadHandler { get; set; }
    public int timeout { get; set; }
    public bool disposeDownloadHandlerOnDispose { get; set; } = true;
    public bool disposeUploadHandlerOnDispose { get; set; } = true;

    public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
    public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
    public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
    public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
    public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
    public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
    public static UnityWebRequest Post(string uri, string postData, string contentType) =>
        new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
    public static UnityWebRequest Post(string uri, string form) =>
        new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")) { contentType = "application/x-www-form-urlencoded" });

    public void SetRequestHeader(string name, string value) {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
        headers[name] = value;
    }
    public string GetRequestHeader(string name) => headers.TryGetValue(name, out string v) ? v : null;
    public string GetResponseHeader(string name) { lock (this) return responseHeaders.TryGetValue(name, out string v) ? v : null; }
    public Dictionary<string, string> GetResponseHeaders() { lock (this) return new Dictionary<string, string>(responseHeaders); }

    public bool isDone => finished;
    public Result result => finished ? outcome : Result.InProgress;
    public string error => finished ? failure : null;
    public long responseCode => status;
    public float downloadProgress => finished ? 1f : 0f;
    public float uploadProgress => finished ? 1f : 0f;
    public ulong downloadedBytes => (ulong)(downloadHandler?.bytes?.Length ?? 0);
    public bool isNetworkError => result == Result.ConnectionError;
    public bool isHttpError => result == Result.ProtocolError;

    public UnityWebRequestAsyncOperation SendWebRequest() {
        if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be called again");
        operation = new UnityWebRequestAsyncOperation { webRequest = this };
        cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
        work = Task.Run(() => Run(cancel.Token));
        return operation;
    }

    public void Abort() {
        if (finished || cancel == null) return;
        aborted = true;
        cancel.Cancel();
    }

    private void Done(Result how, string why, long code) {
        outcome = how; failure = why; status = code;
        if (downloadHandler != null) { downloadHandler.isDone = true; downloadHandler.error = why; }
        finished = true;
    }

    private async Task Run(CancellationToken token) {
        try {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri target)) { Done(Result.ConnectionError, "Cannot resolve destination host", 0); return; }
            byte[] body;
            long code;
            if (target.IsFile) {
                if (!File.Exists(target.LocalPath)) { Done(Result.ConnectionError, "Cannot connect to destination host", 0); return; }
                body = await File.ReadAllBytesAsync(target.LocalPath, token);
                code = 0;
            } else {
                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler?.payload != null) {
                    message.Content = new ByteArrayContent(uploadHandler.payload);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (KeyValuePair<string, string> header in headers)
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value)) message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using HttpResponseMessage response = await client.SendAsync(message, token);
                body = await response.Content.ReadAsByteArrayAsync(token);
                code = (long)response.StatusCode;
                Dictionary<string, string> got = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in response.Headers) got[header.Key] = string.Join(", ", header.Value);
                foreach (var header in response.Content.Headers) got[header.Key] = string.Join(", ", header.Value);
                lock (this) responseHeaders = got;
                if (code >= 400) {
                    if (downloadHandler != null) downloadHandler.bytes = body;
                    Done(Result.ProtocolError, "HTTP/1.1 " + code + " " + response.ReasonPhrase, code);
                    return;
                }
            }
            string bad = downloadHandler?.Received(body);
            Done(bad == null ? Result.Success : Result.DataProcessingError, bad, code);
        } catch (OperationCanceledException) {
            Done(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout", 0);
        } catch (HttpRequestException e) {
            Done(Result.ConnectionError, "Cannot connect to destination host: " + e.Message, 0);
        } catch (IOException e) {
            Done(Result.ConnectionError, e.Message, 0);
        } catch (UnauthorizedAccessException e) {
            Done(Result.ConnectionError, e.Message, 0);
        }
    }

    public void Dispose() {
        if (!finished) Abort();
        if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
    }
}
}
