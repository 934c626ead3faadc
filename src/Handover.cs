using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// keeps whoever is riding a rebuilt train or reading its storage in his seat when it gets
// rebuilt
public static class Handover
{
    const string AnchorName = "BelvodexRailAnchor";
    /// <summary>
    /// These are keys of the captured dictionary. Each ZDOID takes two entries, its UserID and its
    /// ID, written by Put and read by Get.
    /// </summary>
    const string SeatUser = "seat.user";
    const string SeatId = "seat.id";
    const string SeatIndex = "seat.index";
    const string SeatDrives = "seat.drives";
    const string SeatGear = "seat.gear";
    const string SeatSide = "seat.side";
    const string StorageUser = "storage.user";
    const string StorageId = "storage.id";

    /// <summary>
    /// Returns an empty dictionary when there is no local player or nothing to carry over, and
    /// Restore then does nothing.
    /// </summary>
    public static Dictionary<string, string> Capture()
    {
        Dictionary<string, string> state = new();
        Player player = Player.m_localPlayer;
        if (player == null) return state;

        RailBody seatBody = player.m_attached && player.m_attachPoint != null
            ? player.m_attachPoint.GetComponentInParent<RailBody>()
            : null;
        ZNetView trainView = seatBody != null ? seatBody.GetComponent<ZNetView>() : null;
        if (trainView != null && trainView.IsValid())
        {
            // This is the position among the body's attach transforms, so the rebuilt body must
            // list them in the same order. It is -1 when the point is not among them, and Seat
            // then gives the seat up.
            int index = Array.IndexOf(AttachPoints(seatBody.transform), player.m_attachPoint);
            Put(state, SeatUser, SeatId, trainView.GetZDO().m_uid);
            state[SeatIndex] = index.ToString(CultureInfo.InvariantCulture);
            state[SeatDrives] = player.m_doodadController is RailSeat ? "1" : "0";
            // Only a driver's controls are kept. Item1 is rounded so that both entries parse back
            // as ints in Seat.
            if (player.m_doodadController is RailSeat && Train.Controls.TryGetValue(trainView.GetZDO().m_uid, out var controls))
            {
                state[SeatGear] = Mathf.RoundToInt(controls.Item1).ToString(CultureInfo.InvariantCulture);
                state[SeatSide] = controls.Item2.ToString(CultureInfo.InvariantCulture);
            }

            // the old attach point despawns with the body, so the rider moves to an anchor of his own
            GameObject anchor = new(AnchorName);
            anchor.transform.SetPositionAndRotation(player.m_attachPoint.position, player.m_attachPoint.rotation);
            HeldSeat held = anchor.AddComponent<HeldSeat>();
            held.m_train = trainView.GetZDO().m_uid;
            held.m_drives = player.m_doodadController is RailSeat;
            // HeldSeat ignores all input, so the rider cannot steer while the train is rebuilt.
            // Its m_drives lets it release the drive if he stands up meanwhile.
            player.m_attachPoint = anchor.transform;
            player.m_doodadController = held;
        }

        InventoryGui gui = InventoryGui.instance;
        Container container = gui != null ? gui.m_currentContainer : null;
        // Only storage inside a RailBody counts, and any other open container is left open.
        ZNetView storageView = container != null && container.GetComponentInParent<RailBody>() != null
            ? container.GetComponentInParent<ZNetView>()
            : null;
        if (storageView != null && storageView.IsValid())
        {
            Put(state, StorageUser, StorageId, storageView.GetZDO().m_uid);
            // Storage reopens it on the rebuilt body once that spawns.
            gui.CloseContainer();
        }
        return state;
    }

    public static void Restore(Dictionary<string, string> state)
    {
        // Without a session object there is nothing to host the Waiter, so the captured state is
        // dropped.
        if (state.Count == 0 || Network.Session == null) return;
        Network.Session.AddComponent<Waiter>().state = state;
    }

    /// <summary>
    /// Writes both halves as invariant-culture text, so UserID 123 and ID 45 become "123" and "45".
    /// </summary>
    static void Put(Dictionary<string, string> state, string user, string id, ZDOID zdo)
    {
        state[user] = zdo.UserID.ToString(CultureInfo.InvariantCulture);
        state[id] = zdo.ID.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns ZDOID.None when a key is missing or does not parse, and that is how Seat and Storage
    /// tell there is nothing left to restore.
    /// </summary>
    static ZDOID Get(Dictionary<string, string> state, string user, string id)
    {
        if (!state.TryGetValue(user, out var u) || !state.TryGetValue(id, out var i) ||
            !long.TryParse(u, NumberStyles.Integer, CultureInfo.InvariantCulture, out long userId) ||
            !uint.TryParse(i, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint zdo)) return ZDOID.None;
        return new ZDOID(userId, zdo);
    }

    /// <summary>
    /// Inactive children are included in hierarchy order, so Capture and Seat count indices over
    /// the same kind of list.
    /// </summary>
    static Transform[] AttachPoints(Transform body)
    {
        return body.GetComponentsInChildren<Transform>(true).Where(t => t.name == "attach").ToArray();
    }

    // stands in for the seat while the train is rebuilt
    class HeldSeat : MonoBehaviour, IDoodadController
    {
        public ZDOID m_train;
        public bool m_drives;

        /// <summary>
        /// Sends the same drive release that GiveUpSeat sends before standing the rider up.
        /// </summary>
        public void OnUseStop(Player player)
        {
            if (m_drives) Network.ToOwner(m_train, "bf_drive", m_train, ZDOMan.GetSessionID(), false, 0);
            player.AttachStop();
        }
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
        public Component GetControlledComponent() => this;
        public Vector3 GetPosition() => transform.position;
        /// <summary>
        /// Turns false once the anchor is destroyed, because Unity's null check covers destroyed
        /// objects.
        /// </summary>
        public bool IsValid() => this != null;
    }

    // comes back when the rebuilt train does, gives up after a few seconds
    class Waiter : MonoBehaviour
    {
        const float Watch = 5f;

        public Dictionary<string, string> state;
        float m_waited;

        /// <summary>
        /// Seat and Storage both run every frame. Each removes its user key on success, so later
        /// calls return true at once. The Waiter stays until both are done or more than 5 seconds
        /// have passed.
        /// </summary>
        void Update()
        {
            m_waited += Time.deltaTime;
            bool seat = Seat();
            bool storage = Storage();
            if ((!seat || !storage) && m_waited <= Watch) return;

            // nobody came back to the train, the rider stands up again
            if (!seat) GiveUpSeat(Get(state, SeatUser, SeatId));
            // The anchor is removed in every case, because after a successful seat the rider
            // already sits on the rebuilt attach point.
            GameObject anchor = GameObject.Find(AnchorName);
            if (anchor != null) Destroy(anchor);
            Destroy(this);
        }

        bool Seat()
        {
            ZDOID train = Get(state, SeatUser, SeatId);
            // None covers both a seat never captured and a seat already handled, since SeatUser is
            // removed below.
            if (train == ZDOID.None) return true;
            Player player = Player.m_localPlayer;
            GameObject built = ZNetScene.instance ? ZNetScene.instance.FindInstance(train) : null;
            // Keeps waiting while the rebuilt body has not spawned.
            if (player == null || built == null) return false;

            // Removing the key first makes the code below run only once, whatever its outcome.
            state.Remove(SeatUser);
            Transform[] points = AttachPoints(built.transform);
            int.TryParse(state[SeatIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index);
            // If his attach point is no longer the anchor, he stood up through HeldSeat.OnUseStop
            // during the wait.
            if (!player.m_attached || player.m_attachPoint == null || player.m_attachPoint.name != AnchorName)
            {
                RailPlugin.Log.LogInfo("the rider got up during the swap, the seat stays free");
                return true;
            }
            // A -1 from Capture ends here, and so does a body with fewer points, such as index 3
            // with only 2 attach points.
            if (index < 0 || index >= points.Length)
            {
                GiveUpSeat(train);
                return true;
            }

            player.m_attachPoint = points[index];
            RailSeat rebuilt = built.GetComponentsInChildren<RailSeat>(true).FirstOrDefault(s => s.m_attach == points[index]);
            // A passenger, or a driver whose point has no RailSeat, is seated with no controller.
            player.m_doodadController = state[SeatDrives] == "1" && rebuilt != null ? rebuilt : null;

            // the driver gets his controls back as they were
            if (player.m_doodadController != null && state.TryGetValue(SeatGear, out var gear) &&
                state.TryGetValue(SeatSide, out var side) &&
                int.TryParse(gear, NumberStyles.Integer, CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(side, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s))
                Train.Controls[train] = (g, s);

            RailPlugin.Log.LogInfo(player.m_doodadController != null ? "the driver drives the rebuilt train again" : "the rider sits on the rebuilt train again");
            return true;
        }

        bool Storage()
        {
            ZDOID body = Get(state, StorageUser, StorageId);
            if (body == ZDOID.None) return true;
            Player player = Player.m_localPlayer;
            GameObject built = ZNetScene.instance ? ZNetScene.instance.FindInstance(body) : null;
            if (player == null || built == null) return false;

            state.Remove(StorageUser);
            // Opens the first Container under the rebuilt body for the local player. A body
            // without one still counts as done.
            built.GetComponentInChildren<Container>()?.Interact(player, false, false);
            return true;
        }

        // the rebuilt train did not show up - the rider stands up and the drive unclaims
        void GiveUpSeat(ZDOID train)
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.m_attached && player.m_attachPoint != null && player.m_attachPoint.name == AnchorName)
            {
                player.m_doodadController = null;
                player.AttachStop();
            }
            if (train != ZDOID.None && state.TryGetValue(SeatDrives, out var drives) && drives == "1")
                Network.ToOwner(train, "bf_drive", train, ZDOMan.GetSessionID(), false, 0);
            RailPlugin.Log.LogWarning("the rebuilt train did not show up, the rider stands up");
        }
    }
}
