using System.IO;
using System.Security.Cryptography;
using BepInEx;
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;

namespace Belvodex {
    [BepInPlugin(Id, "Railroads", RailVersion.Number)]
    public class RailroadsPlugin : BaseUnityPlugin {
        public const string Id = "tracklayer.railroads";

        private void Awake() {
            string dll = Info.Location;
            Harmony harmony = new Harmony(Id);
            HotHost host = new HotHost(Logger, harmony, Path.GetDirectoryName(dll), RailVersion.Of(dll));
            Settings.Bind(Config);
            new RailModule().Load(host);
        }
    }

    /// Append a content fingerprint of the running dll to the version. Two identical builds get
    /// identical reports; a swap to a new build gets a new one.
    public static class RailVersion {
        public const string Number = "0.4.9";

        public static string Of(string dll) {
            return Number + "-" + Fingerprint(dll);
        }

        private static string Fingerprint(string dll) {
            try {
                // Hashes the whole dll and keeps the first 4 of its 32 bytes as 8 lowercase hex
                // digits, giving e.g. "0.4.9-" plus 8 digits. If the file can't be read, the
                // suffix is "unknown".
                using (SHA256 sha = SHA256.Create())
                    return System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(dll)), 0, 4)
                                              .Replace("-", "").ToLowerInvariant();
            }
            catch (System.Exception) { return "unknown"; }
        }
    }

    /// The dispatch console, which calls the train to its station. On a station it serves that
    /// station; standalone it serves the nearest sign-post, and its prompt says which station it
    /// calls. A routed call, so it reaches a remotely placed console.
    public class StationConsole : MonoBehaviour, Hoverable, Interactable {
        private static readonly Vector3 SignTop = new Vector3(0f, 2.2f, 0f);    // pole summit
        private static readonly Vector3 Desk = new Vector3(0f, 1.05f, 0f);      // desk top, local

        private GameObject m_link;
        private float m_linkUntil;

        private ZDO Target() {
            Station station = GetComponentInParent<Station>();
            if (station != null) {
                ZNetView view = station.GetComponent<ZNetView>();
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
            // A station whose view is not valid yields null, not the nearest sign.
            return Station.NearestSign(transform.position);
        }

        /// A one-second line from the desk to a sign-post's pole, so the operator can tie a
        /// standalone console to its placard. It is destroyed with the console either way.
        public void ShowLink(Vector3 sign) {
            // Desk is turned and scaled with the console; SignTop is added in world space,
            // unrotated.
            if (Pieces.ConnectionLine == null) return;
            Vector3 from = transform.TransformPoint(Desk);
            Vector3 to = sign + SignTop;
            // The line is reused, and each call pushes its expiry a second later, so repeated
            // hovers keep one line alive.
            if (m_link == null)
                m_link = Object.Instantiate(Pieces.ConnectionLine, from, Quaternion.identity);
            m_link.transform.position = from;
            m_link.transform.rotation = Quaternion.LookRotation((to - from).normalized);
            // Only z is stretched, to the desk-to-pole distance.
            m_link.transform.localScale = new Vector3(1f, 1f, (to - from).magnitude);
            m_linkUntil = Time.time + 1f;
        }

        public void HideLink() {
            if (m_link != null) {
                Object.Destroy(m_link);
                m_link = null;
            }
        }

        private void Update() {
            if (m_link != null && Time.time > m_linkUntil) HideLink();
        }

        private void OnDestroy() {
            HideLink();
        }

        public string GetHoverText() {
            // A console on a station draws no line.
            if (GetComponentInParent<Station>() != null)
                return Text.Get("console") + "\n" + Text.Get("action_call_train");
            ZDO target = Target();
            if (target == null)
                return Text.Get("piece_train_console") + "\n" + Text.Get("hover_console_no_sign");
            ShowLink(target.GetPosition());
            string name = target.GetString("bf_name", "");
            string station = string.IsNullOrEmpty(name) ? Text.Get("hover_station_unnamed")
                                                        : Text.Get("hover_station", ("name", name));
            return Text.Get("piece_train_console") + "\n" + station + "\n" + Text.Get("action_call_train");
        }

        public string GetHoverName() {
            return Text.Get(GetComponentInParent<Station>() != null ? "console"
                                                                    : "piece_train_console");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // A held press never calls, so holding the key sends no repeated calls.
            ZDO target = hold ? null : Target();
            if (target == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_calls", target.m_uid);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
