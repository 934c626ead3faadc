/*
 * Gives every locomotive that has no name and no number a running train number, and shows the
 * name, or else the number, on the locomotive's boards. On the server, ServerTick collects the
 * waiting locomotives and takes numbers from a count kept in a persistent world object, which is
 * found or created once and then cached. The static cache and the given map are shared state that
 * Reset clears. On each locomotive, the first board registers the name and number RPCs, and only
 * the ZDO's owner applies them. The same board redraws every board whenever the packed text
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Belvodex
{
    /// <summary>
    /// A train's name, shown on its boards, and a number it is given while it has none. The server
    /// keeps the count of numbers in an object of the world, so a number is never given twice.
    /// </summary>
    public static class TrainName
    {
        public const string Key = "bf_train_name";
        public const string Number = "bf_train_number";
        public const int MaxLength = 30;
        public const string NameRpc = "bf_train_name";
        public const string NumberRpc = "bf_train_number";
        public const string WorldPrefab = "bf_rail_world";
        private const string Count = "bf_train_count";
        /// <summary>
        /// Seconds between rounds of number RPCs, so a locomotive owned by another peer is sent its
        /// number at most once every two seconds.
        /// </summary>
        private const float SendEvery = 2f;
        private static ZDO world;
        /// <summary>
        /// Numbers taken from the count but not yet stored, keyed by locomotive. A locomotive that
        /// waits over several ticks keeps its number, and the count is not raised for it again.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> given = new Dictionary<ZDOID, int>();
        private static float nextSend;

        /// <summary>What a board shows: the name, else the number.</summary>
        public static string Packed(ZDO loco)
        {
            string name = loco.GetString(Key, "");
            if (!string.IsNullOrEmpty(name)) return name;
            int number = loco.GetInt(Number, 0);
            // A number of zero or below shows the unnumbered text. For example, an unnamed
            // locomotive holding 7 packs "train_number" with number 7.
            return number <= 0 ? Text.Pack("train_unnumbered") : Text.Pack("train_number", ("number", number));
        }

        /// <summary>A name without control characters, trimmed and cut to the longest allowed.</summary>
        public static string Clean(string text)
        {
            // For example, "  Red\tLine " loses the tab and the outer spaces and becomes
            // "RedLine". Any text longer than 30 characters is then cut to 30.
            text = new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength);
        }

        public static void Reset()
        {
            world = null;
            given.Clear();
            nextSend = 0;
        }

        public static void ServerTick()
        {
            // Sorting by user ID and then by ID fixes the order in which locomotives waiting in
            // the same tick receive their numbers.
            List<ZDO> waiting = Train.Trains().Where(loco => loco.IsValid() && !Handcart.Is(loco)
                && loco.GetInt(Number, 0) == 0).OrderBy(loco => loco.m_uid.UserID).ThenBy(loco => loco.m_uid.ID).ToList();
            // forget the ones no longer waiting for their number
            foreach (ZDOID id in given.Keys.Where(id => waiting.All(loco => loco.m_uid != id)).ToList()) given.Remove(id);
            // Returning here means the world object is only looked up or created once some
            // locomotive is waiting for a number.
            if (waiting.Count == 0) return;
            ZDO world = World();
            bool spread = Time.time >= nextSend;
            if (spread) nextSend = Time.time + SendEvery;
            foreach (ZDO loco in waiting)
            {
                if (!given.TryGetValue(loco.m_uid, out int number))
                {
                    // The count is raised once for each new locomotive. With the count at 4 and
                    // two locomotives waiting, they get 5 and 6, and the count ends at 6.
                    number = world.GetInt(Count, 0) + 1;
                    world.Set(Count, number);
                    given[loco.m_uid] = number;
                    RailPlugin.Log.LogInfo($"rail train {loco.m_uid} at {RailAsk.Spot(loco.GetPosition())} is Train {number}");
                }
                // The number is written directly only when this peer owns the ZDO or nobody does,
                // and no peer's active area covers the locomotive. Otherwise the owner is sent an
                // RPC, only on spread ticks. The number stays in given until the locomotive no
                // longer waits.
                if (!loco.HasOwner() || loco.IsOwner()) { if (!NearPlayer(loco)) loco.Set(Number, number); }
                else if (spread) ZRoutedRpc.instance.InvokeRoutedRPC(loco.GetOwner(), loco.m_uid, NumberRpc, number);
            }
        }

        /// <summary>Don't mark a locomotive a player is standing at, they would watch it change.</summary>
        private static bool NearPlayer(ZDO loco) =>
            ZNet.instance.GetPeers().Any(peer => ZNetScene.InActiveArea(loco.GetPosition(), peer.m_refPos));

        private static ZDO World()
        {
            if (world != null && world.IsValid()) return world;
            List<ZDO> found = new List<ZDO>();
            int sector = 0;
            // The iterative call is repeated until it reports that all sectors have been scanned.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(WorldPrefab, found, ref sector)) { }
            // When several world objects are found, the one with the highest count wins.
            world = found.OrderByDescending(zdo => zdo.GetInt(Count, 0)).FirstOrDefault();
            if (world != null)
            {
                RailPlugin.Log.LogInfo($"rail trains: the count is at {world.GetInt(Count, 0)}");
                return world;
            }
            int hash = WorldPrefab.GetStableHashCode();
            world = ZDOMan.instance.CreateNewZDO(Vector3.zero, hash);
            world.Persistent = true;
            world.Type = ZDO.ObjectType.Default;
            world.SetPrefab(hash);
            // A new count starts at the highest number any train already holds. With no trains it
            // starts at 0, so the first train becomes 1.
            int start = Train.Trains().Select(loco => loco.GetInt(Number, 0)).DefaultIfEmpty(0).Max();
            world.Set(Count, start);
            RailPlugin.Log.LogInfo($"rail trains: a new count at {start}");
            return world;
        }

        /// <summary>The prefab of the object that holds the count, kept with the world.</summary>
        public static GameObject BuildWorld(Transform holder)
        {
            GameObject point = new GameObject(WorldPrefab);
            point.transform.SetParent(holder, false);
            ZNetView view = point.AddComponent<ZNetView>();
            // Making the view persistent lets the object's ZDO be saved with the world.
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Default;
            return point;
        }
    }

    /// <summary>
    /// The name board on a locomotive: anyone reads it and can set it, and without a name it shows
    /// the train's number. The first board on a train registers the RPCs, which the owner applies.
    /// </summary>
    public class RailTrainName : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private ZNetView m_nview;
        private TMPro.TextMeshProUGUI[] m_boards;
        private bool m_writer;
        private string m_shown;

        private void Start()
        {
            var all = transform.parent.GetComponentsInChildren<RailTrainName>(true);
            m_nview = GetComponentInParent<ZNetView>();
            // Only the first board under the parent registers the RPCs and draws, so several
            // boards on one locomotive register each handler once.
            m_writer = all.Length > 0 && all[0] == this;
            if (m_writer && m_nview != null && m_nview.IsValid())
            {
                m_nview.Register<string>(TrainName.NameRpc, OnName);
                m_nview.Register<int>(TrainName.NumberRpc, OnNumber);
            }
            m_boards = System.Array.FindAll(transform.parent.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true),
                t => t.GetComponentInParent<Canvas>(true)?.name == "train name board");
        }

        private void Update()
        {
            if (!m_writer || m_boards == null || m_nview == null || !m_nview.IsValid()) return;
            string packed = TrainName.Packed(m_nview.GetZDO());
            // The last packed text is kept so the boards are refitted only when the name or the
            // number changes.
            if (packed == m_shown) return;
            m_shown = packed;
            string shown = Text.Show(packed);
            foreach (var board in m_boards) Pieces.Fit(board, shown);
        }

        private void OnName(long sender, string text)
        { if (m_nview.IsOwner()) m_nview.GetZDO().Set(TrainName.Key, TrainName.Clean(text)); }

        private void OnNumber(long sender, int number)
        { if (m_nview.IsOwner() && m_nview.GetZDO().GetInt(TrainName.Number, 0) == 0) m_nview.GetZDO().Set(TrainName.Number, number); }

        // TextReceiver
        public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(TrainName.Key, "") : "";
        /// <summary>
        /// The name is sent as an RPC rather than written here, so the owner's handler is the one
        /// that stores it.
        /// </summary>
        public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(TrainName.NameRpc, TrainName.Clean(text)); }

        // Hoverable
        public string GetHoverText() => m_nview == null || !m_nview.IsValid() ? ""
            : Text.Get("hover_train_name", ("name", TrainName.Packed(m_nview.GetZDO()))) + "\n" + Text.Get("action_set_name");
        public string GetHoverName() => Text.Get("train_board");
        public float GetHoverOffset() => 0;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt) return false;
            TextInput.instance.RequestText(this, Text.Get("input_train_name"), TrainName.MaxLength);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
