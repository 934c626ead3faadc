/*
 * Decides when a level crossing's barrier and lamps act, and drives them. Find maps, for each
 * track line, the stretch of distance along it to watch: out from the nearest track and from every
 * line across the road, walking onto the following lines until the crossing distance runs out. It
 * keeps the result in a Watch until the graph version or the settings change. RailCrossing polls
 * Near four times a second against every locomotive and wagon, then each frame swings the arm,
 * hits characters under it near the bottom, and alternates the lamps and the bell. Add builds the
 * arm and its colliders, or the lamps, lights and bell point, depending on the prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// A level crossing: the barrier lowers and the lamps flash while a train is near, and the arm hits what it falls on.
//
// It watches the tracks in the track graph near the crossing and along the road across it.
public static class Crossing
{
    public const string Lights = "bf_crossing_lights";
    public const string Barrier = "bf_crossing_barrier";

    // How far the arm reaches out from its pin.
    private const float ArmReach = 4.3f;
    /// <summary>
    /// Seconds for a full swing, as Swing moves the raised fraction by frame time divided by this.
    /// </summary>
    public const float Swing = 4.0f;
    /// <summary>
    /// Seconds each lamp stays lit before the other takes over.
    /// </summary>
    public const float Beat = 0.5f;

    // How far from the crossing the track it stands on is looked for.
    private const float TrackReach = 8f;

    // The half width and the height of the volume along the road in which crossed lines are looked for.
    private const float RoadSide = 1f;
    private const float RoadHeight = 3f;

    // How close to a line a wagon without a loaded cursor has to be to count as on it.
    private const float OnTrack = 2.5f;

    private const float Damage = 15f;

    /// <summary>
    /// The raised fraction below which the arm hits, and half the width of the hit box across the arm.
    /// </summary>
    public const float HitsBelow = 0.3f;

    /// <summary>
    /// Full bell volume within 8 m, fading linearly to silence at 40 m.
    /// </summary>
    private const float BellNear = 8f;
    private const float BellReach = 40f;
    private const float BellVolume = 0.5f;

    public static bool Is(string prefab) => prefab == Lights || prefab == Barrier;

    // The pin of the arm, the lamps and the bell, shared between the placement preview and the live piece.
    public static readonly Vector3 Pin = new(0.0f, 1.45f, 0.0f);
    public static readonly Vector3[] Lamps = { new(0.0f, 1.9f, -0.55f), new(0.0f, 1.9f, 0.55f) };
    public static readonly Vector3 Bell = new(0.0f, 3.62f, 0.0f);
    /// <summary>
    /// The arm's upright pose; Arm(1) gives the same rotation.
    /// </summary>
    public static readonly Quaternion Raised = Quaternion.AngleAxis(-90.0f, Vector3.right);

    // Remembers how far along each line a crossing watches, recomputed only when the tracks or the settings change.
    public class Watch
    {
        /// <summary>
        /// For each line, the merged span watched along it, as distances from its A end.
        /// </summary>
        public readonly Dictionary<Line, (float From, float To)> reach = new();
        /// <summary>
        /// For a line and the end it was entered from, the most distance left on entry; Walk skips
        /// entries that bring no more and so ends on looping track.
        /// </summary>
        public readonly Dictionary<(Line, bool), float> walked = new();
        /// <summary>
        /// Starts that fell outside what was already watched; RailCrossing logs it when it changes.
        /// </summary>
        public int tracks;

        // What the watch was computed with, so that it is not walked again while neither has changed.
        public int version = -1;
        public float distance = -1;
        public float width = -1;
    }

    // Watches along the track the crossing stands on and along every line crossing the road, out to the crossing distance.
    public static void Find(Vector3 point, Vector3 road, Watch watch)
    {
        // The graph is updated before the version check, so a changed graph forces a new walk.
        Graph.Update();

        float distance = Settings.CrossingDistance;
        float width = Settings.CrossingWidth;
        if (watch.version == Graph.Version && Mathf.Approximately(watch.distance, distance) && Mathf.Approximately(watch.width, width))
        {
            return;
        }

        watch.version = Graph.Version;
        watch.distance = distance;
        watch.width = width;
        watch.reach.Clear();
        watch.walked.Clear();
        watch.tracks = 0;

        // The track the crossing is built on.
        if (Graph.Nearest(point, TrackReach, out Line track, out float at))
        {
            Start(watch, track, at, distance);
        }

        // Every line over the road.
        road.y = 0;
        if (road.sqrMagnitude > 1e-6f)
        {
            road.Normalize();
            // The probe runs width either side of the crossing, so its total length is twice the
            // width.
            foreach ((Line line, float s) in Graph.Crossed(point - road * width, point + road * width, RoadSide, RoadHeight))
            {
                Start(watch, line, s, distance);
            }
        }
    }

    private static void Start(Watch watch, Line line, float at, float distance)
    {
        // Counted as a new track only when the point is not already inside that line's span.
        if (!watch.reach.TryGetValue(line, out (float, float) reach) || at < reach.Item1 || at > reach.Item2)
        {
            watch.tracks++;
        }
        Add(watch, line, Mathf.Max(0, at - distance), Mathf.Min(line.Length, at + distance));
        // With distance 50, a 30 long line and the crossing at 10, the span is 0 to 30, and 30 is
        // left past B and 40 past A.
        Walk(watch, line, true, distance - (line.Length - at));
        Walk(watch, line, false, distance - at);
    }

    // Reaches past the end of a line onto the lines that follow it, for what is left of the distance.
    private static void Walk(Watch watch, Line line, bool atB, float left)
    {
        if (left <= 0)
        {
            return;
        }
        foreach (Step step in Graph.Next(line, atB))
        {
            Line to = step.line;
            if (watch.walked.TryGetValue((to, step.fromA), out float done) && done >= left)
            {
                continue;
            }
            watch.walked[(to, step.fromA)] = left;

            // A line entered from A is covered from A onwards, one entered from B up to B.
            float over = Mathf.Min(left, to.Length);
            (float from, float end) = step.fromA ? (0, over) : (to.Length - over, to.Length);
            Add(watch, to, from, end);
            // Entering from A leaves through B, so fromA becomes atB: 12 left on entering a 30
            // long line from B covers 18 to 30, and the remaining -18 stops the walk.
            Walk(watch, to, step.fromA, left - to.Length);
        }
    }

    private static void Add(Watch watch, Line line, float from, float to)
    {
        if (watch.reach.TryGetValue(line, out (float, float) reach))
        {
            // Merging keeps the covering span, so two separate stretches of one line also watch
            // the gap: 0 to 5 and 20 to 25 become 0 to 25.
            from = Mathf.Min(from, reach.Item1);
            to = Mathf.Max(to, reach.Item2);
        }
        watch.reach[line] = (from, to);
    }

    // Whether any locomotive or wagon is on a watched stretch of track.
    public static bool Near(Vector3 point, Vector3 road, Watch watch)
    {
        Find(point, road, watch);
        if (watch.reach.Count == 0)
        {
            return false;
        }
        // A cheap distance cut before any track lookup: distance 50 and width 5 give 50 + max(8,
        // 9) = 59.
        float range = Settings.CrossingDistance + Mathf.Max(TrackReach, watch.width + RoadSide + RoadHeight);
        foreach (ZDO zdo in RailObjects.Locomotives().Concat(RailObjects.Wagons()))
        {
            if ((zdo.GetPosition() - point).sqrMagnitude > range * range)
            {
                continue;
            }
            // Uses the vehicle's stored cursor when it loads, otherwise its nearest line within
            // 2.5; either way the span gets half a metre of slack at both ends.
            if (Train.Load(zdo, out TrackCursor cursor))
            {
                (Line line, float at) = (cursor.line, cursor.s);
                if (watch.reach.TryGetValue(line, out (float, float) reach) && at >= reach.Item1 - 0.5f && at <= reach.Item2 + 0.5f)
                {
                    return true;
                }
            }
            else if (Graph.Nearest(zdo.GetPosition(), OnTrack, out Line line, out float at)
                && watch.reach.TryGetValue(line, out (float, float) reach) && at >= reach.Item1 - 0.5f && at <= reach.Item2 + 0.5f)
            {
                return true;
            }
        }
        return false;
    }

    // Hit any character under the arm, once per character however many of its colliders are in the way.
    public static void Hit(Transform root, Quaternion arm, HashSet<int> struck)
    {
        if (Settings.Hits == Hits.Nothing)
        {
            return;
        }

        bool mobs = Settings.Hits == Hits.MobsOnly;

        // Characters only.
        int mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
        Quaternion rotation = root.rotation * arm;
        Vector3 half = new(HitsBelow, 0.6f, ArmReach / 2);
        // The box is 0.6 wide and 1.2 tall, hanging below the arm from the pin out to its full 4.3
        // reach, and turns with the arm.
        foreach (Collider collider in Physics.OverlapBox(root.TransformPoint(Pin) + rotation * new Vector3(0, -half.y, half.z), half, rotation, mask))
        {
            // Characters are marked before the mobs check, so a spared player is also passed over
            // for the rest of that lowering.
            if (collider.GetComponentInParent<Character>() is not Character character || !struck.Add(character.gameObject.GetInstanceID()))
            {
                continue;
            }
            // With mobs only, players and tamed creatures are spared.
            if (mobs && (character.IsPlayer() || character.IsTamed()))
            {
                continue;
            }
            HitData hit = new()
            {
                m_point = collider.bounds.center,
                m_dir = Vector3.down
            };
            // 15 blunt damage, aimed downward at the middle of the collider that was hit.
            hit.m_damage.m_blunt = Damage;
            character.Damage(hit);
            RailPlugin.Log.LogInfo($"crossing: the barrier arm hits {character.m_name} for {Damage}");
        }
    }

    public static void Add(GameObject root, string prefab, Func<string, Vector3, Dictionary<string, Material>, Transform> part, Dictionary<string, Material> moving, Material iron)
    {
        RailCrossing crossing = root.AddComponent<RailCrossing>();
        if (prefab == Barrier)
        {
            crossing.m_arm = part("crossing_arm", Pin, moving);

            // Red stripes on the arm.
            part("crossing_stripes", Vector3.zero, Paint(iron, new Color(0.62f, 0.06f, 0.03f), 0)).SetParent(crossing.m_arm, false);

            // One collider per box of the arm's model.
            foreach (Models.Box box in Models.Load("crossing_arm").boxes)
            {
                GameObject collider = new("collider") { layer = root.layer };
                // Colliders on the arm follow its rotation and share the root's layer.
                collider.transform.SetParent(crossing.m_arm, false);
                collider.transform.localPosition = box.center;
                collider.transform.localRotation = box.rotation;
                collider.AddComponent<BoxCollider>().size = box.size;
            }

            // Starts raised.
            crossing.m_arm.localRotation = Raised;
            return;
        }

        // The lit copy glows at 1.6 times its colour and the dark one does not; Lamps swaps them
        // onto the lamp renderers.
        crossing.m_lit = Paint(iron, new Color(1.0f, 0.62f, 0.18f), 1.6f)["iron"];
        crossing.m_dark = Paint(iron, new Color(0.22f, 0.14f, 0.08f), 0)["iron"];
        crossing.m_lamps = new Renderer[Lamps.Length];
        crossing.m_lights = new Light[Lamps.Length];
        for (int i = 0; i < Lamps.Length; i++)
        {
            Transform lamp = part("crossing_lamp", Lamps[i], moving);

            // Lamps start dark.
            crossing.m_lamps[i] = lamp.GetComponent<Renderer>();
            crossing.m_lamps[i].sharedMaterial = crossing.m_dark;

            // One point light per lamp.
            Light light = lamp.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.55f, 0.2f);
            light.range = 7;
            light.intensity = 1.6f;

            // Switched on only while the lamp is lit.
            light.enabled = false;
            crossing.m_lights[i] = light;
        }

        // Only a position; the audio source is added when the bell first rings.
        GameObject bell = new("bell") { layer = root.layer };
        bell.transform.SetParent(root.transform, false);
        bell.transform.localPosition = Bell;
        crossing.m_bell = bell.transform;
    }

    // Swung to the lifted angle, shared between the moving arm and the hit.
    public static Quaternion Arm(float raised) => Quaternion.AngleAxis(-90 * raised, Vector3.right);

    private static Dictionary<string, Material> Paint(Material source, Color color, float glow)
    {
        Material paint = new(source)
        {
            name = "bf_crossing",
            color = color,
            mainTexture = null
        };
        if (glow > 0)
        {
            paint.EnableKeyword("_EMISSION");
            paint.SetColor("_EmissionColor", color * glow);
        }
        // Keyed "iron", the form in which the part callback takes materials.
        return new() { ["iron"] = paint };
    }

    // A looping 3D bell source on the ambient mixer, or null when the clip is missing.
    public static AudioSource BellSource(GameObject at)
    {
        AudioClip clip = Horn.Embedded("bell.wav");
        if (clip == null)
        {
            return null;
        }

        AudioSource source = at.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = BellNear;
        source.maxDistance = BellReach;
        source.volume = BellVolume;
        source.playOnAwake = false;
        source.loop = true;

        // Plays through the ambient mixer when AudioMan exists, otherwise through the default
        // output.
        source.outputAudioMixerGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
        return source;
    }
}

public class RailCrossing : MonoBehaviour
{
    private readonly Crossing.Watch watch = new();
    private int tracks = -1; // The last count logged, to only log when it changes.

    // Raised while no train is near, lowered while one is.
    private float raised = 1;

    // The last lamp beat shown, -1 while dark.
    private int beat = -1;

    // Bodies already struck by the arm, so that anything under it is hit once.
    private readonly HashSet<int> struck = new();

    private ZNetView m_nview;
    public Transform m_arm;
    public Renderer[] m_lamps;
    public Light[] m_lights;
    public Material m_lit;
    public Material m_dark;
    public Transform m_bell;
    /// <summary>
    /// Time of the next poll of Near.
    /// </summary>
    private float nextLook;
    /// <summary>
    /// The last poll's answer, which Swing and Lamps read every frame in between.
    /// </summary>
    private bool near;

    private AudioSource bell;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        // Polls every 0.25 s; Find reuses the cached watch, so most polls only scan vehicles.
        if (Time.time >= nextLook)
        {
            nextLook = Time.time + 0.25f;
            bool watching = Crossing.Near(transform.position, transform.right, watch);
            if (watch.tracks != tracks)
            {
                tracks = watch.tracks;
                RailPlugin.Log.LogInfo($"crossing {m_nview.GetZDO().m_uid} {Utils.GetPrefabName(gameObject)}: watches {tracks} {(tracks == 1 ? "track" : "tracks")}");
            }
            if (watching != near)
            {
                near = watching;
                RailPlugin.Log.LogInfo($"crossing {m_nview.GetZDO().m_uid} {Utils.GetPrefabName(gameObject)}: {(near ? "a train is near" : "no train is near")}");

                // Each lowering may hit a body again.
                if (near)
                {
                    struck.Clear();
                }
            }
        }

        if (m_arm != null)
        {
            Swing();
        }
        // No lamps in batch mode, where nothing is drawn.
        if (m_lamps != null && !Application.isBatchMode)
        {
            Lamps();
        }
    }

    // Lifts while no train is near and drops while one is.
    private void Swing()
    {
        float target = near ? 0.0f : 1.0f;
        if (Mathf.Approximately(raised, target))
        {
            return;
        }

        // Moves by deltaTime / 4 per frame, so a full travel takes 4 s at any frame rate.
        raised = Mathf.MoveTowards(raised, target, Time.deltaTime / Crossing.Swing);
        Quaternion arm = Crossing.Arm(raised);
        m_arm.localRotation = arm;

        // Only the owner hits, and only while the arm is coming down near the bottom.
        if (near && raised < Crossing.HitsBelow && m_nview.IsOwner())
        {
            Crossing.Hit(transform, arm, struck);
        }
    }

    // Alternates the lamps while a train is near, and rings the bell meanwhile.
    private void Lamps()
    {
        // Whole beats rather than true/false, so the two lamps can alternate.
        int on = near ? Mathf.FloorToInt(Time.time / Crossing.Beat) : -1;
        // Changes happen only on a new beat, so the dark state is applied once and then left.
        if (on == beat)
        {
            return;
        }
        beat = on;

        for (int i = 0; i < m_lamps.Length; i++)
        {
            // At time 3.2 the beat is 6 and lamp 0 lights; at 3.6 it is 7 and lamp 1 lights. Only
            // lamps 0 and 1 can ever light.
            bool lit = on >= 0 && on % 2 == i;
            m_lamps[i].sharedMaterial = lit ? m_lit : m_dark;
            m_lights[i].enabled = lit;
        }

        if (m_bell == null)
        {
            return;
        }
        // Created on the first lit beat; it stays null when the clip is missing.
        if (bell == null && on >= 0)
        {
            bell = Crossing.BellSource(m_bell.gameObject);
        }
        // Plays or stops only when the bell's state differs from the lamps'.
        if (bell != null && bell.isPlaying != on >= 0)
        {
            if (on >= 0)
            {
                bell.Play();
            }
            else
            {
                bell.Stop();
            }
        }
    }
}
