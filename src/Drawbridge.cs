namespace Belvodex;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// The drawbridge is two leaves and a frame. Its position is one number, the share of its swing it has made upwards: 0 lies flat,
/// 1 is raised. Its start and its start time are kept in the piece, and the number is computed from them, so every client at
/// the bridge knows where it is without waiting for new values to be saved.
public static class Drawbridge
{
    /// The piece's prefab name, and the names it replicates its settled state under.
    public const string Prefab = "bf_track_drawbridge";

    public const string Up = "bf_bridge_up"; // which way the bridge is going
    public const string From = "bf_bridge_from"; // the share of travel where that swing began
    public const string Since = "bf_bridge_since"; // when it began, as ticks
    public const string SentBy = "bf_sent_by"; // the user who sent the train, so it can be told the bridge holds it
    public const string Toggle = "bf_bridge_toggle"; // the RPC the levers raise on the owner

    /// Seconds for a swing to travel, each way.
    public const float Swing = 8;

    /// Below this share a lowering leaf strikes what is under it.
    private const float HitsFrom = 0.3f;

    /// What a leaf takes from a creature or a viking standing beneath it while it comes down.
    private const float Damage = 200;

    /// The length of the deck, where the hinge sits along it, and how far the rails reach over it.
    public const float Length = 16;
    private const float HingeZ = 0, RailsOver = 0;

    /// The hinge's height.
    private const float HingeY = 0.34f;

    /// The chain's eye on the leaf, measured from the hinge.
    private const float EyeZ = 4, EyeY = -0.09f;

    /// Where the sheaves sit, across, along and up.
    private const float ChainX = 1.42f, SheaveZ = -1.2f, SheaveY = SheaveZ + 11.25f;

    /// The sheave's radius.
    private const float SheaveRadius = 0.5f;

    /// The sheave's gear against the frame's beam.
    private const float GearX = -0.12f, GearReach = 0.3959798f;

    /// The pinion turns this many times to one turn of the sheave.
    private const float Ratio = 3;

    /// The two hook links lap either side of the sheave, that far apart.
    private const float HookGap = 0.5f;

    /// The course of one link.
    private const float Link = 0.22f;

    /// How far below a leaf it strikes while it comes down.
    private const float HitsUnder = 0.3f;

    /// Levers beside each end of the frame.
    public static readonly Vector3[] Levers = { new(2.2f, 1.075f, -1.575f), new(2.2f, 1.075f, Length + 1.575f) };

    /// The half size of the box a lowering leaf strikes through.
    private static readonly Vector3 LeafHalf = new(1.45f, 1.2f, 4);

    /// The trains whose users were already told that a bridge holds them, so each is told once until the hold ends.
    private static readonly HashSet<ZDOID> told = new();

    public static bool Is(ZDO zdo) => zdo != null && zdo.GetPrefab() == Hash;

    /// The hash of the piece itself, computed once.
    public static readonly int Hash = "bf_track_drawbridge".GetStableHashCode();

    /// A creak point, at the sheaves of one end.
    public static Vector3 Creak(int end) => new(0f, SheaveY, Along(end, SheaveZ));

    /// The two sounds the bridge is played through, taken from the game's own drawbridge. Lowers plays going down and Raises
    /// coming up; nothing when the game has no drawbridge.
    public static void FindSounds(Dictionary<string, GameObject> byName)
    {
        string Names(EffectList list) => string.Join(", ", list.m_effectPrefabs.Where(e => e.m_prefab).Select(e => e.m_prefab.name));

        var door = byName.TryGetValue("piece_drawbridge", out var gate) ? gate.GetComponent<Door>() : null;
        Lowers = door ? door.m_openEffects : new EffectList();
        Raises = door ? door.m_closeEffects : new EffectList();
        RailPlugin.Log.LogInfo(door
            ? $"drawbridge sounds from piece_drawbridge: down {Names(Lowers)}, up {Names(Raises)}"
            : "the game has no piece_drawbridge, the drawbridge swings with no sound");
    }

    public static EffectList Lowers = new(), Raises = new();

    private static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;

    /// How far up the bridge has swung, 0 flat and 1 raised. The number is computed from the piece's state and the time its
    /// swing began, so a client arriving late reads the same number the one who ran the lever does.
    public static float Share(ZDO zdo)
    {
        bool up = zdo.GetBool(Up);
        // An unset From defaults to the end the bridge is leaving, so a piece never turned reads 1
        // going down and settles flat.
        float from = zdo.GetFloat(From, up ? 0 : 1);
        long since = zdo.GetLong(Since);
        // With no start time the swing counts as long finished, so a fresh piece reads its settled
        // end at once. Example: From 0.25, going up, 4 seconds in gives 0.25 + 4/8 = 0.75.
        float seconds = since == 0 ? Swing : (float)TimeSpan.FromTicks(Now - since).TotalSeconds;
        // The clamp stops the share at either end however long ago the swing began.
        return Mathf.Clamp01(from + (up ? 1 : -1) * seconds / Swing);
    }

    /// Whether the line is a drawbridge that is not lying flat, and so holds a train.
    public static bool Holds(Line line)
    {
        ZDO zdo = line != null ? ZDOMan.instance.GetZDO(line.piece) : null;
        // The small margin treats a share that has reached 0 as flat, so a train is let over once
        // the leaves settle.
        return Is(zdo) && Share(zdo) > 0.001f;
    }

    /// Run the lever: the swing so far becomes where it starts, the clock starts, and the direction turns over.
    public static void Turn(ZDO zdo)
    {
        // The share is read before Up flips, so a lever run mid-swing reverses from where the
        // leaves are and does not jump.
        zdo.Set(From, Share(zdo));
        zdo.Set(Since, Now);
        zdo.Set(Up, !zdo.GetBool(Up));
    }

    /// Whether a locomotive or a wagon stands on the deck.
    public static bool Carries(ZDO bridge)
    {
        Quaternion turn = bridge.GetRotation();
        Vector3 origin = bridge.GetPosition();
        return Scan.Locomotives.Concat(Scan.Wagons).Any(body =>
        {
            Vector3 local = Quaternion.Inverse(turn) * (body.GetPosition() - origin);
            // The deck box reaches 1.5 past either end and 2 to each side, in the bridge's own
            // frame, so a body at the lip counts as carried.
            return local.z > -1.5f && local.z < Length + 1.5f && Mathf.Abs(local.x) < 2 && Mathf.Abs(local.y) < 4;
        });
    }

    /// <summary>
    /// The eye turns with the leaf about the hinge: a plain rotation of (EyeZ, EyeY) by the angle,
    /// then moved to the hinge.
    /// </summary>
    private static Vector2 Eye(float angle) => new(HingeZ + EyeZ * Mathf.Cos(angle) - EyeY * Mathf.Sin(angle),
        HingeY + EyeZ * Mathf.Sin(angle) + EyeY * Mathf.Cos(angle));

    private static (float start, float length) Front(float angle)
    {
        // The chain leaves the eye on a straight line tangent to the sheave; the tangent point's
        // angle is the bearing to the eye plus acos(radius/distance).
        Vector2 to = Eye(angle) - new Vector2(SheaveZ, SheaveY);
        float far = to.magnitude;
        // The straight run is the tangent length, sqrt(distance² − radius²); this needs the eye
        // outside the sheave's circle, or Acos and Sqrt yield NaN.
        return (Mathf.Atan2(to.y, to.x) + Mathf.Acos(SheaveRadius / far), Mathf.Sqrt(far * far - SheaveRadius * SheaveRadius));
    }

    /// <summary>
    /// The arc of chain on the sheave, from the tangent angle round to the top-back at π.
    /// </summary>
    private static float Wrap(float off) => SheaveRadius * (Mathf.PI - off);

    /// How far the weight hangs below the sheave: the chain the flat bridge runs from the eye round the sheave, less what this
    /// angle runs.
    private static float Back(float angle)
    {
        var (flatStart, flatLength) = Front(0);
        var (start, length) = Front(angle);
        // The chain's whole length is fixed: what the flat bridge runs to the sheave, plus 0.5 of
        // hang, less what this angle runs. At angle 0 this gives 0.5 exactly.
        return flatLength + Wrap(flatStart) + 0.5f - length - Wrap(start);
    }

    /// A point on the chain and its direction, where (at) runs from the eye: it lies straight between the eye and the sheave's
    /// front, then round the sheave, and past the sheave it hangs straight down to the weight.
    private static (Vector2 point, Vector2 direction) OnChain(float angle, float at)
    {
        var (start, length) = Front(angle);
        Vector2 sheave = new(SheaveZ, SheaveY);
        Vector2 meet = sheave + SheaveRadius * new Vector2(Mathf.Cos(start), Mathf.Sin(start));
        Vector2 eye = Eye(angle);
        if (at <= length)
        {
            // The step has unit length, so it is both the per-meter advance and the chain's
            // direction on this run.
            Vector2 step = (meet - eye) / length;
            return (eye + step * at, step);
        }
        float furled = Wrap(start);
        if (at <= length + furled)
        {
            // Arc length over radius gives the angle turned past the tangent point.
            float gone = start + (at - length) / SheaveRadius;
            return (sheave + SheaveRadius * new Vector2(Mathf.Cos(gone), Mathf.Sin(gone)),
                new Vector2(-Mathf.Sin(gone), Mathf.Cos(gone)));
        }
        // Past the sheave the chain hangs straight down at the weight's line along the deck.
        return (new(-1.7f, SheaveY - (at - length - furled)), Vector2.down);
    }

    /// A coordinate along the deck from one end: the far end flips it.
    private static float Along(int end, float z) => end == 0 ? z : Length - z;

    /// A wheel's turn at one end and side of the bridge.
    private static Quaternion Wheel(int end, float side, float spin)
    {
        // The far end is mirrored, so its wheels spin the other way to move together.
        float degrees = (end == 0 ? spin : -spin) * Mathf.Rad2Deg;
        return side > 0
            ? Quaternion.AngleAxis(degrees, Vector3.right)
            : Quaternion.Euler(0, 180, 0) * Quaternion.AngleAxis(-degrees, Vector3.right);
    }

    public struct Pose
    {
        public Quaternion[] leaves;
        public (Vector3 at, Quaternion turn)[] sheaves, pinions;
        public Vector3[] weights;
        public List<(Vector3 at, Quaternion turn)> links;
    }

    /// Where every part is with the deck that far up, in the bridge's own frame.
    public static Pose At(float share)
    {
        float angle = share * Mathf.PI / 2;
        float back = Back(angle);
        // Spin is zero with the bridge flat, where the hang is 0.5, and grows as chain is drawn
        // over the sheave.
        float spin = -(back - 0.5f) / SheaveRadius;
        Pose pose = new() { leaves = new[] { Quaternion.AngleAxis(-share * 90, Vector3.right), Quaternion.Euler(0, 180, 0) * Quaternion.AngleAxis(-share * 90, Vector3.right) },
            sheaves = new (Vector3, Quaternion)[4], pinions = new (Vector3, Quaternion)[4], weights = new Vector3[4], links = new() };
        var (start, length) = Front(angle);
        // Total chain to draw links along: the straight run, the arc and the hang down to the
        // weight.
        float taken = length + Wrap(start) + back;
        int at = 0;
        for (int side = 0; side < 2; side++)
        {
            foreach (float across in new[] { -1f, 1f })
            {
                pose.sheaves[at] = (new(across * ChainX, SheaveY, Along(side, SheaveZ)), Wheel(side, across, spin));
                // The pinion turns Ratio times against the sheave; the π/8 offset sets its teeth
                // against the gear's.
                pose.pinions[at] = (new(across * 1.3f, 9.65402f, Along(side, -0.8040203f)), Wheel(side, across, -Ratio * spin + Mathf.PI / 8));
                pose.weights[at] = new(across * ChainX, SheaveY - back, Along(side, -1.7f));
                // One link per course of chain, each turned a quarter against the one before it.
                for (int done = 0; Link * (done + 1) <= taken && done < 1000; done++)
                {
                    var (point, direction) = OnChain(angle, Link * (done + 0.5f));
                    // On the far end the along-deck axis is flipped, so the direction's along part
                    // is negated too.
                    Vector3 forward = new(0, direction.y, side == 0 ? direction.x : -direction.x);
                    // A link hanging near vertical would make LookRotation with up degenerate, so
                    // right is used as its up instead.
                    Quaternion turn = Quaternion.LookRotation(forward, Mathf.Abs(forward.y) > 0.99f ? Vector3.right : Vector3.up);
                    Vector3 place = new(across * ChainX, point.y, Along(side, point.x));
                    pose.links.Add((place, turn * Quaternion.Euler(0, 0, done % 2 == 0 ? 0 : 90)));
                }
                at++;
            }
        }
        return pose;
    }

    /// The visual and its working parts, put on the piece's root.
    public static void Add(GameObject root, Func<string, Transform> part)
    {
        var bridge = root.AddComponent<RailDrawbridge>();
        int layer = root.layer;
        for (int side = 0; side < 2; side++)
        {
            // The pivot is the hinge, so rotating the leaf keeps the hinge fixed.
            Transform leaf = part("track_drawbridge_leaf");
            // Each leaf hinges at its own end of the deck, the far one mirrored by Along.
            leaf.localPosition = new(0, HingeY, Along(side, 0));

            // The leaf's colliders, from the boxes of its model.
            foreach (var box in Models.Load("track_drawbridge_leaf").boxes)
            {
                GameObject hull = new("collider") { layer = layer };
                hull.transform.SetParent(leaf, false);
                hull.transform.localPosition = box.center;
                hull.transform.localRotation = box.rotation;
                hull.AddComponent<BoxCollider>().size = box.size;
            }

            bridge.m_leaves[side] = leaf;

            Transform lever = part("lever");
            lever.localPosition = Levers[side];

            // The lever itself is all render: this grip carries its hover and use.
            GameObject grip = new("lever_grip") { layer = layer };
            grip.transform.SetParent(root.transform, false);
            grip.transform.localPosition = Levers[side] + new Vector3(0, 0.2f, 0);
            grip.AddComponent<BoxCollider>().size = new(0.5f, 0.9f, 0.5f);
            grip.AddComponent<BridgeLever>();
            bridge.m_levers[side] = lever;
        }
        for (int i = 0; i < 4; i++)
        {
            bridge.m_sheaves[i] = part("track_drawbridge_sheave");
            bridge.m_pinions[i] = part("track_drawbridge_pinion");
            bridge.m_weights[i] = part("track_drawbridge_weight");
        }
        bridge.m_link = part("track_drawbridge_link");
        // This link is only a template for the copies made in Update, so it stays hidden.
        bridge.m_link.gameObject.SetActive(false);
    }

    /// Tells the user who sent a train, once, that a drawbridge holds it; forgotten as soon as the hold ends.
    public static void Note(ZDO loco, bool sent, ZDOID blocker, float free)
    {
        // The note is forgotten when the train is not sent, has room (3 or more), or is held by
        // something other than a drawbridge, so a later hold is told anew.
        if (!sent || free >= 3 || !Is(ZDOMan.instance.GetZDO(blocker)))
        {
            told.Remove(loco.m_uid);
        }
        else if (loco.GetLong(SentBy) is var by && by != 0 && told.Add(loco.m_uid))
        {
            Network.Tell(by, Text.Pack("msg_bridge_holds", ("train", TrainName.Packed(loco))));
            RailPlugin.Log.LogInfo($"drawbridge {blocker} holds the train {loco.m_uid}");
        }
    }

    /// Whatever is beneath a leaf as it comes down gets hit once per swing: anything struck goes into the set, which the caller
    /// clears when a new lowering starts.
    public static void Hit(Transform root, Quaternion[] leaves, HashSet<int> struck)
    {
        if (Settings.Hits == Hits.Nothing)
        {
            return;
        }
        bool mobsOnly = Settings.Hits == Hits.MobsOnly;
        // Vehicle is in the mask so ships under the leaf are struck as well as creatures.
        var mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "vehicle");
        for (int side = 0; side < 2; side++)
        {
            Vector3 hinge = root.TransformPoint(new Vector3(0, HingeY, Along(side, HingeZ)));
            Quaternion turn = root.rotation * leaves[side];
            // The box just below the leaf's down face.
            foreach (var hit in Physics.OverlapBox(hinge + turn * new Vector3(0, -HitsUnder - LeafHalf.y, LeafHalf.z), LeafHalf, turn, mask))
            {
                var body = hit.GetComponentInParent<Character>();
                var ship = body ? null : hit.GetComponentInParent<Ship>();
                // A body found on the collider takes precedence; a ship is only looked for when
                // none is.
                Component onto = (Component)body ?? ship;
                // Instance ids make a creature with many colliders take one hit per lowering.
                if (!onto || !struck.Add(onto.gameObject.GetInstanceID()))
                {
                    continue;
                }
                HitData blow = new() { m_point = hit.bounds.center, m_dir = Vector3.down, m_hitType = HitData.HitType.Boulder };
                if (body)
                {
                    // With mobs only, players and tamed creatures are left unhurt.
                    if (!mobsOnly || !body.IsPlayer() && !body.IsTamed())
                    {
                        blow.m_damage.m_blunt = Damage;
                        body.Damage(blow);
                        RailPlugin.Log.LogInfo($"drawbridge: a leaf hits {body.m_name} for {Damage}");
                    }
                }
                else if (ship.GetComponent<WearNTear>() is { } hull)
                {
                    // Ten times the hull's health, so the ship breaks from one strike.
                    blow.m_damage.m_blunt = hull.m_health * 10;
                    hull.Damage(blow);
                    RailPlugin.Log.LogInfo($"drawbridge: a leaf breaks the ship {ship.name}");
                }
            }
        }
    }
}

/// The working part of the bridge piece: each Update computes where its leaves, sheaves and weights are from the settled state
/// in the piece, so every client settles on the same number, and does nothing while that has not changed.
public class RailDrawbridge : MonoBehaviour
{
    public Transform[] m_leaves = new Transform[2];
    public Transform[] m_levers = new Transform[2];
    public Transform[] m_sheaves = new Transform[4];
    public Transform[] m_pinions = new Transform[4];
    public Transform[] m_weights = new Transform[4];
    public Transform m_link;
    public ZSFX[] m_creaks = new ZSFX[2];

    private readonly List<Transform> links = new();
    private ZNetView m_nview;
    /// <summary>
    /// -1 is never a share, so the first Update always poses the parts.
    /// </summary>
    private float shown = -1;
    private bool lowering;
    private bool creaking;
    /// Which swing's start got its effects, taken from the ZDO's own clock, which is the same number on every client.
    private long swing = -1;
    private readonly HashSet<int> struck = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register(Drawbridge.Toggle, new System.Action<long>(OnToggle));
        }
    }

    /// Run on the owner for the bridge's lever. Raising is refused while a train stands on the deck, and the asker is told.
    private void OnToggle(long sender)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        var zdo = m_nview.GetZDO();
        bool up = zdo.GetBool(Drawbridge.Up);
        if (!up && Drawbridge.Carries(zdo))
        {
            Network.Tell(sender, Text.Pack("msg_bridge_train"));
            return;
        }
        Drawbridge.Turn(zdo);
        RailPlugin.Log.LogInfo($"drawbridge {zdo.m_uid} goes {(up ? "down" : "up")}, asked by {RailAsk.Who(sender)}");
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        var zdo = m_nview.GetZDO();
        float share = Drawbridge.Share(zdo);
        bool down = !zdo.GetBool(Drawbridge.Up);
        long start = zdo.GetLong(Drawbridge.Since);

        // Every client plays the effects for a new swing, at both ends of the deck.
        if (swing >= 0 && start != swing)
        {
            var effects = down ? Drawbridge.Lowers : Drawbridge.Raises;
            for (int end = 0; end < 2; end++)
            {
                effects.Create(transform.TransformPoint(new Vector3(0, 1, end == 0 ? 0 : Drawbridge.Length)),
                    transform.rotation, transform);
            }
        }
        swing = start;

        // A new lowering swing may strike again what the last one struck.
        if (down && !lowering)
        {
            struck.Clear();
        }
        lowering = down && share > 0;
        // Compared before shown changes, so the creak starts with the first frame that is actually moving.
        bool moving = Mathf.Abs(share - shown) >= 0.0001f;
        // The first pose after load also counts as a move, so shown >= 0 keeps it from starting a
        // creak.
        bool squeaking = moving && shown >= 0;
        if (squeaking != creaking)
        {
            creaking = squeaking;
            foreach (var sound in m_creaks.Where(creak => creak))
            {
                if (squeaking)
                {
                    sound.SetPitchModifier(0.45f);
                    sound.Play();
                }
                else
                {
                    sound.FadeOut();
                }
            }
        }
        if (!moving)
        {
            return;
        }
        shown = share;
        var pose = Drawbridge.At(share);
        // Levers lean one way while the bridge goes down, the other while it goes up.
        for (int side = 0; side < 2; side++)
        {
            m_leaves[side].localRotation = pose.leaves[side];
            m_levers[side].localRotation = Quaternion.AngleAxis(down ? -25 : 25, Vector3.forward);
        }

        // Only the owner strikes, while the deck is low and coming down.
        if (lowering && share < 0.3f && m_nview.IsOwner())
        {
            Drawbridge.Hit(transform, pose.leaves, struck);
        }

        // A batch server has nothing of the rest to show.
        if (Application.isBatchMode)
        {
            return;
        }

        for (int i = 0; i < 4; i++)
        {
            m_sheaves[i].localPosition = pose.sheaves[i].at;
            m_sheaves[i].localRotation = pose.sheaves[i].turn;
            m_pinions[i].localPosition = pose.pinions[i].at;
            m_pinions[i].localRotation = pose.pinions[i].turn;
            m_weights[i].localPosition = pose.weights[i];
            m_weights[i].localRotation = i >= 2 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
        }

        // Links are grown as the chain needs more, instantiated off the one in the piece, and hidden when not used.
        while (links.Count < pose.links.Count)
        {
            var link = Instantiate(m_link, transform);
            link.gameObject.SetActive(true);
            links.Add(link);
        }
        for (int i = 0; i < links.Count; i++)
        {
            bool used = i < pose.links.Count;
            links[i].gameObject.SetActive(used);
            if (used)
            {
                links[i].localPosition = pose.links[i].at;
                links[i].localRotation = pose.links[i].turn;
            }
        }
    }
}

/// The lever beside the bridge: the hover and the use. The request goes to whoever owns the piece.
public class BridgeLever : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Looked up on each use, since the lever's grip sits under the piece's root.
    /// </summary>
    private ZNetView View => GetComponentInParent<ZNetView>();

    public string GetHoverName() => Text.Word("piece_track_drawbridge");

    public string GetHoverText()
    {
        if (View is not { } view || !view.IsValid())
        {
            return "";
        }
        bool up = view.GetZDO().GetBool(Drawbridge.Up);
        string name = GetHoverName();
        string action = Text.Get(up ? "bridge_lower" : "bridge_raise");
        return Localization.instance.Localize($"{name}\n[<color=yellow><b>$KEY_Use</b></color>] {action}");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || View is not { } view || !view.IsValid())
        {
            return false;
        }
        // Inside a ward the player has no access to, the lever does nothing.
        if (!PrivateArea.CheckAccess(transform.position, 0, true, false))
        {
            return true;
        }
        view.InvokeRPC(Drawbridge.Toggle);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public float GetHoverOffset() => 0f;
}
