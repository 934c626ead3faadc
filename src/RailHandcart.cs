/*
 * Animates a handcart from values in its ZDO and lets players pump and steer it through its two
 * handles. In Update, RailHandcart turns the beam by bf_beam and eases the gear and switch levers
 * toward bf_gear and bf_switch. In LateUpdate it bends the chest and both arms of whoever holds
 * each end onto the beam with a two-bone solve. CartHandle attaches a player, keeps sending his
 * pump state to the cart's owner and claims a free drive. For the driver it also turns movement
 * input into stepped values in Train.Controls and requests ownership of the cart's ZDO.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// the handcart: its beam rocks with the pumping and the riders' arms follow the beam
public class RailHandcart : MonoBehaviour
{
    /// <summary>
    /// Rotated about its local x by 12 degrees per unit of bf_beam; it is also the frame the handle
    /// grips are placed in.
    /// </summary>
    public Transform m_beam;

    // the levers showing the gear and the switch setting
    public Transform m_wayLever;
    public Transform m_switchLever;
    /// <summary>
    /// These are current lever angles in degrees, moved toward their targets so that a ZDO change
    /// swings a lever instead of snapping it.
    /// </summary>
    float m_wayAngle;
    float m_switchAngle;

    /// <summary>
    /// LeanUp and LeanDown are chest leans in degrees at the beam's two extremes. LeverTilt is
    /// degrees per step of bf_gear or bf_switch, and LeverSpeed is degrees per second.
    /// </summary>
    const float LeanUp = 6f;
    const float LeanDown = 26f;
    const float LeverTilt = 25f;
    const float LeverSpeed = 120f;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public ZDOID Id => m_nview.GetZDO().m_uid;
    public bool Valid => m_nview != null && m_nview.IsValid();

    void Update()
    {
        if (!Valid) return;
        ZDO zdo = m_nview.GetZDO();

        if (m_beam != null)
            m_beam.localRotation = Quaternion.Euler(zdo.GetFloat("bf_beam", 0f) * 12f, 0f, 0);

        if (m_switchLever != null)
        {
            // For example, bf_switch 1 gives -25 degrees, which the lever reaches from 0 in about
            // 0.21 s at 120 degrees per second.
            float want = -zdo.GetInt("bf_switch", 0) * LeverTilt;
            m_switchAngle = Mathf.MoveTowards(m_switchAngle, want, LeverSpeed * Time.deltaTime);
            m_switchLever.localRotation = Quaternion.Euler(0f, 0f, m_switchAngle);
        }

        if (m_wayLever != null)
        {
            float want = zdo.GetInt("bf_gear", 0) * LeverTilt;
            m_wayAngle = Mathf.MoveTowards(m_wayAngle, want, LeverSpeed * Time.deltaTime);
            m_wayLever.localRotation = Quaternion.Euler(m_wayAngle, 0f, 0f);
        }
    }

    // the arms are solved every frame, after the animator has posed them
    static readonly HashSet<long> logged = new();
    /// <summary>
    /// For each bone, ours is its rotation before the last solve and last is what the solve left.
    /// The table is static, so every handcart shares it.
    /// </summary>
    static readonly Dictionary<Transform, (Quaternion ours, Quaternion last)> poses = new();

    void LateUpdate()
    {
        if (!Valid || m_beam == null) return;
        ZDO zdo = m_nview.GetZDO();
        float lean = zdo.GetFloat("bf_beam", 0f);
        Hands(Holder(zdo.GetLong("bf_front", 0), 1), 1, lean);
        // The back end takes the negated lean, because the two ends of the beam move opposite
        // ways.
        Hands(Holder(zdo.GetLong("bf_back", 0), -1), -1, -lean);
    }

    /// <summary>
    /// A nonzero session from bf_front or bf_back picks the player with that UserID. With 0 it
    /// falls back to a player parented under this end's handle attach point.
    /// </summary>
    Player Holder(long session, int end)
    {
        if (session != 0)
            return Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID().UserID == session);
        CartHandle handle = GetComponentsInChildren<CartHandle>().FirstOrDefault(h => h.m_end == end);
        return handle != null && handle.m_attach != null ? handle.m_attach.GetComponentInChildren<Player>() : null;
    }

    const float Palm = 0.08f;

    void Hands(Player player, int end, float down)
    {
        if (player == null) return;

        // a pose the animator left untouched is ours from the last frame, it is reset before
        // the arms are solved again
        long key = player.GetInstanceID();
        Animator animator = player.GetComponentInChildren<Animator>();
        if (animator == null || !animator.isHuman) return;
        Transform[] bones =
        {
            animator.GetBoneTransform(HumanBodyBones.Spine),
            animator.GetBoneTransform(HumanBodyBones.RightUpperArm),
            animator.GetBoneTransform(HumanBodyBones.RightLowerArm),
            animator.GetBoneTransform(HumanBodyBones.LeftUpperArm),
            animator.GetBoneTransform(HumanBodyBones.LeftLowerArm),
        };
        foreach (Transform bone in bones.Where(b => b != null))
        {
            // If the bone still holds last frame's solved rotation, the animator did not write it,
            // so the pre-solve rotation is put back. The solve multiplies onto current rotations,
            // so without this reset the lean and arm turns would pile up frame after frame.
            if (poses.TryGetValue(bone, out var record) && bone.localRotation == record.last)
                bone.localRotation = record.ours;
            // Both fields start as the pose the solve begins from, and last is updated after
            // solving.
            poses[bone] = (bone.localRotation, bone.localRotation);
        }
        Transform chest = bones[0];
        if (chest != null)
        {
            // Maps down from -1..1 onto 6..26 degrees, so down 0 gives 16 and down 1 gives 26.
            // Lerp clamps, so values past that range stay within 6..26.
            float lean = Mathf.Lerp(LeanUp, LeanDown, (down + 1f) / 2f);
            chest.rotation = Quaternion.AngleAxis(lean, player.transform.right) * chest.rotation;
        }

        // This is the middle of this end's bar, 0.96 along the beam's local z on the end's side
        // and 0.09 up. Each hand grips 0.22 to one side of it.
        Vector3 hub = m_beam.TransformPoint(new Vector3(0f, 0.09f, end * 0.96f));
        Vector3 across = m_beam.right * 0.22f;
        // Flipped so that the right hand always takes the grip on the player's right, whichever
        // way he faces the beam.
        if (Vector3.Dot(across, player.transform.right) < 0f) across = -across;
        Reach(player, animator, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal, hub + across, 1f, key);
        Reach(player, animator, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal, hub - across, -1f, key);

        foreach (Transform bone in bones.Where(b => b != null))
            poses[bone] = (poses[bone].ours, bone.localRotation);
        // Drops destroyed bones once the shared table passes 200 entries, since Unity compares
        // destroyed objects equal to null.
        if (poses.Count > 200)
            foreach (Transform bone in poses.Keys.Where(b => b == null).ToList()) poses.Remove(bone);
    }

    static void Reach(Player player, Animator animator, HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones handBone, HumanBodyBones fingerBone, Vector3 grip, float side, long key)
    {
        Transform upper = animator.GetBoneTransform(upperBone);
        Transform lower = animator.GetBoneTransform(lowerBone);
        Transform hand = animator.GetBoneTransform(handBone);
        if (upper == null || lower == null || hand == null) return;
        Transform finger = animator.GetBoneTransform(fingerBone);
        // The palm is measured to the middle finger's base when the rig has that bone, and is 0.08
        // m otherwise.
        float palm = finger != null ? Vector3.Distance(hand.position, finger.position) : Palm;

        // the wrist stops a palm short of the grip, so the fingers reach the handle
        Vector3 shoulder = upper.position;
        Vector3 wrist = grip - (grip - shoulder).normalized * palm;
        // Upper arm and forearm lengths come from the current bone positions, so the solve fits
        // any rig size.
        float length = Vector3.Distance(shoulder, lower.position);
        float forearm = Vector3.Distance(lower.position, hand.position);

        const string log = "handcart: {0} has arms of {1:0.00} and {2:0.00} m and a palm of {3:0.00} m, the shoulder {4:0.00} m over the feet, the handle {5:0.00} m and {6:0.00} m from it";
        // Only the right arm logs, once per player instance.
        if (side > 0f && logged.Add(key))
            RailPlugin.Log.LogInfo(string.Format(log,
                player.GetPlayerName(), length, forearm, palm, shoulder.y - player.transform.position.y,
                grip.y - player.transform.position.y, Vector3.Distance(shoulder, grip)));

        Vector3 arm = wrist - shoulder;
        // Clamped just below full reach so the triangle never goes flat. Out of reach, the arm
        // points straight at the grip and the hand falls short.
        float target = Mathf.Clamp(arm.magnitude, 0.01f, length + forearm - 0.001f);
        Vector3 direction = arm.normalized;

        // the elbow bends out to the side, down and a little back
        Vector3 bend = Vector3.ProjectOnPlane((player.transform.right * side * 0.4f - Vector3.up * 0.4f - player.transform.forward * 0.1f), direction).normalized;
        // Uses the law of cosines for the shoulder angle. For example, upper arm 0.3, forearm 0.3
        // and reach 0.42 give 0.1764/0.252 = 0.7, about 45.6 degrees.
        float angle = Mathf.Acos(Mathf.Clamp((length * length + target * target - forearm * forearm) / (2f * length * target), -1f, 1f));
        // bend is perpendicular to direction, so this puts the elbow at exactly the upper arm's
        // length from the shoulder, turned by angle off the shoulder-wrist line.
        Vector3 elbow = shoulder + (direction * Mathf.Cos(angle) + bend * Mathf.Sin(angle)) * length;
        upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
        // Runs after the upper arm turns, because that turn moves both lower and hand; only then
        // is the forearm aimed at the wrist.
        lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, wrist - lower.position) * lower.rotation;
    }
}

// one handle of the handcart - its rider pumps, the driver also sets gear and pull
public class CartHandle : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    /// <summary>
    /// Positive means the front handle and negative the back, matched against the end
    /// RailHandcart.Holder asks for; the sign also mirrors input.
    /// </summary>
    public int m_end;
    public Transform m_attach;

    RailHandcart m_cart;
    /// <summary>
    /// int.MinValue never equals a real state, so the first ApplyControlls after Interact always
    /// sends.
    /// </summary>
    int m_sentState = int.MinValue;
    /// <summary>
    /// Stores last frame's stepped input, so gear and pull change only on a new press, not while
    /// one is held.
    /// </summary>
    int m_lastInput;
    int m_lastPush;
    float m_nextSend;
    float m_nextTakeOver;
    float m_nextOwn;
    float m_handRight;
    float m_handLeft;
    /// <summary>
    /// Time of the last hand sample; 0 means none yet, so the first sample after attaching never
    /// counts as a pump.
    /// </summary>
    float m_handAt;
    bool m_handDown;

    const float SendEvery = 0.5f;
    const float TakeOverEvery = 1f;
    const float OwnEvery = 0.5f;
    /// <summary>
    /// Serves as both the stick deflection threshold and the hand drop speed threshold.
    /// </summary>
    const float HandFall = 0.3f;
    const float HandEvery = 0.1f;

    void Awake()
    {
        m_cart = GetComponentInParent<RailHandcart>();
    }

    /// <summary>
    /// Looks up the cart's ZDO on each call and is null when the cart is gone or invalid, which
    /// every handler checks first.
    /// </summary>
    ZDO Cart => m_cart != null && m_cart.Valid ? ZDOMan.instance.GetZDO(m_cart.Id) : null;

    public string GetHoverText()
    {
        return Vr.HasHands
            ? Text.Get("action_pump") + "\n" + Text.Get("action_pump_hands")
            : Text.Get("action_pump");
    }
    public string GetHoverName() => Text.Get("handle");
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (user is not Player player || hold || Cart == null || player.IsAttached()) return false;
        if (!RailPlugin.InSync)
        {
            Network.TellWaiting(player);
            // Returning true still consumes the press while sync is pending.
            return true;
        }

        ZDO cart = Cart;
        long session = ZDOMan.GetSessionID();

        // the first rider drives
        if (cart.GetLong("bf_driver", 0) == 0)
            Network.ToOwner(cart.m_uid, "bf_drive", cart.m_uid, session, true, 0);

        // These resets make the first ApplyControlls send the pump state at once and wait a second
        // before retrying the drive claim.
        m_nextTakeOver = Time.time + TakeOverEvery;
        m_sentState = int.MinValue;
        m_handAt = 0f;
        m_handDown = false;
        player.HideHandItems(false, true);
        player.transform.position = m_attach.position;
        player.StartDoodadControl(this);
        RailPlugin.Log.LogInfo(string.Format("handcart: {0} takes the {1} handle of {2}", player.GetPlayerName(), m_end > 0 ? "front" : "back", cart.m_uid));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnUseStop(Player player)
    {
        ZDO cart = Cart;
        if (cart == null) return;
        long session = ZDOMan.GetSessionID();
        // Sends 2, a value the held handle never sends, for this end.
        Network.ToOwner(cart.m_uid, "bf_pump", cart.m_uid, session, m_end, 2, 0);

        // the driver letting go gives up the controls
        if (cart.GetLong("bf_driver", 0) == session)
        {
            // The local controls entry goes too, so the next driver here starts from the defaults
            // of pull 1 and gear 0.
            Train.Controls.Remove(cart.m_uid);
            Network.ToOwner(cart.m_uid, "bf_drive", cart.m_uid, session, false, 0);
        }
        RailPlugin.Log.LogInfo(string.Format("handcart: {0} lets go of the handle of {1}", player.GetPlayerName(), cart.m_uid));
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        ZDO cart = Cart;
        Player player = Player.m_localPlayer;
        if (cart == null || player == null) return;

        ZDOID id = cart.m_uid;
        long session = ZDOMan.GetSessionID();

        // jumping or a hand going down pumps, without stamina the handle rests
        bool pumping = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") || HandGoesDown(player);
        // Without stamina the state is 0 whether he pumps or not; otherwise it is 1 when pumping
        // and -1 when resting.
        int want = player.HaveStamina() ? pumping ? 1 : -1 : 0;
        // Sends on every change and repeats every 0.5 s while the state stays the same.
        if (want != m_sentState || Time.time >= m_nextSend)
        {
            m_sentState = want;
            m_nextSend = Time.time + SendEvery;
            Network.ToOwner(id, "bf_pump", id, session, m_end, want, 0);
        }

        long driver = cart.GetLong("bf_driver", 0);
        // Any rider claims a free drive, at most once a second.
        if (driver == 0 && Time.time >= m_nextTakeOver)
        {
            m_nextTakeOver = Time.time + TakeOverEvery;
            Network.ToOwner(id, "bf_drive", id, session, true, 0);
        }
        // Everything below runs for the driver only.
        if (driver != session) return;

        // Requests ownership while driving, at most every 0.5 s.
        if (!cart.IsOwner() && Time.time >= m_nextOwn)
        {
            m_nextOwn = Time.time + OwnEvery;
            cart.SetOwner(session);
        }

        // sideways input steps the gear, mirrored at the front handle
        int input = moveDir.x > HandFall ? 1 : moveDir.x < -HandFall ? -1 : 0;
        // A deflection beyond 0.3 either way counts as one step.
        int push = moveDir.z > HandFall ? 1 : moveDir.z < -HandFall ? -1 : 0;
        if (m_end > 0)
        {
            input = -input;
            push = -push;
        }
        // No entry yet means pull 1 and gear 0.
        if (!Train.Controls.TryGetValue(id, out var controls))
            controls = (1f, 0);
        int gear = controls.Item2;
        // For example, gear 0 and a right press at the back handle give 1. Holding keeps it at 1,
        // and pressing again after release also stays at 1 because of the clamp. At the front
        // handle the same press gives -1.
        if (input != 0 && input != m_lastInput)
            gear = Mathf.Clamp(gear + input, -1, 1);
        m_lastInput = input;

        // forward and back input steps the pull
        int pull = Mathf.RoundToInt(controls.Item1);
        if (push != 0 && push != m_lastPush)
            pull = Mathf.Clamp(pull + push, -1, 1);
        m_lastPush = push;

        // Pull goes into Item1 and gear into Item2, the order in which Handover.Capture reads
        // them.
        Train.Controls[id] = (pull, gear);
    }

    // hands count only in VR, a quick drop of either hand counts as a pump
    bool HandGoesDown(Player player)
    {
        if (!Vr.HandHeights(player, out float right, out float left)) return false;
        // Samples are at least 0.1 s apart, and between samples the last result is repeated.
        if (Time.time - m_handAt < HandEvery) return m_handDown;
        // For example, a hand dropping 0.05 in 0.1 s falls at 0.5 per second, which is over 0.3,
        // so it pumps.
        m_handDown = m_handAt > 0f && Mathf.Max(m_handRight - right, m_handLeft - left) / (Time.time - m_handAt) >= HandFall;
        m_handRight = right;
        m_handLeft = left;
        m_handAt = Time.time;
        return m_handDown;
    }

    public Component GetControlledComponent() => this;
    public Vector3 GetPosition() => transform.position;
    /// <summary>
    /// Turns false once the handle is destroyed or the cart's view is no longer valid.
    /// </summary>
    public bool IsValid() => this != null && m_cart != null && m_cart.Valid;
}
