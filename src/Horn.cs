using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace Belvodex
{
    // The whistle. Every player may choose a sound of their own, which is played at the engine for
    // everyone near it, and passed by the server to players farther away within the horn's reach.
    //
    // A sound is sent between machines in as many parts as it takes, bounded in size and named by the
    // hash of its bytes, so a sound too large, of an unknown kind, or not matching its name is refused.

    public static class Horn
    {
        public const float Near = 128f;
        private const float Pause = 1f;
        /// <summary>
        /// 2097152 bytes is 2 MiB. In parts of Chunk bytes that is at most 64 parts.
        /// </summary>
        public const int MaxBytes = 2097152;
        public const float MaxSeconds = 10f;
        private const int Chunk = 32768;
        public const string Key = "bf_horn";

        /// <summary>
        /// A sound known by its hash. bytes are what is sent on, clip stays null until decoding
        /// succeeds, and loaded means decoding has been started.
        /// </summary>
        private class Sound
        {
            public string ext;
            public byte[] bytes;
            public AudioClip clip;
            public bool loaded;
        }

        /// <summary>
        /// The time each train last whistled from this machine, for the Pause.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> blown = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<string, Sound> sounds = new Dictionary<string, Sound>();
        /// <summary>
        /// Parts still arriving, by hash, with a null slot for each part not yet received.
        /// </summary>
        private static readonly Dictionary<string, byte[][]> coming = new Dictionary<string, byte[][]>();
        /// <summary>
        /// Hashes this machine has asked the server for, so each is asked for once a session.
        /// </summary>
        private static readonly HashSet<string> wanted = new HashSet<string>();
        /// <summary>
        /// On the server, the hash each player announced, or empty when the server refused it or
        /// the player has none.
        /// </summary>
        private static readonly Dictionary<long, string> players = new Dictionary<long, string>();

        public static string Own { get; private set; } = "";
        private static AudioClip clip;
        private static bool loaded;

        // The brakes hissing as a train runs into the air brake, from the dll like every other sound made
        // here and heard on the engine by everyone.
        private static bool brakeLoaded;
        private static AudioClip brakeClip;

        // At the start of a session, so that one left from the last is not still sent.
        public static void NewSession()
        {
            blown.Clear();
            sounds.Clear();
            coming.Clear();
            wanted.Clear();
            players.Clear();
            Own = "";
        }

        // What a player's horn is, as the server knows it, or empty.
        public static string SoundOf(long player) => players.TryGetValue(player, out string sound) ? sound : "";

        // Blows the train's whistle on every machine, at most once a Pause. Without a sound given, the
        // one stored on the train is used.
        public static void Blow(ZDOID loco, string why, string sound = null)
        {
            if (loco.IsNone() || ZRoutedRpc.instance == null) return;
            // Only the machine that calls Blow is held to the Pause. Every machine receiving the
            // RPC plays it.
            if (blown.TryGetValue(loco, out float at) && Time.time - at < Pause) return;
            blown[loco] = Time.time;
            // Only a null sound falls back to the train's stored one. An empty string, as Own is
            // when no sound is set, plays the built-in whistle.
            sound ??= ZDOMan.instance?.GetZDO(loco)?.GetString(Key) ?? "";
            RailPlugin.Log.LogInfo($"rail horn: the train {loco} whistles, {why}{(sound.Length > 0 ? ", the sound " + sound : "")}");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "bf_whistle", loco, sound);
        }

        // Heard on every machine: it scares what is near, plays at the train, and the server passes it
        // on to players farther away.
        public static void OnWhistle(long sender, ZDOID loco, string sound)
        {
            Scare.Heard(loco);
            Play(loco, sound);
            PassFar(loco, sound);
        }

        // The built-in whistle, without a sound of a player's own.
        public static void OnHorn(long sender, ZDOID loco)
        {
            Scare.Heard(loco);
            Play(loco, "");
            PassFar(loco, "");
        }

        private static void Play(ZDOID loco, string hash)
        {
            Player me = Player.m_localPlayer;
            GameObject train = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(loco) : null;
            // Beyond HornReach nothing is played here.
            if (me == null || train == null || Vector3.Distance(me.transform.position, train.transform.position) > Settings.HornReach) return;
            // The player's own sound when it can be had, the built-in one otherwise.
            AudioClip sound = Custom(hash) ?? Clip();
            if (sound == null) return;

            GameObject whistle = new GameObject(Key);
            whistle.transform.SetParent(train.transform, false);
            whistle.transform.localPosition = LocoLayout.Whistle;
            Sounding(whistle, sound, Mixer(train));
            // The engine is told how long the sound lasts.
            train.GetComponent<RailLocomotive>()?.Blow(sound.length);
        }

        // Where the sound is played: a 3D source fading out linearly to the horn's reach, removed once
        // the clip is done.
        private static void Sounding(GameObject whistle, AudioClip sound, UnityEngine.Audio.AudioMixerGroup mixer)
        {
            AudioSource source = whistle.AddComponent<AudioSource>();
            source.clip = sound;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 10f;
            source.maxDistance = Settings.HornReach;
            source.outputAudioMixerGroup = mixer;
            source.Play();
            // The object outlives the clip by half a second, so the tail is not cut off.
            UnityEngine.Object.Destroy(whistle, sound.length + 0.5f);
        }

        // The far machines, where the train may not be loaded: the server tells every player within
        // reach where the train is, so the whistle is played there on a source of its own.
        private static void PassFar(ZDOID loco, string sound)
        {
            // With a HornReach of Near or less there is no far whistle at all. Only the server
            // sends one.
            if (!Network.IsServer || Settings.HornReach <= Near || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(loco);
            if (zdo == null) return;
            Vector3 at = zdo.GetPosition();
            int told = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (Vector3.Distance(peer.GetRefPos(), at) > Settings.HornReach) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "bf_whistle_far", loco, sound ?? "", at);
                told++;
            }
            // The server's own player hears its own whistle, since RPCs are not handed back to the sender.
            if (Player.m_localPlayer != null) PlayFar(loco, sound ?? "", at);
            if (told > 0) RailPlugin.Log.LogInfo($"rail horn: the far whistle of the train {loco} goes to {told} player{(told == 1 ? "" : "s")} within {Settings.HornReach:0} m");
        }

        public static void OnWhistleFar(long sender, ZDOID loco, string sound, Vector3 at) => PlayFar(loco, sound, at);

        private static void PlayFar(ZDOID loco, string hash, Vector3 at)
        {
            Player me = Player.m_localPlayer;
            // A machine where the train is sounds the near version, which Play made.
            if (me == null || (ZNetScene.instance != null && ZNetScene.instance.FindInstance(loco) != null)) return;
            float far = Vector3.Distance(me.transform.position, at);
            if (far > Settings.HornReach) return;
            AudioClip sound = Custom(hash) ?? Clip();
            if (sound == null) return;
            // Only the height of the whistle is added, since no orientation of the train is known
            // here. The null train gives the ambient mixer.
            Sounding(new GameObject("bf_horn_far") { transform = { position = at + Vector3.up * LocoLayout.Whistle.y } }, sound, Mixer(null));
            RailPlugin.Log.LogInfo($"rail horn: the far whistle of the train {loco} plays {far:0} m away");
        }

        // The player's own whistle, of a sound this machine has. A whistle that plays before its sound
        // has arrived asks the server for it once.
        private static AudioClip Custom(string hash)
        {
            if (string.IsNullOrEmpty(hash) || !Settings.CustomHorns) return null;
            // The clip is null while decoding or after it was refused, and the built-in whistle
            // plays then.
            if (sounds.TryGetValue(hash, out Sound sound)) return sound.clip;
            // Asked only on the first miss of a hash. The server never asks this way, since it
            // gets sounds through OnHave.
            if (wanted.Add(hash) && !Network.IsServer && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_horn_want", hash);
            return null;
        }

        // The player's own sound, read once at startup and whenever HornSound is changed: the name of it
        // and its bytes, so it can be sent. One that cannot be had is said about once and leaves the
        // built-in whistle playing.
        public static void Reload()
        {
            Own = "";
            string which = (Settings.HornSound ?? "").Trim();
            if (which.Length > 0)
            {
                // A relative path is taken from the BepInEx root.
                string path = Path.IsPathRooted(which) ? which : Path.Combine(BepInEx.Paths.BepInExRootPath, which);
                string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                if (!File.Exists(path)) RailPlugin.Log.LogWarning($"rail horn: HornSound names no file at {path}, the built-in whistle plays");
                else if (!Known(ext)) RailPlugin.Log.LogWarning($"rail horn: {path} is no WAV, OGG or MP3, the built-in whistle plays");
                else if (new FileInfo(path).Length > MaxBytes) RailPlugin.Log.LogWarning($"rail horn: {path} is {new FileInfo(path).Length / 1024} KB, more than the {MaxBytes / 1024} KB a horn may have, the built-in whistle plays");
                else
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    string hash = Hash(bytes);
                    Sound sound;
                    // A sound with the same bytes already known keeps its entry, so its clip is
                    // not built again.
                    if (!sounds.TryGetValue(hash, out sound)) sounds[hash] = sound = new Sound { ext = ext, bytes = bytes };
                    Own = hash;
                    RailPlugin.Log.LogInfo($"rail horn: the sound of this player is {path}, {hash}, {bytes.Length / 1024} KB");
                    Load(sound, hash, path);
                }
            }
            // Announced even when Own is empty, so the server clears what it held for this player.
            Announce();
        }

        // This machine's sound, told to the server: the name of it and, when there is one, its kind and
        // size, so the server asks for the bytes only when it has none of that name.
        private static void Announce()
        {
            if (ZRoutedRpc.instance == null) return;
            Sound own = Own.Length > 0 && sounds.TryGetValue(Own, out Sound sound) ? sound : null;
            // The kind and size let the server refuse a sound before any bytes are sent.
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_horn_have", Own, own?.ext ?? "", own?.bytes.Length ?? 0);
        }

        // The server keeps what each player's horn is, and asks for the bytes of one it lacks when it is
        // within bounds.
        public static void OnHave(long sender, string hash, string ext, int size)
        {
            if (!Network.IsServer) return;
            // The hash is recorded first, then cleared when custom horns are off or the sound is
            // refused.
            players[sender] = hash;
            if (!Settings.CustomHorns)
            {
                players[sender] = "";
                return;
            }
            // A sound the server already holds is not asked for again.
            if (hash.Length == 0 || sounds.ContainsKey(hash)) return;
            // Only the announced size and kind are checked here. The bytes themselves are checked
            // again once assembled.
            if (size <= 0 || size > MaxBytes || !Known(ext))
            {
                RailPlugin.Log.LogWarning($"rail horn: {RailAsk.Who(sender)} has a horn of {size / 1024} KB as {ext}, which is refused");
                players[sender] = "";
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_horn_send", hash);
        }

        public static void OnSend(long sender, string hash)
        {
            // A client sends its bytes only when the server asks.
            if (!Network.FromServer(sender, "bf_horn_send")) return;
            if (sounds.TryGetValue(hash, out Sound sound) && sound.bytes != null) Send(sender, hash, sound);
        }

        public static void OnWant(long sender, string hash)
        {
            // Only the server answers, and only with bytes it holds.
            if (Network.IsServer && sounds.TryGetValue(hash, out Sound sound) && sound.bytes != null) Send(sender, hash, sound);
        }

        private static void Send(long to, string hash, Sound sound)
        {
            Simulation simulation = Network.Session != null ? Network.Session.GetComponent<Simulation>() : null;
            // Without a Simulation on the session nothing is sent.
            if (simulation != null) simulation.StartCoroutine(Sending(to, hash, sound));
        }

        private static IEnumerator Sending(long to, string hash, Sound sound)
        {
            // Rounds up. For example, 100000 bytes gives (100000 + 32767) / 32768 = 4 parts, the
            // last of 1696 bytes.
            int count = (sound.bytes.Length + Chunk - 1) / Chunk;
            for (int i = 0; i < count; ++i)
            {
                int size = Math.Min(Chunk, sound.bytes.Length - i * Chunk);
                byte[] part = new byte[size];
                Buffer.BlockCopy(sound.bytes, i * Chunk, part, 0, size);
                ZPackage package = new ZPackage();
                package.Write(part);
                ZRoutedRpc.instance.InvokeRoutedRPC(to, "bf_horn_chunk", hash, sound.ext, i, count, package);
                // One part per frame, so a sound does not go out all in one frame.
                yield return null;
            }
            RailPlugin.Log.LogInfo($"rail horn: the sound {hash} went to {RailAsk.Who(to)} in {count} parts, {sound.bytes.Length / 1024} KB");
        }

        public static void OnChunk(long sender, string hash, string ext, int index, int count, ZPackage part)
        {
            // What that machine was offered, or what the server sent a client, decides whose.
            if (Network.IsServer ? !players.TryGetValue(sender, out string offered) || offered != hash : !Network.FromServer(sender, "bf_horn_chunk")) return;
            // A count larger than a MaxBytes sound could need is refused before an array is made
            // for it.
            if (!Known(ext) || count <= 0 || count > MaxBytes / Chunk + 1 || index < 0 || index >= count || sounds.ContainsKey(hash)) return;
            byte[][] parts;
            // A count differing from the parts already held starts the assembly over.
            if (!coming.TryGetValue(hash, out parts) || parts.Length != count) coming[hash] = parts = new byte[count][];
            parts[index] = part.ReadByteArray();
            if (parts.Any(p => p == null)) return;
            coming.Remove(hash);
            byte[] bytes = parts.SelectMany(p => p).ToArray();
            // The bytes must hash to the name they came under, or they are dropped.
            if (bytes.Length > MaxBytes || Hash(bytes) != hash)
            {
                RailPlugin.Log.LogWarning($"rail horn: the sound {hash} from {RailAsk.Who(sender)} is not what its name says, it is dropped");
                return;
            }
            Sound sound = new Sound { ext = ext, bytes = bytes };
            sounds[hash] = sound;
            RailPlugin.Log.LogInfo($"rail horn: the sound {hash} came from {RailAsk.Who(sender)} in {count} parts, {bytes.Length / 1024} KB");
            Load(sound, hash, $"the sound {hash}");
        }

        // The sound's clip: a WAV is read here directly, an OGG or MP3 is written to the cache and
        // decoded by Unity. One that cannot be decoded, or is too long, leaves the built-in whistle.
        private static void Load(Sound sound, string hash, string what)
        {
            // loaded is set before decoding, so a sound that fails is never decoded again. Batch
            // mode keeps the bytes only, so they can still be passed on.
            if (sound.loaded || Application.isBatchMode) return;
            sound.loaded = true;
            if (sound.ext == "wav")
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(sound.bytes))) sound.clip = Read(reader);
                Loaded(sound, hash, what);
                return;
            }
            Simulation simulation = Network.Session != null ? Network.Session.GetComponent<Simulation>() : null;
            if (simulation != null) simulation.StartCoroutine(Loading(sound, hash, what));
        }

        private static IEnumerator Loading(Sound sound, string hash, string what)
        {
            string folder = Path.Combine(BepInEx.Paths.CachePath, "railroads-horns");
            Directory.CreateDirectory(folder);
            // Named by hash, so the same sound always lands in the same file.
            string file = Path.Combine(folder, hash + "." + sound.ext);
            File.WriteAllBytes(file, sound.bytes);
            // Known allows only ogg and mp3 besides wav, so anything not ogg here is mp3.
            AudioType type = sound.ext == "ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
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
            if (sound.clip == null)
            {
                RailPlugin.Log.LogWarning($"rail horn: {what} could not be read, the built-in whistle plays for it");
                return;
            }
            if (sound.clip.length > MaxSeconds)
            {
                RailPlugin.Log.LogWarning($"rail horn: {what} is {sound.clip.length:0.0} s, more than the {MaxSeconds:0} s a horn may last, the built-in whistle plays for it");
                // A clip that is too long is dropped, so Custom returns null for it.
                sound.clip = null;
                return;
            }
            sound.clip.name = hash;
            RailPlugin.Log.LogInfo($"rail horn: {what} is a sound of {sound.clip.length:0.0} s");
        }

        private static bool Known(string ext) => ext == "wav" || ext == "ogg" || ext == "mp3";

        private static string Hash(byte[] bytes)
        {
            // The first 16 hex digits of SHA-256, that is 64 bits, in lowercase.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        // Play where the engine's sound does: through the same mixer, or the game's ambient mixer.
        // AudioMan may already be torn down (menu exit); a null mixer plays at full volume.
        public static UnityEngine.Audio.AudioMixerGroup Mixer(GameObject train)
        {
            RailMotion motion = train != null ? train.GetComponent<RailMotion>() : null;
            if (motion != null && motion.m_engine != null)
            {
                AudioSource source = motion.m_engine.GetComponent<AudioSource>();
                if (source != null && source.outputAudioMixerGroup != null) return source.outputAudioMixerGroup;
            }
            return AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
        }

        // The brake hiss, read once from the dll.
        public static AudioClip BrakeClip()
        {
            if (!brakeLoaded)
            {
                // Set before reading, so the resource is tried only once.
                brakeLoaded = true;
                using (Stream stream = Resource("brake.wav"))
                    if (stream != null) using (BinaryReader reader = new BinaryReader(stream)) brakeClip = Read(reader);
                RailPlugin.Log.LogInfo(brakeClip != null ? $"rail sparks: a brake sound of {brakeClip.length:0.0} s" : "rail sparks: brake.wav could not be read");
            }
            return brakeClip;
        }

        // The embedded file of that name, matched by its ending as the horn is, since a manifest
        // resource name may carry a prefix before the file name; null where the dll has none.
        private static Stream Resource(string file)
        {
            string name = typeof(Horn).Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(file));
            return name != null ? typeof(Horn).Assembly.GetManifestResourceStream(name) : null;
        }

        // A WAV embedded in the dll under the given name, read once. A null stays cached, so a dll
        // missing its sound is looked at once and said about once, and its source stays silent.
        private static readonly Dictionary<string, AudioClip> embedded = new Dictionary<string, AudioClip>();
        public static AudioClip Embedded(string file)
        {
            if (embedded.TryGetValue(file, out AudioClip cached)) return cached;
            AudioClip clip = null;
            using (Stream stream = Resource(file))
                if (stream != null) using (BinaryReader reader = new BinaryReader(stream)) clip = Read(reader);
            embedded[file] = clip;
            RailPlugin.Log.LogInfo(clip != null ? $"rail sounds: {file} is a sound of {clip.length:0.0} s" : $"rail sounds: the dll has no {file} of 16 bit samples, it stays silent");
            return clip;
        }

        // The horn embedded in the dll, read once. A dll that carries no horn is said about once and
        // leaves its trains silent.
        private static AudioClip Clip()
        {
            if (loaded) return clip;
            loaded = true;
            var assembly = typeof(Horn).Assembly;
            // Matched by its ending, since a manifest resource name carries a prefix before the
            // file name.
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("horn.wav"));
            if (resource == null)
            {
                RailPlugin.Log.LogWarning("rail horn: the dll has no horn.wav, trains stay silent");
                return null;
            }
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (BinaryReader reader = new BinaryReader(stream)) clip = Read(reader);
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

        // From the whistle lever: blows this machine's own sound, heard like any whistle.
        public static void Lever(ZDOID loco, Humanoid user)
        {
            Blow(loco, (user as Player)?.GetPlayerName() + " used its lever", Own);
        }

        // The horn key, while seated in a rail seat and not typing.
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class KeyPress
        {
            private static void Postfix()
            {
                Player me = Player.m_localPlayer;
                KeyboardShortcut key = Settings.HornKey;
                // The key works only from a valid rail seat.
                if (me == null || !(me.m_doodadController is RailSeat seat) || !seat.IsValid()) return;
                if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false)) return;
                // Every modifier must be down, and typing suppresses the key.
                if (!key.Modifiers.All(m => ZInput.GetKey(m, false)) || Legs.Typing()) return;
                Blow(seat.Loco, $"{me.GetPlayerName()} pressed {key}", Own);
            }
        }

    }

    // A whistle lever on the engine, which blows the user's own whistle.
    public class WhistleLever : MonoBehaviour, Hoverable, Interactable
    {
        // Pad around the mesh, so the lever is easy to aim at.
        private const float Margin = 0.2f;

        // What E aims at from the seat: the first hit that is not the player decides, and only a lever
        // in reach is used.
        public static bool UseFromSeat(Player player)
        {
            Ray ray = Vr.UseRay();
            // RaycastAll returns its hits in no set order, so they are sorted nearest first.
            foreach (RaycastHit hit in Physics.RaycastAll(ray.origin, ray.direction, 50f, player.m_interactMask).OrderBy(h => h.distance))
            {
                Rigidbody body = hit.collider.attachedRigidbody;
                if (body != null && body.gameObject == player.gameObject) continue;
                WhistleLever lever = hit.collider.GetComponent<WhistleLever>();
                // The first hit that is not the player decides. Anything that is not a lever in
                // reach ends the search with false.
                return lever != null && Vector3.Distance(player.m_eye.position, hit.point) < player.m_maxInteractDistance && lever.Interact(player, false, false);
            }
            return false;
        }

        // A collider fitted to the lever's mesh bounds, with the pad around it.
        public static void Add(Transform lever)
        {
            Mesh mesh = lever.GetComponent<MeshFilter>().sharedMesh;
            BoxCollider pad = lever.gameObject.AddComponent<BoxCollider>();
            // Without a mesh the collider keeps its default size. The Margin adds 0.1 on each
            // side.
            if (mesh != null) { pad.center = mesh.bounds.center; pad.size = mesh.bounds.size + Vector3.one * Margin; }
            lever.gameObject.AddComponent<WhistleLever>();
        }

        public string GetHoverText() => Text.Get("action_whistle");
        public string GetHoverName() => "";
        public float GetHoverOffset() => 0;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            RailLocomotive loco = GetComponentInParent<RailLocomotive>();
            // A held use does nothing, so holding the key does not repeat the whistle.
            if (hold || loco == null) return false;
            Horn.Lever(loco.Id, user);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
