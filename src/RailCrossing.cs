using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// A level crossing, put down like a building. bf_crossing_lights is the signal: two lamps that
/// flash and a bell that rings while a train is near. bf_crossing_barrier is the arm: it swings
/// down across the road while a train is near.
/// </summary>
public static class Crossing
{
    public const string Lights = "bf_crossing_lights";
    public const string Barrier = "bf_crossing_barrier";

    public static bool Is(string prefab) => prefab == Lights || prefab == Barrier;

    /// <summary>
    /// What watches this crossing: the track line it is by, where along it, and the spans of track
    /// within reach of it.
    /// </summary>
    public class Watch
    {
        public Line line;
        public float at;
        public readonly Dictionary<Line, (float from, float to)> reach = new();
        public int version = -1;
        public float distance = -1;
    }

    /// <summary>
    /// Rebuilds the watch only when the track graph's version or the crossing distance has changed.
    /// Example: distance 30, at 10 on a 100 m line gives a span of 0..40. Walking on from B gets 30
    /// - 90 &lt; 0 and stops; walking on from A carries on with 20 m.
    /// </summary>
    public static void Find(Vector3 point, Watch watch)
    {
        Graph.Update();
        var reaching = Settings.CrossingDistance;
        if (watch.version == Graph.Version && Mathf.Approximately(watch.distance, reaching)) return;
        watch.version = Graph.Version;
        watch.distance = reaching;
        watch.reach.Clear();
        watch.line = null;
        // With no track within 8 m, line stays null and Near answers false.
        if (!Graph.Nearest(point, 8f, out var line, out var at)) return;
        watch.line = line;
        watch.at = at;
        Add(watch, line, Mathf.Max(0, at - reaching), Mathf.Min(line.Length, at + reaching));
        Walk(watch, line, true, reaching - (line.Length - at));
        Walk(watch, line, false, reaching - at);
    }

    /// <summary>
    /// Follows the track beyond one end of a line, spending the metres left on each line it enters
    /// and recursing until none remain.
    /// </summary>
    private static void Walk(Watch watch, Line line, bool atB, float left)
    {
        if (left <= 0) return;
        foreach (var step in Graph.Next(line, atB))
        {
            var onto = step.line;
            var along = Mathf.Min(left, onto.Length);
            // Entered at A, the span is the first metres of the line; entered at B, it is the last
            // metres.
            var span = step.fromA ? (0f, along) : (onto.Length - along, onto.Length);
            // a span already covered is not walked again
            if (watch.reach.TryGetValue(onto, out var was) && was.from <= span.Item1 && was.to >= span.Item2) continue;
            Add(watch, onto, span.Item1, span.Item2);
            // Entering at A means leaving at B, so fromA is passed on as atB.
            Walk(watch, onto, step.fromA, left - onto.Length);
        }
    }

    /// <summary>
    /// Widens any span already held for the line to cover both, so the reach never shrinks within
    /// one build.
    /// </summary>
    private static void Add(Watch watch, Line line, float from, float to)
    {
        if (watch.reach.TryGetValue(line, out var was))
        {
            from = Mathf.Min(from, was.from);
            to = Mathf.Max(to, was.to);
        }
        watch.reach[line] = (from, to);
    }

    public static bool Near(Vector3 point, Watch watch)
    {
        Find(point, watch);
        if (watch.line == null) return false;
        var reaching = Settings.CrossingDistance;
        foreach (var zdo in Scan.Locomotives.Concat(Scan.Wagons))
        {
            var at = zdo.GetPosition();
            // A cheap distance cut before the graph lookup; the 8 m extra lets cars just beyond
            // the reach still be tested on the track.
            if ((at - point).sqrMagnitude > (reaching + 8) * (reaching + 8)) continue;
            // Allows half a metre past either edge of a span.
            if (Graph.Nearest(at, OnTrack, out var line, out var k) && watch.reach.TryGetValue(line, out var span) && k >= span.from - 0.5f && k <= span.to + 0.5f) return true;
        }
        return false;
    }

    public static readonly Vector3 Pin = new(0, 1.45f, 0);

    /// <summary>
    /// Two lamps on the lights post, each side of the arm. They flash one at a time.
    /// </summary>
    public static readonly Vector3[] Lamps = { new(0, 1.9f, -0.55f), new(0, 1.9f, 0.55f) };

    public static readonly Vector3 Bell = new(0, 3.62f, 0);
    public static readonly Quaternion Raised = Quaternion.AngleAxis(-90, Vector3.right);

    /// <summary>
    /// The arm, coming down, hits the characters under it, each once; with the setting for mobs only,
    /// players and tamed creatures are spared.
    /// </summary>
    public static void Hit(Transform root, Quaternion arm, HashSet<int> struck)
    {
        if (Settings.Hits == Hits.Nothing) return;
        var mobsOnly = Settings.Hits == Hits.MobsOnly;
        var mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
        var rotation = root.rotation * arm;
        var size = new Vector3(HitsBelow, 0.6f, 2.15f);
        // OverlapBox takes half extents, so the box is 0.6 by 1.2 by 4.3. Centred 2.15 along the
        // arm, it runs from the pin out to the arm's 4.3 m length, hanging just below the arm.
        foreach (var collider in Physics.OverlapBox(root.TransformPoint(Pin) + rotation * new Vector3(0, -size.y, size.z), size, rotation, mask))
        {
            var character = collider.GetComponentInParent<Character>();
            // A character is marked as struck before the mobs-only test, so a spared player is not
            // tested again on this approach.
            if (character == null || !struck.Add(character.gameObject.GetInstanceID())) continue;
            if (mobsOnly && (character.IsPlayer() || character.IsTamed())) continue;
            var at = new HitData { m_point = collider.bounds.center, m_dir = Vector3.down }; // through the top the arm came down
            at.m_damage.m_blunt = Damage; // it comes through the top, crushing
            character.Damage(at);
            RailPlugin.Log.LogInfo($"crossing: the barrier arm hits {character.m_name} for {Damage}");
        }
    }

    private const float ArmReach = 4.3f;
    public const float Swing = 4f;
    public const float Beat = 0.5f;
    private const float TrackReach = 8f;
    private const float OnTrack = 2.5f;
    private const float Damage = 15f;

    /// <summary>How far raised the arm may still be when it starts to hit.</summary>
    public const float HitsBelow = 0.30f;

    /// <summary>
    /// Fits the crossing behaviour to a new piece: a swinging arm with colliders for the barrier,
    /// or two lamps and a bell point for the lights.
    /// </summary>
    public static void Add(GameObject root, string prefab, System.Func<string, Vector3, Dictionary<string, Material>, Transform> part, Dictionary<string, Material> moving, Material iron)
    {
        var c = root.AddComponent<RailCrossing>();
        if (prefab == Barrier)
        {
            c.m_arm = part("crossing_arm", Pin, moving);
            part("crossing_stripes", Vector3.zero, Paint(iron, new Color(0.62f, 0.06f, 0.03f), 0)).SetParent(c.m_arm, false);
            foreach (var box in Models.Load("crossing_arm").boxes)
            {
                var collider = new GameObject("collider") { layer = root.layer };
                collider.transform.SetParent(c.m_arm, false);  // the arm is part of the barrier: its model goes with it
                collider.transform.localPosition = box.center;
                collider.transform.localRotation = box.rotation;
                collider.AddComponent<BoxCollider>().size = box.size;
            }
            c.m_arm.localRotation = Raised; // up until a train is near
            return;
        }
        // The lit lamp glows through emission; the dark one has none.
        c.m_lit = Paint(iron, new Color(1, 0.62f, 0.18f), 1.6f)["iron"];
        c.m_dark = Paint(iron, new Color(0.22f, 0.14f, 0.08f), 0)["iron"];
        c.m_lamps = new Renderer[Lamps.Length];
        c.m_lights = new Light[Lamps.Length];
        for (var i = 0; i < Lamps.Length; i++)
        {
            var lamp = part("crossing_lamp", Lamps[i], moving);
            c.m_lamps[i] = lamp.GetComponent<Renderer>();
            c.m_lamps[i].sharedMaterial = c.m_dark;
            var light = lamp.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1, 0.55f, 0.2f);
            light.range = 7;
            light.intensity = 1.6f;
            light.enabled = false; // the flash, and no light at all where nobody is near
            c.m_lights[i] = light;
        }
        var bell = new GameObject("bell") { layer = root.layer };
        bell.transform.SetParent(root.transform, false);
        bell.transform.localPosition = Bell;
        c.m_bell = bell.transform;
    }

    /// <summary>
    /// raised 1 is straight up (-90°) and 0 is down; 0.5 gives -45°.
    /// </summary>
    public static Quaternion Arm(float raised) => Quaternion.AngleAxis(-90 * raised, Vector3.right);

    private static Dictionary<string, Material> Paint(Material source, Color color, float glow)
    {
        // The source material is copied, so the shared iron keeps its own colour.
        var material = new Material(source) { name = "bf_crossing", color = color, mainTexture = null };
        if (glow > 0)
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * glow);
        }
        return new() { ["iron"] = material };
    }

    /// <summary>A looping bell heard up to forty metres out.</summary>
    public static AudioSource BellSource(GameObject at)
    {
        var clip = Horn.Embedded("bell.wav");
        if (clip == null) return null;
        var source = at.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 8;
        source.maxDistance = BellReach;
        source.volume = 0.5f;
        source.playOnAwake = false;
        source.loop = true; // play it for as long as it sounds, so it never falls silent mid-ring
        source.outputAudioMixerGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
        return source;
    }

    private const float BellNear = 8;
    private const float BellReach = 40;

    private const float BellVolume = 0.5f;
}

/// <summary>
/// The crossing itself: it checks for a locomotive or a wagon on the track within reach, lowers
/// this crossing's arm while a train is near, and flashes its lamps and rings its bell meanwhile.
/// </summary>
public class RailCrossing : MonoBehaviour
{
    public Transform m_arm; // the pivot, whose rotation is the whole barrier's; no pivot on the lights
    public Renderer[] m_lamps;
    public Light[] m_lights;
    public Material m_lit, m_dark; // the shared materials replace the renderer's, so remember both or it never goes back out
    public Transform m_bell; // null on the barrier
    private ZNetView m_nview;

    private readonly Crossing.Watch watch = new(); // which line this is by
    private float nextLook, raised = 1f;
    private int beat = -1;
    private bool near;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (Time.time >= nextLook)
        {
            // The track is looked over four times a second, not every frame.
            nextLook = Time.time + 0.25f;
            var now = Crossing.Near(transform.position, watch);
            if (now != near)
            {
                near = now;
                RailPlugin.Log.LogInfo($"crossing {m_nview.GetZDO().m_uid} {Utils.GetPrefabName(gameObject)}: {(near ? "a train is near" : "no train is near")}");
                if (near) struck.Clear(); // a new approach can strike the same row again
            }
        }
        if (m_arm != null) Swing();
        // A batch-mode instance skips the lamps and the bell.
        if (m_lamps != null && !Application.isBatchMode) Lamps();
    }

    private void Swing()
    {
        var goal = near ? 0f : 1f;
        // Once the arm reaches its goal, nothing is rotated again until near changes.
        if (Mathf.Approximately(raised, goal)) return;
        // A full swing takes Crossing.Swing seconds, 4 s from up to down.
        raised = Mathf.MoveTowards(raised, goal, Time.deltaTime / Crossing.Swing);
        var rotation = Crossing.Arm(raised);
        m_arm.localRotation = rotation;
        // Only the owner deals damage, so a character is hit by one client and not by every
        // client.
        if (near && raised < Crossing.HitsBelow && m_nview.IsOwner()) Crossing.Hit(transform, rotation, struck);
    }

    private void Lamps()
    {
        // The beat counts half seconds while a train is near, and -1 means dark. Even beats light
        // lamp 0 and odd beats lamp 1.
        var on = near ? Mathf.FloorToInt(Time.time / Crossing.Beat) : -1;
        if (on == beat) return;
        beat = on;
        for (var i = 0; i < m_lamps.Length; i++)
        {
            var lit = on >= 0 && on % 2 == i;
            m_lamps[i].sharedMaterial = lit ? m_lit : m_dark;
            m_lights[i].enabled = lit;
        }
        if (m_bell == null) return;
        // The bell source is made on the first ring. If the clip is missing it stays null and is
        // tried again on the next beat.
        if (bell == null && on >= 0) bell = Crossing.BellSource(m_bell.gameObject);
        if (bell != null && bell.isPlaying != on >= 0)
        {
            if (on >= 0) bell.Play(); else bell.Stop();
        }
    }

    private AudioSource bell;

    /// <summary>The characters the arm has already hit on this approach.</summary>
    private readonly HashSet<int> struck = new();
}
