// Stand-in for UnityEngine.Networking's UnityWebRequest (the engine is the host): only the mod's load of a sound
// from a local file. The file is read on a worker and its clip decoded (WAV PCM16 only); the result is taken in on
// the main thread once isDone is asked, so a coroutine can wait for it with `yield return request.SendWebRequest()`.
using System;
using System.IO;
using System.Text;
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
}

// Decodes WAV PCM16 only; other audio types are refused as not decodable here.
public sealed class DownloadHandlerAudioClip {
    private readonly AudioType type;
    private readonly string clipName;
    private float[] samples;
    private int channels, frequency;
    private AudioClip clip;

    public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; clipName = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath); }

    // Runs on the worker once the bytes are in; an error string fails the request.
    internal string Received(byte[] body) {
        // Unity can also decode compressed types such as OGGVORBIS and MPEG on platforms that
        // support them, while this stub fails each of them with DataProcessingError.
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
        if (www?.downloadHandler == null) throw new InvalidOperationException("GetContent: the request has no DownloadHandlerAudioClip");
        return www.downloadHandler.audioClip;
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

public static class UnityWebRequestMultimedia {
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
}

public class UnityWebRequest : IDisposable {
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    private volatile bool finished;
    private Result outcome = Result.InProgress;
    private string failure;
    private UnityWebRequestAsyncOperation operation;

    public UnityWebRequest(string url, DownloadHandlerAudioClip downloadHandler) { this.url = url; this.downloadHandler = downloadHandler; }

    public string url { get; }
    public DownloadHandlerAudioClip downloadHandler { get; }

    public bool isDone => finished;
    public Result result => finished ? outcome : Result.InProgress;
    public string error => finished ? failure : null;

    public UnityWebRequestAsyncOperation SendWebRequest() {
        if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be called again");
        operation = new UnityWebRequestAsyncOperation { webRequest = this };
        Task.Run(Run);
        return operation;
    }

    private void Done(Result how, string why) {
        outcome = how; failure = why;
        finished = true;
    }

    /// <summary>
    /// Only the URL's local path is read from disk here, so an http or https address fails as a
    /// missing file with ConnectionError, unlike Unity, which fetches it over the network.
    /// </summary>
    private async Task Run() {
        try {
            string file = new Uri(url).LocalPath;
            if (!File.Exists(file)) { Done(Result.ConnectionError, "Cannot connect to destination host"); return; }
            string bad = downloadHandler.Received(await File.ReadAllBytesAsync(file));
            Done(bad == null ? Result.Success : Result.DataProcessingError, bad);
        } catch (IOException e) {
            Done(Result.ConnectionError, e.Message);
        } catch (UnauthorizedAccessException e) {
            Done(Result.ConnectionError, e.Message);
        }
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas Unity's releases the request's native resources
    /// and those of its download handler.
    /// </summary>
    public void Dispose() {}
}
}
