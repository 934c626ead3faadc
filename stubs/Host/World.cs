// The host program's stand-in: loads the plug-in as BepInEx does, brings up a listen-server world with one local
// player and plays it by typed commands. Only what the mod's jobs need; no rendering, no real networking.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace RailHost
{
    public sealed class World
    {
        public const float Step = 0.05f;
        // The game's items the mod asks for, and the hammer that carries the build pieces.
        static readonly string[] Items = { "Wood", "RoundLog", "Stone", "Coal", "Iron", "Chain", "Tar", "Resin", "Copper",
            "Bronze", "Silver", "Guck", "TrophyDeer", "BlackMetal", "Raspberry", "Blueberries", "MushroomYellow",
            "BoneFragments", "RawMeat", "CookedMeat" };
        // The game's pieces that the mod copies or looks up by name, as plain objects.
        static readonly string[] Builds = { "wood_beam", "iron_grate", "stone_pillar", "piece_groundtorch_wood",
            "piece_groundtorch", "piece_groundtorch_green", "piece_groundtorch_blue", "piece_groundtorch_mist",
            "piece_dvergr_lantern_pole", "portal_wood", "piece_cookingstation", "fire_pit", "smelter", "itemstand",
            "piece_drawbridge", "darkwood_beam", "wood_pole2", "wood_pole_log", "woodiron_pole", "darkwood_pole",
            "ashwood_pole_2m", "blackmarble_column_1", "wood_beam_45", "wood_log_45", "woodiron_beam_45",
            "darkwood_beam_45", "ashwood_wall_beam_45", "wood_floor", "bed" };

        // The game's own words that the mod's texts take in.
        static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["KEY_HotbarUse"] = "1", ["piece_use"] = "Use",
            ["piece_useitem"] = "Use item", ["piece_fire_fuel"] = "Fuel", ["msg_outof"] = "Out of",
            ["msg_fireadding"] = "Adding $1", ["msg_cantaddmore"] = "Can't add more $1", ["msg_blocked"] = "Blocked",
            ["piece_portal_unconnected"] = "Not connected", ["piece_portal_tag"] = "Tag", ["piece_portal_connected"] = "Connected",
            ["piece_portal_settag"] = "Set tag", ["piece_groundtorchwood"] = "Wood torch", ["msg_noteleport"] = "You can't teleport",
            ["msg_blockedbyboss"] = "Blocked by a boss", ["hud_nothingtobuild"] = "Nothing to build",
        };

        public string Root { get; private set; }
        public Assembly Plugin { get; private set; }
        public Player Player => Player.m_localPlayer;
        public readonly List<GameObject> Placed = new List<GameObject>();
        GameObject m_prefabs;
        List<GameObject> m_items, m_builds;
        GameObject[] m_scene;

        public static World Start(string root, string plugin = null)
        {
            var world = new World { Root = root };
            Directory.CreateDirectory(root);
            Paths.SetRoot(root);
            world.Load(plugin ?? Path.Combine(AppContext.BaseDirectory, "Railroads.dll"));
            world.Up();
            return world;
        }

        // As BepInEx does: the [BepInPlugin] class of the dll, added to the manager object, which wakes it.
        void Load(string dll)
        {
            Plugin = Assembly.LoadFrom(dll);
            var type = Plugin.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Chainloader.LoadPlugin(type, dll, manager);
        }

        // The main scene: database, network scene (the saved world loaded into it when there is one), game and GUI,
        // then the local player spawns with the hammer and the materials.
        void Up(string saved = null)
        {
            if (m_prefabs == null)
            {
                var english = Localization.Languages["English"] = new Dictionary<string, string>(Words);
                foreach (var item in Items) english["item_" + item.ToLowerInvariant()] = item;
                Localization.instance.SetupLanguage("English");
                m_prefabs = new GameObject("_GamePrefabs");
                m_prefabs.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_prefabs);
                m_items = Items.Select(Item).ToList();
                var hammer = Item("Hammer");
                hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
                m_items.Add(hammer);
                m_builds = Builds.Select(Build).ToList();
                // The hammer builds the game's own pieces too
                hammer.GetComponent<PieceTable>().m_pieces.AddRange(m_builds);
                m_builds.Add(Boar());
                m_builds.Add(Log());
                Heightmap.CreateGround(Vector3.zero, 2048f, 0f);
            }
            var db = new GameObject("_ObjectDB");
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items.AddRange(m_items);
            db.SetActive(true);
            ZNet.CreateListenServer("World", m_items.Concat(m_builds));
            if (saved != null) ZNet.instance.LoadWorld(saved);
            var gui = new GameObject("_Game");
            gui.SetActive(false);
            foreach (var part in new[] { typeof(Game), typeof(Hud), typeof(MessageHud), typeof(Minimap), typeof(Menu),
                         typeof(global::Console), typeof(Chat), typeof(TextInput), typeof(InventoryGui), typeof(GameCamera) })
                gui.AddComponent(part);
            gui.SetActive(true);
            Game.instance.RequestRespawn(false);
            Frames(3);
            Player.Give("Hammer");
            foreach (var name in Items) Player.Give(name, 500);
            Player.EquipHammer();
            Frames(2);
            m_scene = new[] { db, ZNet.instance.gameObject, gui };
        }

        GameObject Item(string name)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<ZNetView>();
            // A dropped item lies on its own body
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = name == "Hammer" ? 1 : 999;
            drop.m_itemData.m_dropPrefab = go;
            // Cooked food is eaten, and has a look to lay on a table
            if (name.StartsWith("Cooked"))
            {
                drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                var look = new GameObject("model");
                look.transform.SetParent(go.transform);
                look.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                look.AddComponent<MeshRenderer>();
            }
            return go;
        }

        GameObject Build(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_" + name;
            go.AddComponent<WearNTear>();
            var box = go.AddComponent<BoxCollider>();
            box.size = Vector3.one;
            var look = new GameObject("model");
            look.transform.SetParent(go.transform);
            look.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name };
            Part(go, name);
            return go;
        }

        // A creature that can be tamed, on its own body
        GameObject Boar()
        {
            var go = new GameObject("Boar") { layer = LayerMask.NameToLayer("character") };
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = 20f;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.5f, 0f);
            capsule.height = 1f;
            capsule.radius = 0.4f;
            var boar = go.AddComponent<Character>();
            boar.m_name = "$enemy_boar";
            boar.m_health = 100f;
            go.AddComponent<MonsterAI>();
            go.AddComponent<Tameable>();
            go.AddComponent<ZSyncTransform>();
            return go;
        }

        // A fallen log
        GameObject Log()
        {
            var go = new GameObject("beech_log");
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<TreeLog>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 4f);
            return go;
        }

        // The game's component that the mod looks for on some of its pieces: torches and the fire pit burn, the
        // smelter takes coal, the portal and its trigger, the stand and the cooking station.
        void Part(GameObject go, string name)
        {
            ItemDrop ItemOf(string item) => m_items.First(i => i.name == item).GetComponent<ItemDrop>();
            if (name.Contains("torch") || name.Contains("lantern") || name == "fire_pit")
            {
                var burning = go.AddComponent<Fireplace>();
                burning.m_fuelItem = ItemOf(name.Contains("torch_wood") || name == "fire_pit" ? "Wood" : "Resin");
                // The fire pit's flame, shown while it burns
                if (name == "fire_pit") (burning.m_enabledObject = new GameObject("fire")).transform.SetParent(go.transform);
            }
            else if (name == "smelter") go.AddComponent<Smelter>().m_fuelItem = ItemOf("Coal");
            else if (name == "piece_cookingstation")
            {
                var slot = new GameObject("slot");
                slot.transform.SetParent(go.transform);
                var station = go.AddComponent<CookingStation>();
                station.m_slots = new[] { slot.transform };
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = ItemOf("RawMeat"), m_to = ItemOf("CookedMeat") });
            }
            else if (name == "itemstand") go.AddComponent<ItemStand>();
            else if (name == "bed") go.AddComponent<Bed>();
            else if (name == "portal_wood")
            {
                go.AddComponent<TeleportWorld>();
                var trigger = new GameObject("trigger");
                trigger.transform.SetParent(go.transform);
                trigger.AddComponent<BoxCollider>().isTrigger = true;
                trigger.AddComponent<TeleportWorldTrigger>();
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame(Step);
        }

        // One typed command, and what it printed.
        public string Run(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("//")) return "";
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try { return Do(words[0], words.Skip(1).ToArray(), rest); }
            catch (Exception e) { return "error: " + e.Message; }
        }

        string Do(string verb, string[] a, string rest)
        {
            switch (verb)
            {
                case "place":
                {
                    var prefab = ZNetScene.instance.GetPrefab(a[0]) ?? throw new ArgumentException("no prefab " + a[0]);
                    var rot = Quaternion.Euler(0f, a.Length > 4 ? F(a[4]) : 0f, 0f);
                    var made = Player.PlacePiece(prefab, new Vector3(F(a[1]), F(a[2]), F(a[3])), rot);
                    Frames(1);
                    if (made == null) return "refused " + Messages();
                    Placed.Add(made);
                    return $"#{Placed.Count} {a[0]} at {made.transform.position}";
                }
                case "remove": return Player.Remove(Target(a[0])) ? "removed" : "not removed " + Messages();
                case "hover":
                {
                    var hovered = Player.Hover(Target(a[0]));
                    Frames(1);
                    return $"[{(hovered != null ? hovered.name : "nothing")}] {Hud.instance.m_hoverName.text}";
                }
                case "use":
                {
                    bool done = Player.Use(Target(a[0]), a.Contains("alt"), a.Contains("hold"));
                    Frames(1);
                    return (done ? "used" : "not used") + Messages();
                }
                case "key": Input.Press(Key(a[0])); Frames(1); Input.Release(Key(a[0])); Frames(1); return "";
                case "hold": Input.Press(Key(a[0])); return "";
                case "release": Input.Release(Key(a[0])); return "";
                case "button": ZInput.Press(a[0]); Frames(1); ZInput.Release(a[0]); Frames(1); return "";
                case "console":
                    global::Console.instance.TryRunCommand(rest);
                    Frames(1);
                    return string.Join("\n", global::Console.instance.TakeOutput());
                case "text": TextInput.instance.Submit(rest); Frames(1); return "";
                case "click":
                    if (!UiDriver.Click(rest)) return "no button " + rest;
                    Frames(1);
                    return "clicked " + rest;
                case "frames": Frames(int.Parse(a[0])); return "";
                case "seconds": Frames((int)Math.Ceiling(F(a[0]) / Step)); return "";
                case "zdo": return Zdo(Target(a[0]));
                case "components":
                    return string.Join("\n", Target(a[0]).GetComponentsInChildren<Component>(true)
                        .Select(c => $"{c.gameObject.name}: {c.GetType().Name}"));
                case "windows": return string.Join("\n", UiDriver.Texts());
                case "messages": return Messages().Trim();
                case "give": Player.Give(a[0], a.Length > 1 ? int.Parse(a[1]) : 1); return "";
                case "peer": ZNet.instance.AddPeer(long.Parse(a[0]), a.Length > 1 ? a[1] : "peer" + a[0]); Frames(1); return "";
                case "send":
                    ZRoutedRpc.instance.SendAs(long.Parse(a[0]), a[1], a.Skip(2).Select(Arg).ToArray());
                    Frames(1);
                    return "";
                case "sent":
                {
                    var sent = ZRoutedRpc.instance.m_sent.Select(c => c.ToString()).ToList();
                    ZRoutedRpc.instance.m_sent.Clear();
                    return string.Join("\n", sent);
                }
                case "save": ZNet.instance.SaveWorld(Path.Combine(Root, "world.db")); return "saved";
                case "load": Reload(); return "loaded";
                case "reload": HotReload(); return "reloaded";
                default: return "unknown command " + verb;
            }
        }

        // The world saved and left (every object of the scene gone), then entered again from the saved file.
        void Reload()
        {
            string file = Path.Combine(Root, "world.db");
            ZNet.instance.SaveWorld(file);
            foreach (var view in UnityEngine.Object.FindObjectsOfType<ZNetView>()) UnityEngine.Object.Destroy(view.gameObject);
            foreach (var part in m_scene) UnityEngine.Object.Destroy(part);
            Frames(1);
            Placed.Clear();
            Up(file);
        }

        // A hot loader's part: the module unloads, its patches come off, the map it returns is handed over, and
        // the module loads again into the running world.
        void HotReload()
        {
            var module = (Belvodex.Hot.IHotModule)Activator.CreateInstance(Plugin.GetType("Belvodex.RailModule"));
            var host = (Belvodex.Hot.HotHost)Plugin.GetType("Belvodex.RailPlugin").GetField("Host").GetValue(null);
            var handover = module.Unload();
            host.Harmony.UnpatchAll(host.Harmony.Id);
            host.Handover.Clear();
            foreach (var pair in handover) host.Handover[pair.Key] = pair.Value;
            Frames(1);
            module.Load(host);
            Frames(2);
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        // A typed argument of a routed call: int:, long:, float:, bool:, zdo:<target>, vec:x,y,z; else a string.
        object Arg(string s)
        {
            int colon = s.IndexOf(':');
            string kind = colon > 0 ? s.Substring(0, colon) : "", v = colon > 0 ? s.Substring(colon + 1) : s;
            switch (kind)
            {
                case "int": return int.Parse(v);
                case "long": return long.Parse(v);
                case "float": return F(v);
                case "bool": return bool.Parse(v);
                case "zdo": return Target(v).GetComponent<ZNetView>().GetZDO().m_uid;
                case "vec": var p = v.Split(','); return new Vector3(F(p[0]), F(p[1]), F(p[2]));
                default: return s;
            }
        }

        // #n is the n-th placed object, "player" the local player; else the nearest live object of that prefab.
        public GameObject Target(string name)
        {
            if (name == "player") return Player.gameObject;
            if (name.StartsWith("#")) return Placed[int.Parse(name.Substring(1)) - 1];
            var found = UnityEngine.Object.FindObjectsOfType<ZNetView>()
                .Where(v => v.GetZDO() != null && Utils.GetPrefabName(v.gameObject) == name)
                .OrderBy(v => Vector3.Distance(v.transform.position, Player.transform.position)).FirstOrDefault();
            return found != null ? found.gameObject : throw new ArgumentException("nothing named " + name);
        }

        static string Zdo(GameObject go)
        {
            var zdo = go.GetComponent<ZNetView>()?.GetZDO() ?? throw new ArgumentException(go.name + " has no ZDO");
            var text = new StringBuilder($"{zdo.m_uid} owner {zdo.GetOwner()} at {zdo.GetPosition()}");
            foreach (var (key, value) in zdo.Values()) text.Append($"\n  {key} = {value}");
            return text.ToString();
        }

        static string Messages()
        {
            var shown = MessageHud.instance != null ? MessageHud.instance.TakeShown() : new List<string>();
            return shown.Count == 0 ? "" : "\n" + string.Join("\n", shown);
        }
    }
}
