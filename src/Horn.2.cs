using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace Belvodex;

public static class Horn
{
    private const float Reach = 100f;            // how far away a horn is heard
    private const float Pause = 1f;              // the shortest time between two blasts of one locomotive

    public const int MaxBytes = 2 * 1024 * 1024; // the largest sound file a horn may have
    public const float MaxSeconds = 10f;         // the longest a horn may last

    private const int Chunk = 32 * 1024;         // the size of one part of a sound sent over the wire

    public const string Key = "bf_horn"; // the hash of the sound a locomotive sings with

    private static AudioClip clip;
    private static bool loaded;                  // the built-in horn.wav, or its absence, cost the dll once

    private static AudioClip brakeClip; private static bool brakeLoaded; // the shoe taking a wheel at slip

    private class Sound { public string ext; public byte[] bytes; public AudioClip clip; public bool loaded; }

    private static readonly Dictionary<ZDOID, float> blown = new();                 // when a locomotive sang last, so every trigger agrees on it
    private static readonly Dictionary<string, Sound> sounds = new();               // by content hash, everywhere: a player's own on his machine, the server's for the rest
    private static readonly Dictionary<string, byte[][]> coming = new();            // the parts of an incoming sound until its last one lands
    private static readonly HashSet<string> wanted = new();                         // the ones a client asked for, not asked again for
    private static readonly Dictionary<long, string> players = new();               // which sound each player said he chose, on the server
    public static string Own { get; private set; } = "";                            // the sound this player chose for his own locomotive

    /// <summary>One session of horns: everything known about the sounds of the last one is forgotten.</summary>
    public static void NewSession()
    {
        blown.Clear();
        sounds.Clear();
        coming.Clear();
        wanted.Clear();
        players.Clear();
        Own = "";
    }

    /// <summary>The hash of the sound one player said he chose, nothing for one that has not.</summary>
    public static string SoundOf(long player) => players.TryGetValue(player, out var hash) ? hash : "";

    /// <summary>Sing a locomotive's horn for everyone around it, naming the sound it sings with,
    /// so anyone who has not heard it can ask for it.</summary>
    public static void Blow(ZDOID loco, string why, string sound = null)
    {
        if (loco.IsNone() || ZRoutedRpc.instance == null) return; // before the network exists there is nobody to be heard by

        // One locomotive blows at most once per Pause, whatever triggered it: lever, key or
        // anything else.
        if (blown.TryGetValue(loco, out var last) && Time.time - last < Pause) return;
        blown[loco] = Time.time;

        // Without a given sound, the one stored on the locomotive is used, and an empty string
        // means the built-in horn.
        sound = sound ?? ZDOMan.instance?.GetZDO(loco)?.GetString(Key) ?? "";
        RailPlugin.Log.LogInfo($"rail horn: the train {loco} whistles, {why}{(sound.Length > 0 ? ", the sound " + sound : "")}");
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "bf_whistle", loco, sound); // 0: to everybody
    }

    /// <summary>Somebody's train blew: sing its whistle, from its own place and close enough to hear.</summary>
    public static void OnWhistle(long sender, ZDOID loco, string sound) => Play(loco, sound);

    /// <summary>The old RPC that names no sound: it sings with the built-in one.</summary>
    public static void OnHorn(long sender, ZDOID loco) => Play(loco, "");

    private static void Play(ZDOID loco, string hash)
    {
        var player = Player.m_localPlayer;
        var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(loco) : null;
        // Only the player who has the locomotive loaded in his scene can hear it.
        if (player == null || instance == null) return;

        if (Vector3.Distance(player.transform.position, instance.transform.position) > Reach) return;

        // An unknown or refused custom sound falls back to the built-in clip while it is asked
        // for.
        var clip = Custom(hash) ?? Clip();
        if (clip == null) return;

        var source = new GameObject(Key);
        source.transform.SetParent(instance.transform, false);
        source.transform.localPosition = LocoLayout.Whistle;
        var audio = source.AddComponent<AudioSource>();
        audio.clip = clip;
        audio.spatialBlend = 1f;                                  // all the way into 3D
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = MaxSeconds;
        audio.maxDistance = Reach;
        audio.outputAudioMixerGroup = Mixer(instance); // the train's own bus
        audio.Play();
        // The source outlives the clip by half a second so the end of the sound is not cut off.
        Object.Destroy(source, clip.length + 0.5f);

        // The locomotive itself follows the blast for as long as the sound lasts.
        instance.GetComponent<RailLocomotive>()?.Blow(clip.length);
    }

    /// <summary>The clip a sound's hash names, once it is there: a client only asks the server
    /// for a sound when a train of his comes up that chose one.</summary>
    private static AudioClip Custom(string hash)
    {
        if (string.IsNullOrEmpty(hash) || !Settings.CustomHorns) return null;
        if (sounds.TryGetValue(hash, out var sound)) return sound.clip;

        // The hash is asked for only once per session, even if the server never answers; a server
        // never asks, it has every sound it accepted.
        if (wanted.Add(hash) && !Network.IsServer && ZRoutedRpc.instance != null) // asked once
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_horn_want", hash);
        return null;
    }

    /// <summary>The horn this player's own locomotives will sing with, read from the HornSound setting and announced to the server.</summary>
    public static void Reload()
    {
        Own = "";

        var path = (Settings.HornSound ?? "").Trim();
        if (path.Length > 0)
        {
            // Relative to BepInEx, so the file travels with the mod the way the mod folder itself does.
            var file = Path.IsPathRooted(path) ? path : Path.Combine(Paths.BepInExRootPath, path);
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();

            if (!File.Exists(file))
                RailPlugin.Log.LogWarning($"rail horn: HornSound names no file at {file}, the built-in whistle plays");
            else if (!Known(ext))
                RailPlugin.Log.LogWarning($"rail horn: {file} is no WAV, OGG or MP3, the built-in whistle plays");
            else if (new FileInfo(file).Length > MaxBytes)
                RailPlugin.Log.LogWarning($"rail horn: {file} is {new FileInfo(file).Length / 1024} KB, more than the {MaxBytes / 1024} KB a horn may have, the built-in whistle plays");
            else
            {
                var bytes = File.ReadAllBytes(file);
                var hash = Hash(bytes);
                // A file with the same content as a sound already known keeps that entry and its
                // decoded clip.
                if (!sounds.TryGetValue(hash, out var sound)) sounds[hash] = sound = new Sound { ext = ext, bytes = bytes };

                Own = hash;
                RailPlugin.Log.LogInfo($"rail horn: the sound of this player is {file}, {hash}, {bytes.Length / 1024} KB");
                Load(sound, hash, file);
            }
        }

        // Announce always runs, even with no sound chosen, so the server forgets an earlier
        // choice.
        Announce();
    }

    /// <summary>What the server should know about this player's own sound: its hash, the kind of file, and its size,
    /// which the server checks against the limit once before a single part of it has been asked for.</summary>
    private static void Announce()
    {
        if (ZRoutedRpc.instance == null) return;
        var own = Own.Length > 0 && sounds.TryGetValue(Own, out var sound) ? sound : null;
        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_horn_have", Own, own?.ext ?? "", own?.bytes.Length ?? 0);
    }

    /// <summary>A player says which sound his locomotives will sing with. Checked once, before a part of it is asked for.</summary>
    public static void OnHave(long sender, string hash, string ext, int size)
    {
        if (!Network.IsServer) return;

        // The choice is recorded before it is checked, so a chunk of that hash will be accepted
        // later from this sender.
        players[sender] = hash;
        if (!Settings.CustomHorns) { players[sender] = ""; return; } // the server's own horn setting outranks every player's choice

        // An empty hash or a sound the server already holds needs no transfer.
        if (hash.Length == 0 || sounds.ContainsKey(hash)) return;

        if (size <= 0 || size > MaxBytes || !Known(ext))
        {
            RailPlugin.Log.LogWarning($"rail horn: {RailAsk.Who(sender)} has a horn of {size / 1024} KB as {ext}, which is refused");
            players[sender] = ""; // his trains sing with the built-in one
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_horn_send", hash);
    }

    /// <summary>The server asks for a sound's bytes, and they are sent back to it.</summary>
    public static void OnSend(long sender, string hash)
    {
        // Only the server may ask for a sound's bytes, so a client never uploads to another
        // client.
        if (!Network.FromServer(sender, "bf_horn_send")) return;
        if (sounds.TryGetValue(hash, out var sound) && sound.bytes != null) Send(sender, hash, sound);
    }

    /// <summary>A client asks the server for the bytes of a sound it does not have.</summary>
    public static void OnWant(long sender, string hash)
    {
        if (Network.IsServer && sounds.TryGetValue(hash, out var sound) && sound.bytes != null) Send(sender, hash, sound);
    }

    private static void Send(long to, string hash, Sound sound)
    {
        var host = Network.Session != null ? Network.Session.GetComponent<Simulation>() : null;
        if (host != null) host.StartCoroutine(Sending(to, hash, sound));
    }

    private static System.Collections.IEnumerator Sending(long to, string hash, Sound sound)
    {
        // Parts are rounded up: 70 KB makes 3 parts of at most 32 KB.
        var parts = (sound.bytes.Length + Chunk - 1) / Chunk;
        for (var i = 0; i < parts; i++)
        {
            var length = System.Math.Min(Chunk, sound.bytes.Length - i * Chunk);
            var part = new byte[length];
            System.Buffer.BlockCopy(sound.bytes, i * Chunk, part, 0, length);

            var package = new ZPackage();
            package.Write(part);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "bf_horn_chunk", hash, sound.ext, i, parts, package);
            yield return null; // one part a frame
        }

        RailPlugin.Log.LogInfo($"rail horn: the sound {hash} went to {RailAsk.Who(to)} in {parts} parts, {sound.bytes.Length / 1024} KB");
    }

    /// <summary>One part of a sound, from the server to its client and from a client to the server: both ends keep it in the same table by its hash.</summary>
    public static void OnChunk(long sender, string hash, string ext, int index, int count, ZPackage part)
    {
        // The server takes chunks only of the hash the sender announced; a client takes them only
        // from the server.
        if (Network.IsServer ? !(players.TryGetValue(sender, out var chose) && chose == hash) : !Network.FromServer(sender, "bf_horn_chunk")) return;

        // The part count is bounded by MaxBytes, so 2 MB allows at most 65 parts, and a sound
        // already complete is ignored.
        if (!Known(ext) || count <= 0 || count > MaxBytes / Chunk + 1 || index < 0 || index >= count || sounds.ContainsKey(hash)) return;

        // A new count for the same hash starts the collection again rather than mixing parts of
        // different sizes.
        if (!coming.TryGetValue(hash, out var parts) || parts.Length != count) coming[hash] = parts = new byte[count][];
        parts[index] = part.ReadByteArray();
        if (System.Linq.Enumerable.Any(parts, (byte[] p) => p == null)) return;

        coming.Remove(hash);
        var bytes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(parts, (byte[] p) => p));
        // The joined bytes must hash back to the name they came under and stay within MaxBytes
        // before they are kept or served to others.
        if (bytes.Length > MaxBytes || Hash(bytes) != hash) // a sound that is not what its hash says is not passed on
        {
            RailPlugin.Log.LogWarning($"rail horn: the sound {hash} from {RailAsk.Who(sender)} is not what its name says, it is dropped");
            return;
        }

        var sound = new Sound { ext = ext, bytes = bytes };
        sounds[hash] = sound;
        RailPlugin.Log.LogInfo($"rail horn: the sound {hash} came from {RailAsk.Who(sender)} in {count} parts, {bytes.Length / 1024} KB");
        Load(sound, hash, $"the sound {hash}");
    }

    /// <summary>Decode a sound and check it is not longer than a horn is allowed. A WAV is read at once; anything else is
    /// written to the cache and decoded by Unity in a coroutine.</summary>
    private static void Load(Sound sound, string hash, string what)
    {
        // A sound is decoded at most once; a headless server keeps only the bytes, which is all it
        // needs to forward them.
        if (sound.loaded || Application.isBatchMode) return;
        sound.loaded = true;

        if (sound.ext == "wav") // read here, so no coroutine and no temporary file
        {
            using var wav = new BinaryReader(new MemoryStream(sound.bytes));
            sound.clip = Read(wav);
            Loaded(sound, hash, what);
            return;
        }

        var host = Network.Session != null ? Network.Session.GetComponent<Simulation>() : null;
        if (host != null) host.StartCoroutine(Loading(sound, hash, what));
    }

    private static System.Collections.IEnumerator Loading(Sound sound, string hash, string what)
    {
        var folder = Path.Combine(Paths.CachePath, "railroads-horns");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, hash + "." + sound.ext);
        // Unity decodes OGG and MP3 only from a URI, so the bytes go to a cache file named by
        // their hash.
        File.WriteAllBytes(file, sound.bytes);

        var type = sound.ext == "ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                RailPlugin.Log.LogWarning($"rail horn: {what} cannot be decoded on this machine, the built-in whistle plays for it: {request.error}");
                yield break;
            }
            sound.clip = DownloadHandlerAudioClip.GetContent(request);
        }
        Loaded(sound, hash, what);
    }

    private static void Loaded(Sound sound, string hash, string what)
    {
        if (sound.clip == null) { RailPlugin.Log.LogWarning($"rail horn: {what} could not be read, the built-in whistle plays for it"); return; }
        // A decoded sound longer than MaxSeconds is dropped, and the built-in horn plays in its
        // place.
        if (sound.clip.length > MaxSeconds)
        {
            RailPlugin.Log.LogWarning($"rail horn: {what} is {sound.clip.length:0.0} s, more than the {MaxSeconds:0} s a horn may last, the built-in whistle plays for it");
            sound.clip = null;
            return;
        }
        sound.clip.name = hash;
        RailPlugin.Log.LogInfo($"rail horn: {what} is a sound of {sound.clip.length:0.0} s");
    }

    private static bool Known(string ext) => ext == "wav" || ext == "ogg" || ext == "mp3";

    private static string Hash(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Only the first 16 hex digits of the SHA-256 digest are kept as the sound's name, the
        // same on every machine.
        return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>The audio bus a train's own sounds are mixed into, found from its own engine rather than a name,
    /// and the game's ambient bus where the engine has none.</summary>
    public static AudioMixerGroup Mixer(GameObject train)
    {
        var motion = train.GetComponent<RailMotion>();
        var engine = motion != null && motion.m_engine != null ? motion.m_engine.GetComponent<AudioSource>() : null;
        if (engine != null && engine.outputAudioMixerGroup != null) return engine.outputAudioMixerGroup;

        return AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
    }

    /// <summary>The sound of the shoes taking the wheel at slip, shipped in the dll like the horn is, read once.</summary>
    public static AudioClip BrakeClip()
    {
        if (!brakeLoaded)
        {
            brakeLoaded = true;
            // The flag is set before reading, so a missing or bad brake.wav is tried once and its
            // null stays cached.
            using (var stream = Resource("brake.wav"))
            if (stream != null)
            using (var reader = new BinaryReader(stream)) brakeClip = Read(reader);
            RailPlugin.Log.LogInfo(brakeClip != null ? $"rail sparks: a brake sound of {brakeClip.length:0.0} s" : "rail sparks: brake.wav could not be read");
        }
        return brakeClip;
    }

    /// <summary>The embedded file of that name, matched by the end of its name as the horn is, since an embedded resource name may carry a namespace prefix; nothing where the dll has none.</summary>
    private static Stream Resource(string file)
    {
        var name = typeof(Horn).Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(file));
        return name != null ? typeof(Horn).Assembly.GetManifestResourceStream(name) : null;
    }

    private static readonly Dictionary<string, AudioClip> embedded = new();

    /// <summary>A sound shipped in the dll, read and cached the first time anything asks for it; nothing where the dll has none.</summary>
    public static AudioClip Embedded(string file)
    {
        if (embedded.TryGetValue(file, out var clip)) return clip;

        clip = null;
        using (var stream = Resource(file))
        if (stream != null)
        using (var reader = new BinaryReader(stream)) clip = Read(reader);

        // A missing resource is cached as null as well, so it is looked for only once.
        embedded[file] = clip;
        RailPlugin.Log.LogInfo(clip != null ? $"rail sounds: {file} is a sound of {clip.length:0.0} s" : $"rail sounds: the dll has no {file} of 16 bit samples, it stays silent");
        return clip;
    }

    private static AudioClip Clip()
    {
        if (loaded) return clip;
        // The built-in horn is looked for only once; a failure stays silent for the rest of the
        // process.
        loaded = true;

        var assembly = typeof(Horn).Assembly;
        // Matched by the end of its name, since an embedded resource name may carry a namespace
        // prefix.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("horn.wav"));
        if (name == null) { RailPlugin.Log.LogWarning("rail horn: the dll has no horn.wav, trains stay silent"); return null; }

        using var stream = assembly.GetManifestResourceStream(name);
        using var reader = new BinaryReader(stream);
        clip = Read(reader);
        RailPlugin.Log.LogInfo(clip != null ? $"rail horn: a whistle of {clip.length:0.0} s" : "rail horn: horn.wav is no WAV of 16 bit samples, trains stay silent");
        return clip;
    }

    /// <summary>A RIFF WAV with 16 bit PCM samples, in any channel count.</summary>
    private static AudioClip Read(BinaryReader reader)
    {
        if (new string(reader.ReadChars(4)) != "RIFF") return null;
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") return null;

        int channels = 0, rate = 0, bits = 0;
        // Chunks are walked until one has an 8-byte header left; a file that ends before a usable
        // data chunk gives no clip.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var chunk = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();

            if (chunk == "fmt ")
            {
                if (size < 16) return null;
                var format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                Skip(reader, size - 16);
                // Only PCM format 1 with 16-bit samples is read; anything else gives no clip
                // rather than noise.
                if (format != 1 || bits != 16 || rate <= 0) return null;
            }
            else if (chunk == "data" && channels > 0)
            {
                // the samples the file really holds, whatever its header says
                var left = reader.BaseStream.Length - reader.BaseStream.Position;
                // The header's size is read as unsigned and capped by the bytes left, so a bad
                // size cannot read past the end; two bytes make one sample.
                var samples = new float[(int)(System.Math.Min((long)(uint)size, left) / 2)];
                // A data chunk with less than one frame for every channel gives no clip.
                if (samples.Length / channels == 0) return null;
                for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                var clip = AudioClip.Create(Key, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            else
            {
                if (size < 0) return null;
                // An odd-sized chunk is followed by one pad byte, skipped with it.
                Skip(reader, (long)size + (size & 1)); // chunks are word aligned
            }
        }
        return null;
    }

    private static void Skip(BinaryReader reader, long count)
    {
        var stream = reader.BaseStream;
        stream.Position = System.Math.Min(stream.Position + count, stream.Length);
    }

    /// <summary>The whistle lever was pulled: blow the horn with this player's own sound.</summary>
    public static void Lever(ZDOID loco, Humanoid user) =>
        Blow(loco, $"{(user as Player)?.GetPlayerName()} used its lever", Own);

    /// <summary>The horn key, pressed while at the controls of a locomotive.</summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class KeyPress
    {
        /// <summary>Sing with Settings.HornKey while at the controls of one's own train, not while typing.</summary>
        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            var key = Settings.HornKey;
            if (player != null && player.m_doodadController is RailSeat seat && seat.IsValid() &&
                key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey, false) &&
                key.Modifiers.All(m => ZInput.GetKey(m, false)) && !Legs.Typing())
                Horn.Blow(seat.Loco, $"{player.GetPlayerName()} pressed {key}", Horn.Own);
        }
    }
}

/// <summary>The whistle lever on the locomotive: using it blows the horn once.</summary>
public class WhistleLever : MonoBehaviour, Hoverable, Interactable
{
    private const float Margin = 0.2f; // how much the collider reaches beyond the lever's mesh

    /// <summary>The whistle lever, aimed at as if at any other use target: a ray down the seat's own aim to the first thing it
    /// meets past the player's own body, used when it is the lever and within reach.</summary>
    public static bool UseFromSeat(Player player)
    {
        var aim = Vr.UseRay();
        // Hits are sorted by distance, since RaycastAll returns them in no set order; only the
        // first hit that is not the player's own body is tested.
        foreach (var hit in System.Linq.Enumerable.OrderBy(Physics.RaycastAll(aim.origin, aim.direction, 50f, player.m_interactMask), h => h.distance))
        {
            var body = hit.collider.attachedRigidbody;
            if (body != null && body.gameObject == player.gameObject) continue; // the player's own body in the way is looked past

            var lever = hit.collider.GetComponent<WhistleLever>();
            return lever != null && Vector3.Distance(player.m_eye.position, hit.point) < player.m_maxInteractDistance
                && lever.Interact(player, false, false);
        }
        return false;
    }

    /// <summary>A collider sized around a whistle-lever mesh the way the game's own doors are sized: from the mesh.</summary>
    public static void Add(Transform lever)
    {
        var mesh = lever.GetComponent<MeshFilter>().sharedMesh;
        var casing = lever.gameObject.AddComponent<BoxCollider>();
        if (mesh != null)
        {
            casing.center = mesh.bounds.center;
            // Margin widens the box on each axis beyond the mesh bounds, so the lever is easier to
            // aim at.
            casing.size = mesh.bounds.size + Vector3.one * Margin;
        }

        lever.gameObject.AddComponent<WhistleLever>();
    }

    public string GetHoverText() => Text.Get("action_whistle");
    public string GetHoverName() => "";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var steam = GetComponentInParent<RailLocomotive>();
        // A held use does nothing, so holding the key does not blow the horn over and over.
        if (hold || steam == null) return false;

        Horn.Lever(steam.Id, user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
