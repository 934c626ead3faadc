using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Belvodex
{
    public static class Placement
    {
        // The spacing of the points along a station's deck that are
        // checked against other lines.
        private const float DeckReach = 4f;
        // How close another line may come to one of those points.
        private const float DeckBeside = 0.5f;

        // The sign's side that was last logged, so the line is not named
        // on every frame of a held preview.
        private static int shownSide;

        // How far from a ghost's snap point the edge of a floor is looked for.
        private const float FloorReach = 1.2f;

        private static readonly Collider[] floorsNear = new Collider[64];
        private static Transform floorPoint;
        private static string floorShown;

        /// <summary>
        /// Whether a prefab is one of our vehicles.
        /// </summary>
        public static bool IsVehicle(string prefab) => prefab == "bf_locomotive" || prefab == "bf_wagon"
            || prefab == "bf_wagon_restaurant" || prefab == "bf_wagon_portal" || prefab == "bf_wagon_flat"
            || prefab == "bf_handcart";

        private static bool GoesOnTrack(string prefab) => IsVehicle(prefab) || prefab == "bf_station";

        public static void Unload() => GhostTrain.Hide();

        /// <summary>
        /// Snaps the ghost's snap point that sits at its origin to the
        /// middle of the nearest edge of a floor piece in reach, and turns
        /// the ghost to face along that edge's outward direction. A ghost
        /// with no such snap point, or with no floor edge in reach, is left
        /// as it is.
        /// </summary>
        private static void OntoFloor(Transform ghost, List<Transform> own, List<Piece> pieces,
            ref Transform a, ref Transform b)
        {
            Transform point = own.OrderBy(t => (t.position - ghost.position).sqrMagnitude).FirstOrDefault();
            // The nearest own snap point must sit within 0.1 m of the ghost's origin (a squared
            // distance of 0.01). Otherwise the ghost is left alone.
            if (point == null || (point.position - ghost.position).sqrMagnitude > 0.01f) return;

            float best = FloorReach;
            Piece floorPiece = null;
            Vector3 edgePoint = Vector3.zero, edgeNormal = Vector3.zero;
            // The search sphere is 2.7 m (1.2 + 1.5), wider than the 1.2 m an edge may be from the
            // point, so that floors whose colliders lie farther off are still found. Only the
            // first 64 colliders are looked at.
            int n = Physics.OverlapSphereNonAlloc(point.position, FloorReach + 1.5f, floorsNear,
                LayerMask.GetMask("piece"));
            for (int i = 0; i < n; i++)
            {
                Piece p = floorsNear[i].GetComponentInParent<Piece>();
                if (p == null || !FloorBox(p, out Vector3 c, out Vector3 s)) continue;
                // The top face of the box, for example 0.25 for a center at 0 and a height of 0.5.
                float deck = c.y + s.y / 2f;
                // The centers of the four edges of the deck.
                foreach (var side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                {
                    // For the right side with a width of 2, this is 1 m to the right of the
                    // center, on the deck.
                    Vector3 lip = new Vector3(c.x + side.x * s.x / 2f, deck, c.z + side.z * s.z / 2f);
                    Vector3 w = p.transform.TransformPoint(lip);
                    float d = Vector3.Distance(w, point.position);
                    if (d < best)
                    {
                        best = d;
                        floorPiece = p;
                        edgePoint = w;
                        // The edge direction is flattened onto the ground plane, so a tilted floor
                        // still gives a level heading.
                        edgeNormal = Vector3.ProjectOnPlane(p.transform.TransformDirection(side), Vector3.up).normalized;
                    }
                }
            }
            // A flattened direction that is close to zero, as from a steeply tilted piece, is
            // rejected.
            if (floorPiece == null || edgeNormal.sqrMagnitude < 0.5f) return;

            // The ghost faces the edge's direction or its opposite, whichever
            // is nearer the way it is being held.
            Vector3 normal = Vector3.Dot(Vector3.ProjectOnPlane(ghost.forward, Vector3.up), edgeNormal) >= 0f
                ? edgeNormal : -edgeNormal;
            ghost.rotation = Quaternion.LookRotation(normal, Vector3.up);

            // A single edge transform is made once and kept across scenes. It is moved on every
            // call, so b only holds while the current snap stands.
            if (floorPoint == null)
            {
                GameObject anchor = new GameObject("BelvodexRailFloorSnap");
                Object.DontDestroyOnLoad(anchor);
                floorPoint = new GameObject("edge").transform;
                floorPoint.SetParent(anchor.transform, false);
            }
            floorPoint.position = edgePoint;
            a = point; b = floorPoint;
            // The floor joins the pieces the snap considers, with no duplicates.
            if (!pieces.Contains(floorPiece)) pieces.Add(floorPiece);

            // One write per changed pairing: a line per frame would bury the log.
            string shown = $"{Utils.GetPrefabName(floorPiece.gameObject)} {edgePoint:0.00} {Quaternion.LookRotation(normal).eulerAngles.y:0}";
            if (shown != floorShown)
            {
                floorShown = shown;
                RailPlugin.Log.LogInfo($"rail floor snap: {Utils.GetPrefabName(ghost.gameObject)} onto the edge of {Utils.GetPrefabName(floorPiece.gameObject)} at {edgePoint:0.00}, heading {Quaternion.LookRotation(normal).eulerAngles.y:0}");
            }
        }

        /// <summary>The box of a floor piece, in the piece's own frame with
        /// the root's scale taken out: none for a piece that is a rail, whose
        /// name names no floor, or that has other than a single solid box
        /// collider, and none for a box too small or too thick for a
        /// deck.</summary>
        public static bool FloorBox(Piece piece, out Vector3 center, out Vector3 size)
        {
            center = size = Vector3.zero;
            // The name test is case-sensitive.
            if (piece.GetComponent<RailTrack>() != null || !Utils.GetPrefabName(piece.gameObject).Contains("floor")) return false;
            BoxCollider[] boxes = piece.GetComponentsInChildren<BoxCollider>().Where(c => !c.isTrigger).ToArray();
            if (boxes.Length != 1) return false;
            BoxCollider b = boxes[0];
            // This maps the collider's local frame into the piece's frame.
            Matrix4x4 rel = piece.transform.worldToLocalMatrix * b.transform.localToWorldMatrix;
            center = rel.MultiplyPoint3x4(b.center);
            size = Vector3.Scale(b.size, b.transform.lossyScale);
            // Divided by the root's own scale: the collider's lossyScale
            // already carries it.
            Vector3 rs = piece.transform.lossyScale;
            // For example, a root scale of 2 on a collider with size 1 gives a lossy size of 2 and
            // an unscaled size of 1.
            size = new Vector3(size.x / rs.x, size.y / rs.y, size.z / rs.z);
            // The deck must be at least 0.9 m along x and z, and at most 1.1 m thick.
            return size.x >= 0.9f && size.z >= 0.9f && size.y <= 1.1f;
        }

        /// <summary>Whether the station's deck, laid along forward from
        /// origin, keeps clear of every junction line; a loop joined to the
        /// station's own line is passed over.</summary>
        public static bool DeckClear(Vector3 origin, Vector3 forward, out string why)
        {
            why = null;
            // The line the ghost is laid on.
            Graph.Nearest(origin, 0.5f, out Line mine, out _);
            foreach (Line other in Graph.Lines)
            {
                if (!Graph.Junction(other, out string what)) continue;
                if (what == "track_loop" && other == mine) continue; // how a loop is joined

                // Five points along the deck at -4, -2, 0, 2 and 4 m, which covers the 8 m named
                // in the message.
                for (int i = -2; i <= 2; i++)
                {
                    Vector3 p = origin + forward * (Placement.DeckReach * i / 2f);
                    if (Graph.Distance(other, p) < Placement.DeckBeside)
                    {
                        why = $"the deck of the station reaches over the {what} whose line passes {RailAsk.Spot(p)}, a station needs track with a single line along its {Placement.DeckReach * 2f:0} m";
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool OneLine(RailTrack track, Vector3 point)
            => track.Lines.Count == 1 || (track.m_model == "track_loop" && track.LinesNear(point, 3f) == 1);

        /// <summary>
        /// Lays the ghost on the rail the placement ray hits: at the closest
        /// point of the track, facing along it in the direction nearer its
        /// current facing. False where the ray meets no rail.
        /// </summary>
        private static bool OnTrack(Player player, GameObject ghost, out RailTrack track)
        {
            track = null;

            Ray ray = Vr.PlaceRay();
            if (!Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 50f,
                    player.m_placeRayMask)) return false;

            track = hit.collider.GetComponentInParent<RailTrack>();
            if (track == null || !track.Closest(hit.point, out Vector3 point, out Vector3 heading)) return false;

            // The heading is flipped when it points away from the current facing, so the ghost
            // keeps its facing as the track's direction changes.
            if (Vector3.Dot(ghost.transform.rotation * Vector3.forward, heading) < 0f) heading = -heading;
            ghost.transform.position = point;
            ghost.transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
            return true;
        }

        /// <summary>
        /// The ghost of a vehicle or a station is valid only on a rail.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class OnTrackOnly
        {
            /// <summary>
            /// Lower priority runs this after normal postfixes, so the rail rules get the later say
            /// on the status.
            /// </summary>
            [HarmonyPriority(Priority.LowerThanNormal)]
            private static void Postfix(Player __instance)
            {
                GameObject ghost = __instance.m_placementGhost;
                if (ghost == null || !ghost.activeSelf || !Placement.GoesOnTrack(ghost.name)) return;
                // A station needs track with a single line, a clear deck and
                // no other station close by.
                if (!Placement.OnTrack(__instance, ghost, out RailTrack track)
                    || (ghost.name == "bf_station" && (!Placement.OneLine(track, ghost.transform.position) || !Placement.DeckClear(ghost.transform.position, ghost.transform.forward, out _) || Station.Crowded(ghost.transform.position))))
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                // The ghost's look is set again from the final status, including the case where
                // the game's own status is kept.
                __instance.SetPlacementGhostValid(__instance.m_placementStatus == Player.PlacementStatus.Valid);
            }
        }

        /// <summary>
        /// A station's sign and a train console as ghosts: the sign shows
        /// the ghost train at the stop it would make, the console shows its
        /// link to the nearest sign.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class SignAndConsole
        {
            [HarmonyPriority(Priority.LowerThanNormal)]
            private static void Postfix(Player __instance)
            {
                // Only the local player's ghost drives the ghost train and the link.
                if (__instance != Player.m_localPlayer) return;
                GameObject ghost = __instance.m_placementGhost;
                string name = ghost != null && ghost.activeSelf ? ghost.name : null;
                // True means the ghost train is shown. Every other case hides it.
                if (name == "bf_station_sign" && SignAndConsole.Sign(__instance, ghost)) return;
                GhostTrain.Hide();
                if (name == "bf_train_console") SignAndConsole.Console(__instance, ghost);
            }

            private static bool Sign(Player player, GameObject ghost)
            {
                if (player.m_placementStatus != Player.PlacementStatus.Valid) return false;
                if (!Station.FindStop(ghost.transform.position, out Line line, out float s)) { SignAndConsole.Refuse(player); return false; }
                line.At(s, out Vector3 point, out Vector3 heading);
                if (Station.Crowded(point)) { SignAndConsole.Refuse(player); return false; }
                // The side of the line the sign is held toward sets the
                // direction the wagons stand in.
                int side = SignAndConsole.SideOf(ghost.transform, heading);
                // This logs once per change of side. Since the side starts at 0, the first side is
                // always logged.
                if (side != shownSide)
                {
                    shownSide = side;
                    RailPlugin.Log.LogInfo("rail: the wagons of the ghost train stand toward the " + (side > 0 ? "B" : "A") + " end of the line");
                }
                // The cursor's direction is the opposite of the side.
                GhostTrain.Show(new TrackCursor { line = line, s = s, dir = -side });
                return true;
            }

            /// <summary>
            /// Which way along the line the sign faces, measured on its right
            /// with a little of its forward: 1 or -1.
            /// </summary>
            private static int SideOf(Transform sign, Vector3 along) =>
                Vector3.Dot(sign.right + sign.forward * 0.2f, along) >= 0f ? 1 : -1;

            private static void Console(Player player, GameObject ghost)
            {
                StationConsole c = ghost.GetComponent<StationConsole>();
                ZDO sign = Station.NearestSign(ghost.transform.position);
                // The console may have no StationConsole. With no sign near, placement is refused.
                if (sign == null) { c?.HideLink(); SignAndConsole.Refuse(player); return; }
                c?.ShowLink(sign.GetPosition());
            }

            private static void Refuse(Player player)
            {
                player.m_placementStatus = Player.PlacementStatus.Invalid;
                player.SetPlacementGhostValid(false);
            }
        }

        /// <summary>
        /// The station sign's build description gets a line about its side.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class SideInfo
        {
            private static void Postfix(Hud __instance, Piece piece)
            {
                if (piece != null && piece.name == "bf_station_sign")
                {
                    TMP_Text description = __instance.m_pieceDescription;
                    description.text = description.text + "\n" + Text.Get("sign_side_info");
                }
            }
        }

        /// <summary>
        /// The ghost train: a locomotive and its wagons laid down the line
        /// from the stop, as bodies of meshes with no collider of their own.
        /// Rebuilt only when the number of bodies changes or one is lost.
        /// </summary>
        private static class GhostTrain
        {
            private static Material look;
            private static readonly List<GameObject> bodies = new List<GameObject>();

            // Moving parts of the running gear, left out of the ghost.
            private static readonly HashSet<string> Moved = new HashSet<string>
                { "rod_main", "crosshead", "rod_eccentric", "rod_valve" };

            public static void Show(TrackCursor head)
            {
                List<(Vector3, Quaternion)> pieces = Train.Ghost(head, Settings.MaxWagons);
                // Bodies are rebuilt when their count differs or one has been destroyed. Otherwise
                // they are only moved.
                if (bodies.Count != pieces.Count || bodies.Any(b => b == null))
                {
                    Hide();
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        // A body that cannot be built hides the whole ghost.
                        GameObject body = Body(i == 0 ? "bf_locomotive" : "bf_wagon");
                        // Hide also clears the bodies built so far.
                        if (body == null) { Hide(); return; }
                        bodies.Add(body);
                    }
                    RailPlugin.Log.LogInfo($"rail: ghost train of {bodies.Count} bodies at the stop {RailAsk.Spot(head.Position)}");
                }
                for (int i = 0; i < pieces.Count; i++) bodies[i].transform.SetPositionAndRotation(pieces[i].Item1, pieces[i].Item2);
            }

            public static void Hide()
            {
                foreach (GameObject b in bodies) if (b != null) Object.Destroy(b);
                bodies.Clear();
            }

            private static GameObject Body(string prefab)
            {
                GameObject piece = Pieces.All.FirstOrDefault(p => p.name == prefab);
                if (piece == null) return null;
                // One translucent material is built once and shared by every body.
                if (look == null) look = new Material(Shader.Find("UI/Default")) { color = new Color(0.55f, 0.8f, 1f, 0.35f) };

                Transform src = piece.transform;
                GameObject body = new GameObject("ghost " + prefab);
                foreach (MeshFilter mf in piece.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.GetComponent<MeshRenderer>() == null || mf.sharedMesh == null) continue;
                    if (Moved.Contains(mf.name) || !Shown(mf.transform, src)) continue;
                    // Offsets are taken relative to the prefab root, so each part sits under the
                    // body as it sits under the piece.
                    Matrix4x4 rel = src.worldToLocalMatrix * mf.transform.localToWorldMatrix;

                    var part = new GameObject(mf.name);
                    part.transform.SetParent(body.transform, false);
                    part.transform.localPosition = rel.GetColumn(3);
                    part.transform.localRotation = rel.rotation;
                    part.transform.localScale = rel.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer partRenderer = part.AddComponent<MeshRenderer>();
                    // One material per submesh, so every submesh is drawn.
                    partRenderer.sharedMaterials = Enumerable.Repeat(look, mf.sharedMesh.subMeshCount).ToArray();
                    partRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    partRenderer.receiveShadows = false;
                }
                return body;
            }

            /// <summary>Whether the part below root is shown: it and every
            /// object between it and root are active.</summary>
            private static bool Shown(Transform part, Transform root)
            {
                // The root's own active state is not checked.
                for (Transform t = part; t != null && t != root; t = t.parent)
                    if (!t.gameObject.activeSelf) return false;
                return true;
            }
        }

        /// <summary>
        /// A rail ghost snaps to the snap points of the rails near each of
        /// its own snap points, within the game's snap distance; with none
        /// in reach it may snap to the edge of a floor.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.FindClosestSnapPoints))]
        private static class TrackSnapsToTrack
        {
            private static readonly List<Transform> own = new List<Transform>();
            private static readonly List<Transform> ends = new List<Transform>();
            private static readonly Collider[] near = new Collider[256];

            private static void Postfix(Player __instance, Transform ghost, float maxSnapDistance,
                ref Transform a, ref Transform b, List<Piece> pieces, ref bool __result)
            {
                // Other ghosts keep the game's result.
                if (ghost.GetComponent<RailTrack>() == null) return;

                // With no snap point chosen by hand, a drawbridge ghost first
                // rests where the placement ray meets.
                int manual = __instance.m_manualSnapPoint;
                // A negative value means no snap point was chosen by hand.
                if (manual < 0 && Utils.GetPrefabName(ghost.gameObject) == "bf_track_drawbridge"
                    && __instance.PieceRayTest(out var rayPoint, out _, out _, out _, out _, false))
                    ghost.position = rayPoint;

                own.Clear();
                ghost.GetComponent<Piece>().GetSnapPoints(own);

                // The game's own choice is discarded and rebuilt from rail snap points only.
                a = null;
                b = null;
                float best = float.MaxValue;
                int mask = LayerMask.GetMask("piece", "piece_nonsolid");
                for (int i = 0; i < own.Count; i++)
                {
                    if (manual >= 0 && i != manual) continue;
                    Transform p = own[i];
                    // The sphere is 1 m wider than the snap distance, so nearby rails are caught.
                    // Only the first 256 colliders are looked at.
                    int n = Physics.OverlapSphereNonAlloc(p.position, maxSnapDistance + 1f, near, mask);
                    for (int k = 0; k < n; k++)
                    {
                        if (near[k].GetComponentInParent<RailTrack>() == null) continue;
                        Piece o = near[k].GetComponentInParent<Piece>();
                        if (o == null) continue;
                        // Every rail in the sphere joins the pieces, even if none of its points is
                        // in reach.
                        if (!pieces.Contains(o)) pieces.Add(o);
                        ends.Clear();
                        o.GetSnapPoints(ends);
                        foreach (Transform c in ends)
                        {
                            float d = Vector3.Distance(c.position, p.position);
                            // On equal distances, the pair found first is kept.
                            if (d > maxSnapDistance || d >= best) continue;
                            best = d;
                            a = p;
                            b = c;
                        }
                    }
                }

                string self = Utils.GetPrefabName(ghost.gameObject);

                // No rail end in reach: the edge of a floor.
                if (a == null && manual < 0 && self != "bf_track_drawbridge" && self != "bf_track_fit") Placement.OntoFloor(ghost, own, pieces, ref a, ref b);

                // True only when a pair was found, whether rail to rail or rail to floor.
                __result = a != null;
            }
        }
    }
}
