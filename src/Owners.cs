/*
 * Records who placed each locomotive and which other players may use its train, both as strings on
 * the locomotive's ZDO so any client can read them. Local checks (May, MayHere, Refuses) read
 * those fields to block use and teardown, while the Gate prefix on the server drops routed RPCs
 * from senders who are neither creator, listed, nor admin. List edits go client to server through
 * Ask and OnAllow, which checks that the sender is creator or admin, then server to ZDO owner
 * through OnList, because only the owning game writes the field. Players are identified by the
 * player ID on their character ZDO, which PlayerOf resolves from network peer IDs.
 */
using System;
using HarmonyLib;

namespace Belvodex
{
    public static class Owners
    {
        public const string ListKey = "bf_allowed";          // who may drive it: "<playerID> <name>" lines
        public const string NameKey = "bf_owner_name";       // who did SetCreator on it
        public const string AllowRpc = "bf_allow";
        public const string ListRpc = "bf_allow_set";

        /// <summary>
        /// Hash-to-name lookups for Routed and OfObject. Gate builds them on first use, so they
        /// stay null until then.
        /// </summary>
        static System.Collections.Generic.Dictionary<int, string> routed;
        static System.Collections.Generic.Dictionary<int, string> ofObject;

        /// <summary>Creator by ZDO alone, any caller.</summary>
        public static long Creator(ZDO loco) => loco?.GetLong(ZDOVars.s_creator, 0) ?? 0;

        /// <summary>
        /// A creator of 0 never locks, so a locomotive that never got a creator is open to
        /// everyone.
        /// </summary>
        public static bool Locked(ZDO loco) => Settings.TrainOwners && Creator(loco) != 0;

        /// <summary>
        /// Parses ListKey line by line: the text before the first space must be an integer player
        /// ID, and the rest is the name, so "12 Ann Lee" gives (12, "Ann Lee"). Lines with no space
        /// after index 0, or with a bad number, are skipped, so an empty field gives an empty list.
        /// </summary>
        public static System.Collections.Generic.List<(long, string)> Allowed(ZDO loco)
        {
            var list = new System.Collections.Generic.List<(long, string)>();
            if (loco == null) return list;
            foreach (var line in loco.GetString(ListKey, "").Split('\n'))
            {
                var cut = line.IndexOf(' ');
                long id;
                if (cut > 0 && long.TryParse(line.Substring(0, cut), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out id))
                    list.Add((id, line.Substring(cut + 1)));
            }
            return list;
        }

        /// <summary>
        /// Inverse of Allowed: newlines in names become spaces so each entry stays on one line, and
        /// IDs use the invariant culture to match the parse.
        /// </summary>
        static string Pack(System.Collections.Generic.List<(long, string)> list) =>
            string.Join("\n", System.Linq.Enumerable.Select(list, a => a.Item1.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + " " + a.Item2.Replace('\n', ' ')));

        /// <summary>
        /// `|` binds tighter than `||`, so an unlocked train or an admin passes first. Otherwise a
        /// nonzero player must be the creator or be listed, which means player 0 is always refused
        /// on a locked train.
        /// </summary>
        public static bool May(ZDO loco, long player, bool admin) =>
            !Locked(loco) | admin || (player != 0 && (player == Creator(loco)
                || System.Linq.Enumerable.Any(Allowed(loco), a => a.Item1 == player)));

        /// <summary>
        /// The host takes its admin status from HostIsAdmin; every other game uses the Admin
        /// setting.
        /// </summary>
        public static bool AdminHere =>
            ZNet.instance != null && ZNet.instance.IsServer() ? HostIsAdmin : Settings.Admin;
        /// <summary>
        /// 0 when there is no local player, which May treats as nobody.
        /// </summary>
        public static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

        /// <summary>
        /// While set, MayHere passes every train.
        /// </summary>
        public static bool SkipOwnCheck { get; set; }

        public static bool MayHere(ZDO loco) => SkipOwnCheck || May(loco, Me, AdminHere);

        /// <summary>True for an admin or for the player who put the locomotive down.</summary>
        public static bool OwnsHere(ZDO loco) => loco != null && (AdminHere || Me != 0 && Me == Creator(loco));

        /// <summary>The name saved by <c>SaveName</c>, or the text for an unknown owner.</summary>
        public static string OwnerName(ZDO loco)
        {
            // An empty field, for example when SaveName never ran here, falls back to the
            // owner_unknown text.
            var name = loco.GetString(NameKey, "");
            return string.IsNullOrEmpty(name) ? Text.Get("owner_unknown") : name;
        }

        /// <summary>The locomotive of `vehicle`'s train: the reference itself when it is the engine, otherwise the engine
        /// pulling it, or `null` when there is none.</summary>
        public static ZDO TrainOf(ZDO vehicle)
        {
            if (vehicle == null) return null;
            // The engine is recognised by its prefab hash; any other vehicle is looked up through
            // Train.Pulling by its ZDOID.
            return vehicle.GetPrefab() == "bf_locomotive".GetStableHashCode() ? vehicle : Train.Pulling(vehicle.m_uid);
        }

        /// <summary>Tells the player who owns the train and returns true when this player may not use it.</summary>
        public static bool Refuses(Humanoid user, ZDO vehicle)
        {
            var loco = TrainOf(vehicle);
            // No engine means nothing to refuse.
            if (loco == null || MayHere(loco)) return false;
            if (user != null) user.Message(MessageHud.MessageType.Center,
                Text.Show(Text.Pack("msg_owned", ("owner", OwnerName(loco)))));
            RailPlugin.Log.LogInfo($"rail owners: {loco.m_uid} belongs to {OwnerName(loco)}, this player may not use it");
            return true;
        }

        /// <summary>
        /// Turns a network sender's peer ID into the player ID stored on that character's ZDO. The
        /// host's own session maps to the local player; other senders are found by peer or, failing
        /// that, by character UserID in the player list. Returns 0 when the character or its ZDO
        /// cannot be found.
        /// </summary>
        public static long PlayerOf(long sender)
        {
            if (ZNet.instance == null) return 0;
            if (sender == ZDOMan.GetSessionID()) return Me;
            var peer = ZNet.instance.GetPeer(sender);
            var cid = peer != null ? peer.m_characterID : System.Linq.Enumerable.FirstOrDefault(ZNet.instance.GetPlayerList(), p => p.m_characterID.UserID == sender).m_characterID;
            var zdo = cid.IsNone() ? null : ZDOMan.instance.GetZDO(cid);
            return zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID, 0);
        }

        /// <summary>
        /// Reads the final four bytes as an int and leaves the read position there; a package
        /// shorter than four bytes gives 0.
        /// </summary>
        static int LastInt(ZPackage args)
        {
            var n = args.Size();
            if (n < 4) return 0;
            args.SetPos(n - 4);
            return args.ReadInt();
        }

        public static void Ask(ZDOID loco, long who, bool add)
        {
            // Only asks; the server's OnAllow does the check and the change.
            ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, AllowRpc, loco, who, add);
        }

        /// <summary>
        /// Only the creator or an admin may edit. On add, `who` is a peer ID, turned into a player
        /// ID and a display name; an unknown player, the creator, or one already listed is ignored
        /// with no reply. On remove, `who` is compared with the stored IDs as given.
        /// </summary>
        public static void OnAllow(long sender, ZDOID locoId, long who, bool add)
        {
            if (!Network.IsServer) return;
            var loco = ZDOMan.instance.GetZDO(locoId);
            if (loco == null || !Settings.TrainOwners) return;
            var player = PlayerOf(sender);
            if (!Settings.IsAdmin(sender) && (player == 0 || player != Creator(loco)))
            {
                RailPlugin.Log.LogWarning($"rail owners: {RailAsk.Who(sender)} wanted to change the list of {locoId} and is not its owner");
                Network.Tell(sender, Text.Pack("msg_owned", ("owner", OwnerName(loco))));
                return;
            }
            var list = Allowed(loco);
            if (add)
            {
                var id = PlayerOf(who);
                var peer = ZNet.instance.GetPeer(who);
                var name = peer != null ? peer.m_playerName : RailAsk.Who(who);
                if (id == 0 || id == Creator(loco) || System.Linq.Enumerable.Any(list, a => a.Item1 == id)) return;
                list.Add((id, name));
            }
            else list.RemoveAll(a => a.Item1 == who);
            RailPlugin.Log.LogInfo($"rail owners: the list of {locoId} is now {string.Join(", ", System.Linq.Enumerable.Select(list, a => a.Item2))}, changed by {RailAsk.Who(sender)}");
            // The server does not write the field itself; the packed list goes to whichever game
            // owns the locomotive ZDO.
            Network.ToOwner(locoId, ListRpc, locoId, Pack(list));
        }

        public static void OnList(long sender, ZDOID locoId, string list)
        {
            // Lists from anyone but the server are ignored.
            if (!Network.FromServer(sender, ListRpc)) return;
            var loco = ZDOMan.instance.GetZDO(locoId);
            // Only the ZDO owner writes here, so a list that arrives after ownership has moved is
            // dropped.
            if (loco == null || !loco.IsOwner())
            {
                RailPlugin.Log.LogInfo($"rail owners: the list of {locoId} came to a game that does not own it, it is lost");
                return;
            }
            loco.Set(ListKey, list);
        }

        /// <summary>
        /// Read by AdminHere on the host; defaults to true.
        /// </summary>
        public static bool HostIsAdmin { get; set; } = true;

        /// <summary>
        /// RPCs whose first parameter is the ZDOID of the engine or a car.
        /// </summary>
        static readonly string[] Routed =
        {
            "bf_request", "bf_call", "bf_drive", "bf_couple", "bf_uncouple"
        };
        /// <summary>
        /// RPCs aimed at an object; Gate checks the RPC's target ZDO instead.
        /// </summary>
        static readonly string[] OfObject =
        {
            "bf_train_name", "bf_upgrade", "bf_light0", "bf_light1", "RPC_Remove"
        };

        // who put a locomotive down, kept in the ZDO so any other client can read it.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class SaveName
        {
            private static void Postfix(Piece __instance)
            {
                // Only the game owning the ZDO sets fields, and only locomotives are named; the
                // stored name comes from the local game's profile.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "bf_locomotive" || Game.instance == null) return;
                __instance.m_nview.GetZDO().Set(NameKey, Game.instance.GetPlayerProfile().GetName());
            }
        }

        // a locomotive this player may not use cannot be torn down by them.
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static class NoTeardown
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                // A removal that is already refused is left alone; Refuses also shows the owner to
                // the player.
                if (!__result || piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return;
                if (Utils.GetPrefabName(piece.gameObject) != "bf_locomotive") return;
                if (Owners.Refuses(__instance, piece.m_nview.GetZDO())) __result = false;
            }
        }

        // `bf_request` and `bf_call` name the engine itself; `bf_drive`, `bf_couple` and `bf_uncouple` name a car.
        // Anything else is left to the game.
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static class Gate
        {
            /// <summary>
            /// Very high priority runs this ahead of other prefixes.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(ZPackage pkg, bool __runOriginal)
            {
                // If an earlier prefix already skipped the call, that choice is passed on.
                // Clients, and games with TrainOwners off, check nothing.
                if (!__runOriginal || !Network.IsServer || !Settings.TrainOwners) return __runOriginal;
                routed = routed ?? System.Linq.Enumerable.ToDictionary(Routed, n => n.GetStableHashCode());
                ofObject = ofObject ?? System.Linq.Enumerable.ToDictionary(OfObject, n => n.GetStableHashCode());
                // Deserialize advances the read position, so it is restored for the original
                // method to read the RPC again.
                var pos = pkg.GetPos();
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                pkg.SetPos(pos);
                string name;
                var direct = routed.TryGetValue(data.m_methodHash, out name);
                // RPCs in neither table pass untouched.
                if (!direct && !ofObject.TryGetValue(data.m_methodHash, out name)) return true;
                ZDO vehicle;
                if (direct)
                {
                    var args = data.m_parameters;
                    args.SetPos(0);
                    vehicle = ZDOMan.instance.GetZDO(args.ReadZDOID());
                    if (name == "bf_drive")
                    {
                        // For bf_drive, a long after the ZDOID is skipped, and a false bool lets
                        // the call through unchecked.
                        args.ReadLong();
                        if (!args.ReadBool()) return true;
                    }
                    // A positive trailing int also lets these three calls through.
                    if ((name == "bf_drive" || name == "bf_couple" || name == "bf_uncouple") && LastInt(args) > 0) return true;
                }
                else
                {
                    vehicle = ZDOMan.instance.GetZDO(data.m_targetZDO);
                    // RPC_Remove is only gated when aimed at a locomotive.
                    if (name == "RPC_Remove" && (vehicle == null || vehicle.GetPrefab() != "bf_locomotive".GetStableHashCode())) return true;
                }
                var loco = TrainOf(vehicle);
                var sender = data.m_senderPeerID;
                // Passes when no engine is found, when the host itself sent the RPC, or when the
                // sender's player ID may use the train.
                if (loco == null || sender == ZDOMan.GetSessionID() || May(loco, PlayerOf(sender), Settings.IsAdmin(sender))) return true;
                RailPlugin.Log.LogInfo($"rail owners: dropped {name} of {RailAsk.Who(sender)} for {loco.m_uid}, it belongs to {OwnerName(loco)}");
                Network.Tell(sender, Text.Pack("msg_owned", ("owner", OwnerName(loco))));
                // Returning false skips the original handler, so the game does not handle this
                // RPC.
                return false;
            }
        }
    }
}
