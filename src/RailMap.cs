using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex
{
    // Shows the rail, the stations and the trains on the map. The server builds what there is to show and
    // sends it to every client, and each client draws it over the parts of the map that have been explored.
    public static class RailMap
    {
        private class Stop
        {
            public string name;
            public Vector3 position;
            public Minimap.PinData pin;
            public bool removed;
        }

        private class Moving
        {
            public Vector3 position;
            public Minimap.PinData pin;
            public bool removed;
            public string name = "";
        }

        private const int Format = 2;

        private const float Step = 4f;
        private static byte[] sent;
        private static float nextBuild;
        private static int builtGraph = -1;
        private static long builtStations = -1;
        private static float nextFullBuild;
        private const float FullBuild = 30f;

        // Train positions are sent once a second when they changed, and every ten seconds regardless.

        private static byte[] sentTrains;
        private static float nextTrains;
        private static float nextFullTrains;
        private const float TrainsEvery = 1f;
        private const float FullTrains = 10f;
        private static Dictionary<ZDOID, Moving> trains = new Dictionary<ZDOID, Moving>();

        private static List<Vector2[]> lines;
        private static List<Stop> stops = new List<Stop>();
        private static bool dirty;

        private static readonly Color Track = new Color32(110, 45, 30, 255);
        private static Minimap paintedOn; // the map that exists now, a new one has none of what was done to the old one
        private static Texture2D picture;
        private static int[] pixels = new int[0];
        private static RectInt box;              // the part of the map the picture covers
        private static Rect shownBox;            // the same part, as fractions of the map picture
        private static readonly List<GameObject> layers = new List<GameObject>();
        private static int drawnExplored = -1;   // how many track pixels are explored, -1 for the picture not yet drawn
        private static float nextExplored;

        private const float PaintEvery = 5f;
        private static float nextPaint;
        private static Sprite stationIcon;
        private static Sprite trainIcon;
        #region rpc

        public static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("bf_rail_map", OnMap);
            rpc.Register<ZPackage>("bf_rail_trains", OnTrains);
        }

        public static void Reset()
        {
            sent = null;
            nextBuild = 0f;
            builtGraph = -1;
            builtStations = -1L;
            nextFullBuild = 0f;
            nextPaint = 0f;
            lines = null;
            stops = new List<Stop>();
            dirty = false;
            sentTrains = null;
            nextTrains = 0f;
            nextFullTrains = 0f;
            trains = new Dictionary<ZDOID, Moving>();
            paintedOn = null;
            picture = null;
            pixels = new int[0];
            layers.Clear();
            drawnExplored = -1;
            nextExplored = 0f;
        }

        // The world is leaving, so the picture and the pins go with it.

        public static void Unload()
        {
            // Erase runs first, while layers and the picture are still held, then Reset drops the
            // references.
            Erase();
            RemovePins();
            Reset();
        }

        // One of the map toggles was changed: the track is erased when it is turned off and drawn again on the
        // next paint when it is turned back on, and the pins of what is turned off are taken off the map.

        public static void Switched()
        {
            if (!Settings.ShowTrack) Erase();

            // With no picture, track just turned on is drawn at the next paint instead of waiting
            // up to five seconds.
            if (picture == null)
            {
                dirty = lines != null;
                nextPaint = 0f;
            }
            if (!Settings.ShowStations)
                foreach (Stop stop in stops) RemovePin(stop);
            if (!Settings.ShowTrains)
                foreach (Moving train in trains.Values) RemovePin(train);
        }

        // A player who joined after the last change is sent what the others already have.

        public static void SendTo(long peer)
        {
            if (sent != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "bf_rail_map", new ZPackage(sent));
            if (sentTrains != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "bf_rail_trains", new ZPackage(sentTrains));
        }

        public static void Update()
        {
            if (Network.IsServer && Time.time >= nextBuild)
            {
                nextBuild = Time.time + 2f;
                long stats = Stations();
                // The graph's version and the stations tell whether rebuilding is worth doing at all, and the
                // result is still compared with what was sent before.
                if (builtGraph != Graph.Version || builtStations != stats || Time.time >= nextFullBuild)
                {
                    builtGraph = Graph.Version;
                    builtStations = stats;
                    nextFullBuild = Time.time + FullBuild;
                    byte[] next = Build();
                    if (sent == null || !next.SequenceEqual(sent))
                    {
                        sent = next;
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "bf_rail_map", new ZPackage(next));
                    }
                }
            }

            if (Network.IsServer && Time.time >= nextTrains)
            {
                nextTrains = Time.time + TrainsEvery;
                byte[] next = BuildTrains();
                // The ten second resend goes out even when nothing moved, which also refreshes
                // players whose earlier package was missed.
                if (sentTrains == null || !next.SequenceEqual(sentTrains) || Time.time >= nextFullTrains)
                {
                    sentTrains = next;
                    nextFullTrains = Time.time + FullTrains;
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "bf_rail_trains", new ZPackage(next));
                }
            }

            if (Settings.ShowTrack) Paint();
            if (Settings.ShowStations) UpdatePins();
            if (Settings.ShowTrains) UpdateTrainPins();
        }

        // Changes when a station is added, changed or removed.

        private static long Stations()
        {
            long total = 0;
            // Adding one to each revision makes every station count even at revision zero, so
            // adding or removing one always changes the total.
            foreach (ZDO zdo in Station.All()) total += zdo.DataRevision + 1u;
            return total;
        }

        private static byte[] Build()
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            // Ordered, so two rebuilds of the same graph give the same package and the player's map is not
            // redrawn for nothing.
            List<List<Vector2>> shapes = Graph.Lines.Select(Shape)
                .OrderBy(s => s[0].x).ThenBy(s => s[0].y).ToList();
            package.Write(shapes.Count);
            foreach (List<Vector2> shape in shapes)
            {
                package.Write(shape.Count);
                foreach (Vector2 point in shape)
                {
                    package.Write(Mathf.RoundToInt(point.x));
                    package.Write(Mathf.RoundToInt(point.y));
                }
            }

            // A sign station is pinned at its stop point, and the list is in name order so every client
            // gets the same one.
            List<(string name, Vector3 p)> points = new List<(string, Vector3)>();
            foreach (ZDO zdo in Station.All().Where(s => !string.IsNullOrEmpty(s.GetString("bf_name", ""))).OrderBy(s => s.GetString("bf_name", "")))
            {
                if (!Station.IsSign(zdo)) points.Add((zdo.GetString("bf_name", ""), zdo.GetPosition()));
                else if (Station.StopPoint(zdo, out Vector3 stop)) points.Add((zdo.GetString("bf_name", ""), stop));
            }
            package.Write(points.Count);
            foreach ((string name, Vector3 p) in points)
            {
                package.Write(name);
                package.Write(Mathf.RoundToInt(p.x));
                package.Write(Mathf.RoundToInt(p.z));
            }
            return package.GetArray();
        }

        private static List<Vector2> Shape(Line line)
        {
            List<Vector2> shape = new List<Vector2> { new Vector2(line.A.x, line.A.z) };
            // The middle points are kept only when they are at least a step away from the last one kept, the
            // two ends always.
            for (int i = 1; i < line.points.Length - 1; i++)
            {
                Vector2 p = new Vector2(line.points[i].x, line.points[i].z);
                // Distances are compared squared, so a step of 4 becomes 16 and no square root is
                // taken. A line with only its two ends keeps both, and very close ends still
                // appear twice.
                if ((p - shape[shape.Count - 1]).sqrMagnitude >= Step * Step) shape.Add(p);
            }
            shape.Add(new Vector2(line.B.x, line.B.z));
            return shape;
        }

        #endregion
        #region client

        // The lines and the stations are taken from what is sent even while the track is off, and drawn once
        // it is turned back on.

        private static void OnMap(long sender, ZPackage package)
        {
            if (!Network.FromServer(sender, "bf_rail_map") || package.ReadInt() != Format) return;
            List<Vector2[]> shapes = new List<Vector2[]>();
            int lineCount = package.ReadInt();
            for (int i = 0; i < lineCount; i++)
            {
                int count = package.ReadInt();
                // Each point is two ints of four bytes, so a count larger than the remaining bytes
                // divided by eight cannot be real; rejecting it here keeps a bad count from
                // allocating a huge array or reading past the end. Example: 100 bytes left allows
                // at most 12 points.
                if (count < 0 || count > (package.Size() - package.GetPos()) / 8)
                {
                    RailPlugin.Log.LogWarning($"rail map: a track line of {count} points does not fit the package, the map stays as it was");
                    return;
                }
                Vector2[] shape = new Vector2[count];
                for (int p = 0; p < count; p++) shape[p] = new Vector2(package.ReadInt(), package.ReadInt());
                shapes.Add(shape);
            }

            List<Stop> next = new List<Stop>();
            int pins = package.ReadInt();
            for (int i = 0; i < pins; i++)
            {
                string name = package.ReadString();
                Vector3 position = new Vector3(package.ReadInt(), 0f, package.ReadInt());
                // A station whose name and rounded position both match keeps its old object, so
                // its pin and its removed mark survive a resend; any change gives a new stop and a
                // new pin.
                Stop stop = stops.FirstOrDefault(s => s.name == name && s.position == position);
                next.Add(stop ?? new Stop { name = name, position = position });
            }
            // This runs before stops is replaced, since the old list is what holds the pins that
            // have to come off.
            foreach (Stop stop in stops.Where(s => !next.Contains(s))) RemovePin(stop);
            stops = next;
            lines = shapes;
            dirty = true;
            RailPlugin.Log.LogInfo($"rail map: {lines.Count} track lines, {stops.Count} stations");
        }

        private static bool Ready(out Minimap map)
        {
            map = Minimap.instance;
            return map != null && map.m_hasGenerated && map.m_mapTexture != null;
        }

        private static void Paint()
        {
            if (!Ready(out Minimap map))
            {
                return;
            }
            // A new map object has none of the old layers, so everything is dropped and the track
            // is rebuilt on it straight away.
            if (paintedOn != map)
            {
                Erase();
                paintedOn = map;
                dirty = lines != null;
                nextPaint = 0f;
            }

            if (dirty && Time.time >= nextPaint)
            {
                // Rebuilding is throttled to once in five seconds; packages arriving in between
                // only leave dirty set.
                nextPaint = Time.time + PaintEvery;
                dirty = false;
                Build(map);
            }
            if (picture != null && Time.time >= nextExplored)
            {
                nextExplored = Time.time + 1f;
                Draw(map);
            }
        }

        // The pixels the track crosses, and the texture they are on.

        private static void Build(Minimap map)
        {
            int size = map.m_textureSize;
            HashSet<int> set = new HashSet<int>();
            foreach (Vector2[] shape in lines)
            {
                for (int i = 0; i + 1 < shape.Length; i++)
                {
                    map.WorldToPixel(new Vector3(shape[i].x, 0f, shape[i].y), out int x0, out int y0);
                    map.WorldToPixel(new Vector3(shape[i + 1].x, 0f, shape[i + 1].y), out int x1, out int y1);
                    foreach ((int x, int y) in Pixels(x0, y0, x1, y1))
                    {
                        if (x < 0 || y < 0 || x >= size || y >= size) continue;
                        set.Add(y * size + x);
                    }
                }
            }
            pixels = set.ToArray();
            // Lines that fall wholly off the map leave nothing to draw, and Min and Max would
            // throw on an empty array.
            if (pixels.Length == 0)
            {
                Erase();
                return;
            }

            // The bounding box with one pixel of clear air around it, so the texture covers only the track
            // and not the whole map.
            int minX = pixels.Min(p => p % size) - 1, maxX = pixels.Max(p => p % size) + 1;
            int minY = pixels.Min(p => p / size) - 1, maxY = pixels.Max(p => p / size) + 1;
            box = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);

            // The texture is reused when the box keeps its size, so a resend of the same track
            // costs no new allocation.
            if (picture == null || picture.width != box.width || picture.height != box.height)
            {
                if (picture != null) UnityEngine.Object.Destroy(picture);
                picture = new Texture2D(box.width, box.height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
            }

            // The small and the large map each get their own layer showing the picture; see Layer.
            if (layers.Count == 0 || layers.Any(layer => layer == null))
            {
                foreach (GameObject layer in layers.Where(layer => layer != null)) UnityEngine.Object.Destroy(layer);
                layers.Clear();
                layers.Add(Layer.Make(map.m_mapImageSmall));
                layers.Add(Layer.Make(map.m_mapImageLarge));
            }

            shownBox = new Rect((float)box.x / size, (float)box.y / size, (float)box.width / size, (float)box.height / size);
            // Resetting the count forces Draw to upload even when the explored count is unchanged,
            // because the pixels are new.
            drawnExplored = -1;
            Draw(map);
        }

        // The track that has been explored, by this player or by others, redrawn only when that changes.

        private static void Draw(Minimap map)
        {
            int size = map.m_textureSize;
            int explored = 0;
            foreach (int p in pixels)
                if (map.m_explored[p] || map.m_exploredOthers[p]) explored++;
            // The count of explored track pixels stands in for which ones are explored; exploring
            // only ever adds, so an equal count means the same set and the upload can be skipped.
            if (explored == drawnExplored) return;
            drawnExplored = explored;

            // The whole picture is given back every time, the part outside the explored track as nothing.
            Color32[] block = new Color32[box.width * box.height];
            foreach (int p in pixels)
            {
                if (map.m_explored[p] || map.m_exploredOthers[p])
                    block[(p / size - box.y) * box.width + p % size - box.x] = Track;
            }
            picture.SetPixels32(block);
            picture.Apply();
            RailPlugin.Log.LogInfo($"rail map: {explored} of {pixels.Length} track pixels explored");
        }

        // Integer Bresenham across the map's pixel grid.

        private static IEnumerable<(int, int)> Pixels(int x0, int y0, int x1, int y1)
        {
            int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0);
            // The error term tracks both axes at once, so every step moves one pixel, diagonally
            // when both tests pass, and the end pixel is always reached since both coordinates
            // move toward it.
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, error = dx + dy;
            while (true)
            {
                yield return (x0, y0);
                if (x0 == x1 && y0 == y1) yield break;
                int e2 = 2 * error;
                if (e2 >= dy) { error += dy; x0 += sx; }
                if (e2 <= dx) { error += dx; y0 += sy; }
            }
        }

        private static void Erase()
        {
            foreach (GameObject layer in layers)
                if (layer != null) UnityEngine.Object.Destroy(layer);
            layers.Clear();
            if (picture != null) UnityEngine.Object.Destroy(picture);
            picture = null;
            pixels = new int[0];
            drawnExplored = -1;
        }

        #endregion
        #region pins

        // A station gets its pin once the ground it stands on is explored, named as the server sent it.

        private static void UpdatePins()
        {
            if (!Ready(out Minimap map) || Player.m_localPlayer == null) return;
            foreach (Stop stop in stops)
            {
                // Checking the map's own pin list notices a pin the player deleted.
                if (stop.pin != null && !map.m_pins.Contains(stop.pin))
                {
                    // The pin was taken off the map by something else, so it stays off.
                    stop.pin = null;
                    stop.removed = true;
                }
                if (stop.pin == null && !stop.removed && map.IsExplored(stop.position))
                {
                    stop.pin = map.AddPin(stop.position, Minimap.PinType.Icon3, stop.name, false, false, 0L, default(PlatformUserID));
                    stop.pin.m_icon = StationIcon();
                }
            }
        }

        private static Sprite StationIcon()
        {
            return stationIcon ? stationIcon : (stationIcon = Icon(new Color32(240, 226, 200, 255)));
        }

        private static Sprite TrainIcon()
        {
            return trainIcon ? trainIcon : (trainIcon = Icon(new Color32(255, 150, 40, 255)));
        }

        private static Sprite Icon(Color fill)
        {
            const int S = 64;
            Texture2D texture = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color outline = new Color32(35, 22, 15, 255);
            Color[] colors = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    bool body = Locomotive(x, y) && !Window(x, y);
                    bool near = false;
                    // A pixel within two pixels of the shape but not in it becomes outline; the
                    // window counts as near, so it is drawn in outline colour.
                    for (int dy = -2; dy <= 2 && !near; dy++)
                        for (int dx = -2; dx <= 2 && !near; dx++)
                            near = Locomotive(x + dx, y + dy);
                    colors[y * S + x] = body ? fill : near ? outline : Color.clear;
                }
            }
            texture.SetPixels(colors);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, S, S), new Vector2(0.5f, 0.5f));
        }

        private static bool Locomotive(int x, int y)
        {
            // The frame, three wheels, the boiler, the pilot at the front, the chimney and its top, the cab
            // and its roof.
            return Box(x, y, 4, 6, 59, 9)
                || Wheel(x, y, 18) || Wheel(x, y, 32) || Wheel(x, y, 46)
                || Box(x, y, 8, 22, 43, 34)
                || Box(x, y, 4, 14, 9, 26)
                || Box(x, y, 14, 34, 21, 45)
                || Box(x, y, 11, 44, 24, 49)
                || Box(x, y, 40, 22, 56, 45)
                || Box(x, y, 37, 45, 59, 49);
        }

        private static bool Window(int x, int y)
        {
            return Box(x, y, 44, 32, 52, 40);
        }

        private static bool Wheel(int x, int y, int center)
        {
            int dx = x - center, dy = y - 14;
            return dx * dx + dy * dy <= 25;
        }

        private static bool Box(int x, int y, int left, int bottom, int right, int top)
        {
            return x >= left && x <= right && y >= bottom && y <= top;
        }

        private static void RemovePin(Stop stop)
        {
            if (stop.pin != null && Minimap.instance != null) Minimap.instance.RemovePin(stop.pin);
            stop.pin = null;
        }

        private static void RemovePin(Moving train)
        {
            if (train.pin != null && Minimap.instance != null) Minimap.instance.RemovePin(train.pin);
            train.pin = null;
        }

        private static void RemovePins()
        {
            foreach (Stop stop in stops) RemovePin(stop);
            foreach (Moving train in trains.Values) RemovePin(train);
        }

        #endregion
        #region trains

        private static byte[] BuildTrains()
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            // A handcart is sent without a name. The list is ordered for the same reason the lines are.
            List<ZDO> list = Settings.MapTrains
                ? Train.Trains().OrderBy(l => l.m_uid.UserID).ThenBy(l => l.m_uid.ID).ToList()
                : new List<ZDO>();
            package.Write(list.Count);
            foreach (ZDO zdo in list)
            {
                Vector3 position = zdo.GetPosition();
                package.Write(zdo.m_uid);
                package.Write(Mathf.RoundToInt(position.x));
                package.Write(Mathf.RoundToInt(position.z));
                package.Write(Handcart.Is(zdo) ? "" : TrainName.Packed(zdo));
            }
            return package.GetArray();
        }

        private static void OnTrains(long sender, ZPackage package)
        {
            if (!Network.FromServer(sender, "bf_rail_trains") || package.ReadInt() != Format) return;
            Dictionary<ZDOID, Moving> next = new Dictionary<ZDOID, Moving>();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = package.ReadZDOID();
                Vector3 position = new Vector3(package.ReadInt(), 0f, package.ReadInt());
                string name = package.ReadString();
                // Keeping the existing object keeps the pin and the removed mark across updates.
                if (!trains.TryGetValue(id, out Moving train)) train = new Moving();
                train.position = position;
                // A renamed train loses its pin, and gets a new one under the new name on the next update.
                if (train.name != name)
                {
                    train.name = name;
                    RemovePin(train);
                }
                next[id] = train;
            }
            // Trains missing from the new list are gone, so their pins come off before the
            // dictionary is replaced.
            foreach (KeyValuePair<ZDOID, Moving> gone in trains.Where(t => !next.ContainsKey(t.Key))) RemovePin(gone.Value);
            if (next.Count != trains.Count || next.Keys.Any(id => !trains.ContainsKey(id)))
                RailPlugin.Log.LogInfo($"rail map: {next.Count} trains from the server");
            trains = next;
        }

        // One pin per train, on explored ground only.

        private static void UpdateTrainPins()
        {
            if (!Ready(out Minimap map) || Player.m_localPlayer == null) return;
            foreach (KeyValuePair<ZDOID, Moving> pair in trains)
            {
                Moving train = pair.Value;
                if (train.pin != null && !map.m_pins.Contains(train.pin))
                {
                    train.pin = null;
                    train.removed = true;
                    RailPlugin.Log.LogInfo($"rail map: the pin of the train {pair.Key} left the map, it stays off for this session");
                }
                // A train whose pin was removed from the map is skipped until the session's state
                // is reset.
                if (train.removed) continue;
                bool seen = map.IsExplored(train.position);
                if (train.pin == null && seen)
                {
                    train.pin = map.AddPin(train.position, Minimap.PinType.Icon3, Text.Show(train.name), false, false, 0L, default(PlatformUserID));
                    train.pin.m_icon = TrainIcon();
                    RailPlugin.Log.LogInfo($"rail map: the train {pair.Key} got its pin at {train.position.x:0}, {train.position.z:0}");
                }
                else if (train.pin != null && !seen)
                {
                    RemovePin(train);
                    RailPlugin.Log.LogInfo($"rail map: the train {pair.Key} is under the fog at {train.position.x:0}, {train.position.z:0}, its pin is off");
                }
                else if (train.pin != null)
                    train.pin.m_pos = train.position;
                if (train.pin != null) OnTop(train.pin);
            }
        }

        // Puts a train's pin above any station pin drawn over it.

        private static void OnTop(Minimap.PinData pin)
        {
            RectTransform element = pin.m_uiElement;
            if (element == null) return;
            int level = element.GetSiblingIndex();
            foreach (Stop stop in stops)
            {
                RectTransform other = stop.pin?.m_uiElement;
                // Only pins under the same parent share an order; a station drawn after the train
                // puts the train last.
                if (other != null && other.parent == element.parent && other.GetSiblingIndex() > level)
                { element.SetAsLastSibling(); return; }
            }
        }

        #endregion
        #region rendering

        private class Layer : MonoBehaviour
        {
            public RawImage under;
            private RawImage image;

            public static GameObject Make(RawImage under)
            {
                GameObject gameObject = new GameObject("bf_rail_track", typeof(RectTransform));
                RectTransform rect = (RectTransform)gameObject.transform;
                rect.SetParent(under.transform, false);
                // Under whatever else the game has on its own map.
                rect.SetAsFirstSibling();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                RawImage raw = gameObject.AddComponent<RawImage>();
                // The layer must not catch clicks meant for the map under it.
                raw.raycastTarget = false;
                Layer layer = gameObject.AddComponent<Layer>();
                layer.under = under;
                layer.image = raw;
                return gameObject;
            }

            // The picture is shown over the part of the map it covers, following whatever part of the map
            // the image under it shows.
            private void LateUpdate()
            {
                if (image == null) image = GetComponent<RawImage>();
                bool visible = under != null && picture != null && shownBox.width > 0f;
                image.enabled = visible;
                // The picture's UV rect is the visible map rect expressed in the picture's own
                // 0..1 space. Example: a box from 0.25 to 0.5 of the map, with the map showing 0.3
                // to 0.4, gives x = (0.3 - 0.25) / 0.25 = 0.2 and width 0.1 / 0.25 = 0.4; values
                // outside 0..1 fall on the clamped clear border.
                if (!visible) return;
                image.texture = picture;
                Rect uv = under.uvRect;
                image.uvRect = new Rect(
                    (uv.x - shownBox.x) / shownBox.width,
                    (uv.y - shownBox.y) / shownBox.height,
                    uv.width / shownBox.width,
                    uv.height / shownBox.height);
            }
        }
        #endregion
    }
}
