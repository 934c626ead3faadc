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
        // A 1 m cube, and a beam of 45 degrees (filled in before the table that names them)
        static readonly Vector3 One = Vector3.one, Slant = new Vector3(0.2f, 0.2f, 2.83f);
        // The game's pieces that the mod copies, spawns, prices or looks up by name, as plain objects: what each costs,
        // what it is made of, and its size (a 1 m cube where the mod does not measure it; the beams of 45 degrees rise
        // along z).
        static readonly (string name, string cost, WearNTear.MaterialType material, Vector3 size)[] Builds =
        {
            ("wood_beam", "Wood 2", Wood, new Vector3(0.2f, 0.2f, 2f)), ("iron_grate", "Iron 2", Iron, One),
            ("stone_pillar", "Stone 5", Stone, new Vector3(0.5f, 2f, 0.5f)), ("piece_groundtorch_wood", "Wood 2, Resin 2", Wood, One),
            ("piece_groundtorch", "Iron 2, Resin 2", Iron, One), ("piece_groundtorch_green", "Iron 2, Guck 2", Iron, One),
            ("piece_groundtorch_blue", "BlackMetal 2, Resin 2", Iron, One), ("piece_groundtorch_mist", "BlackMetal 2, Silver 2", Iron, One),
            ("piece_dvergr_lantern_pole", "Copper 2, Resin 2", Iron, One), ("portal_wood", "Wood 20, Resin 10, Bronze 2", Wood, One),
            ("piece_cookingstation", "Wood 2", Wood, One), ("fire_pit", "Stone 5, Wood 2", Stone, One),
            ("smelter", "Stone 50, Copper 5", Stone, One), ("itemstand", "Wood 6", Wood, One),
            ("piece_drawbridge", "RoundLog 18, Iron 4, Chain 2", Wood, One), ("darkwood_beam", "Wood 2, Tar 1", Wood, new Vector3(0.2f, 0.2f, 2f)),
            ("wood_pole2", "Wood 1", Wood, new Vector3(0.2f, 2f, 0.2f)), ("wood_pole_log", "RoundLog 2", HardWood, new Vector3(0.3f, 2f, 0.3f)),
            ("woodiron_pole", "Wood 1, Iron 1", Iron, new Vector3(0.2f, 2f, 0.2f)), ("darkwood_pole", "Wood 2, Tar 1", Wood, new Vector3(0.2f, 2f, 0.2f)),
            ("ashwood_pole_2m", "Wood 2", HardWood, new Vector3(0.2f, 2f, 0.2f)), ("blackmarble_column_1", "Stone 6", Marble, new Vector3(0.6f, 2f, 0.6f)),
            ("wood_beam_45", "Wood 2", Wood, Slant), ("wood_log_45", "RoundLog 2", HardWood, Slant),
            ("woodiron_beam_45", "Wood 2, Iron 1", Iron, Slant), ("darkwood_beam_45", "Wood 2, Tar 1", Wood, Slant),
            ("ashwood_wall_beam_45", "Wood 2", HardWood, Slant), ("wood_floor", "Wood 1", Wood, new Vector3(2f, 0.1f, 2f)),
            ("bed", "Wood 8", Wood, One),
        };
        const WearNTear.MaterialType Wood = WearNTear.MaterialType.Wood, HardWood = WearNTear.MaterialType.HardWood,
            Stone = WearNTear.MaterialType.Stone, Iron = WearNTear.MaterialType.Iron, Marble = WearNTear.MaterialType.Marble;
        // The game's own names of the materials the mod asks for by name
        static readonly Dictionary<string, string> Materials = new Dictionary<string, string> { ["darkwood_beam"] = "DarkWood_mat" };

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
        // #n: the ZDO of the n-th placed or spawned object, and the object now made from it (null out of the area)
        readonly List<ZDOID> m_placed = new List<ZDOID>();
        public List<GameObject> Placed => m_placed.Select(ZNetScene.instance.FindInstance).ToList();
        GameObject m_prefabs;
        List<GameObject> m_items, m_builds;
        ObjectDB m_menuDB;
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
                // The start menu's database, which each world's copies
                var menu = new GameObject("_MenuObjectDB");
                menu.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(menu);
                (m_menuDB = menu.AddComponent<ObjectDB>()).m_items.AddRange(m_items);
                menu.SetActive(true);
                m_builds = Builds.Select(Build).ToList();
                // The hammer builds the game's own pieces too
                hammer.GetComponent<PieceTable>().m_pieces.AddRange(m_builds);
                m_builds.Add(Boar());
                m_builds.Add(Log());
                Heightmap.CreateGround(Vector3.zero, 2048f, 0f);
            }
            var db = new GameObject("_ObjectDB");
            db.SetActive(false);
            db.AddComponent<ObjectDB>().CopyOtherDB(m_menuDB);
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
            // A dropped item lies on its own body, and its ZDO follows it
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            go.AddComponent<ZSyncTransform>();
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

        GameObject Build((string name, string cost, WearNTear.MaterialType material, Vector3 size) spec)
        {
            var go = new GameObject(spec.name) { layer = LayerMask.NameToLayer("piece") };
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + spec.name;
            piece.m_resources = spec.cost.Split(',').Select(part => part.Trim().Split(' ')).Select(w => new Piece.Requirement
            {
                m_resItem = m_items.First(i => i.name == w[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(w[1]), m_recover = true,
            }).ToArray();
            go.AddComponent<WearNTear>().m_materialType = spec.material;
            var box = new GameObject("collider") { layer = go.layer };
            box.transform.SetParent(go.transform, false);
            // A floor's top is its origin, a pole or beam is about its middle, and the rest stand on it; a beam of 45
            // degrees rises along z
            if (spec.name.Contains("floor")) box.transform.localPosition = Vector3.down * spec.size.y / 2f;
            else if (spec.size == One) box.transform.localPosition = Vector3.up * 0.5f;
            if (spec.name.EndsWith("_45")) box.transform.localRotation = Quaternion.Euler(-45f, 0f, 0f);
            box.AddComponent<BoxCollider>().size = spec.size;
            var look = new GameObject("model") { layer = go.layer };
            look.transform.SetParent(go.transform);
            look.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"))
                { name = Materials.TryGetValue(spec.name, out var named) ? named : spec.name };
            Part(go, spec.name);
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
            // What a rolling log does to what it hits
            var impact = go.AddComponent<ImpactEffect>();
            impact.m_damages.m_blunt = impact.m_damages.m_chop = 20f;
            impact.m_minVelocity = 1f;
            impact.m_maxVelocity = 6f;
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
            else if (name == "piece_drawbridge")
            {
                // The gate creaks open and shut
                var door = go.AddComponent<Door>();
                door.m_openEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound("sfx_gate_open") } };
                door.m_closeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound("sfx_gate_close") } };
            }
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

        // A sound effect: a blank clip played where it is made
        GameObject Sound(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_prefabs.transform);
            go.AddComponent<AudioSource>().clip = AudioClip.Create(name, 4410, 1, 44100, false);
            go.AddComponent<ZSFX>();
            return go;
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
                    m_placed.Add(ZdoOf(made).m_uid);
                    return $"#{m_placed.Count} {a[0]} at {made.transform.position}";
                }
                case "remove": return Player.Remove(Target(a[0])) ? "removed" : "not removed " + Messages();
                case "hover":
                {
                    var hovered = Player.Hover(a.Length > 0 ? Target(rest) : null);
                    Frames(1);
                    return $"[{Name(hovered)}] {Hud.instance.m_hoverName.text}";
                }
                case "use":
                {
                    // As the use key does on what the aim finds: pressed a frame, or held past the game's hold time
                    var words = a.ToList();
                    bool alt = false, hold = false;
                    for (; words.Count > 0 && (words[^1] == "alt" || words[^1] == "hold"); words.RemoveAt(words.Count - 1))
                        if (words[^1] == "alt") alt = true; else hold = true;
                    var hovered = Player.Hover(words.Count > 0 ? Target(string.Join(" ", words)) : null);
                    // A closed window holds the keys a moment: the player waits for them
                    for (int wait = 0; wait < 10 && !Player.TakeInput(); wait++) Frames(1);
                    bool taken = Player.TakeInput();
                    Player.m_used = false;
                    if (alt) ZInput.Press("AltPlace");
                    ZInput.Press("Use");
                    Frames(hold ? (int)Math.Ceiling(0.25f / Step) + 1 : 1);
                    ZInput.Release("Use");
                    ZInput.Release("AltPlace");
                    Frames(1);
                    return $"{(Player.m_used ? "used" : "not used")} [{Name(hovered)}]{(taken ? "" : ", a window holds the keys")}" + Messages();
                }
                case "hit":
                {
                    // A blow of so much blunt damage at the piece the aim finds there
                    var hovered = Player.Hover(Target(string.Join(" ", a.Take(a.Length - 1))));
                    var piece = hovered != null ? hovered.GetComponentInParent<WearNTear>() : null;
                    if (piece == null) return $"no piece hit [{Name(hovered)}]";
                    string struck = piece.name;
                    piece.Damage(new HitData { m_damage = { m_blunt = F(a[^1]) }, m_point = hovered.transform.position, m_dir = Player.m_eye.forward,
                        m_attacker = Player.GetZDOID(), m_hitType = HitData.HitType.PlayerHit });
                    Frames(1);
                    return $"hit [{struck}], " + (piece != null ? $"health {piece.GetHealth()} of {piece.GetMaxHealth()}" : "broken");
                }
                case "useitem":
                {
                    bool done = Player.UseItemOn(Target(string.Join(" ", a.Skip(1))), Stack(a[0]));
                    Frames(1);
                    return $"{(done ? "used" : "not used")} {a[0]} on [{Name(Player.GetHoverObject())}]" + Messages();
                }
                case "put":
                {
                    // As a player does with the container open: a stack of the inventory dragged to its first free slot
                    bool counted = a.Length > 2 && int.TryParse(a[^1], out _);
                    int count = counted ? int.Parse(a[^1]) : 1;
                    string item = a[^(counted ? 2 : 1)];
                    var target = Target(string.Join(" ", a.Take(a.Length - (counted ? 2 : 1))));
                    var box = target.GetComponentInParent<Container>() ?? throw new ArgumentException(target.name + " is no container");
                    var stack = Stack(item);
                    var inventory = box.GetInventory();
                    var free = Enumerable.Range(0, inventory.GetWidth() * inventory.GetHeight())
                        .Select(i => (x: i % inventory.GetWidth(), y: i / inventory.GetWidth())).FirstOrDefault(p => inventory.GetItemAt(p.x, p.y) == null);
                    int had = inventory.CountItems(stack.m_shared.m_name);
                    inventory.MoveItemToThis(Player.GetInventory(), stack, count, free.x, free.y);
                    Frames(1);
                    return $"{inventory.CountItems(stack.m_shared.m_name) - had} {item} put in {box.m_name}";
                }
                case "goto":
                    Player.transform.position = V(a, 0);
                    if (Player.m_body != null) Player.m_body.velocity = Vector3.zero;
                    Frames(1);
                    return "";
                case "look":
                    // Turned from where it stands, the camera with it
                    Player.Aim(V(a, 0), float.PositiveInfinity);
                    Frames(1);
                    return "";
                case "spawn":
                {
                    var prefab = ZNetScene.instance.GetPrefab(a[0]) ?? throw new ArgumentException("no prefab " + a[0]);
                    var made = UnityEngine.Object.Instantiate(prefab, V(a, 1), Quaternion.identity);
                    if (a.Contains("tame")) made.GetComponent<Tameable>().Tame();
                    m_placed.Add(ZdoOf(made).m_uid);
                    Frames(1);
                    return $"#{m_placed.Count} {a[0]} at {made.transform.position}";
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
                        .Select(c => $"{c.gameObject.name}: {c.GetType().Name}{(c.gameObject.activeInHierarchy ? "" : " (hidden)")}"));
                case "windows": return string.Join("\n", UiDriver.Texts());
                case "messages": return Messages().Trim();
                case "give": Player.Give(a[0], a.Length > 1 ? int.Parse(a[1]) : 1); return "";
                case "peer":
                {
                    // Without a place the peer stands far from the origin, where no run lays track
                    bool named = a.Length == 2 || a.Length == 5;
                    ZNet.instance.AddPeer(long.Parse(a[0]), named ? a[1] : "peer" + a[0], a.Length > 3 ? V(a, named ? 2 : 1) : new Vector3(0f, 0f, 1000f));
                    Frames(1);
                    return "";
                }
                case "own": ZdoOf(Target(a[0])).SetOwner(long.Parse(a[1])); Frames(1); return "";
                case "set":
                {
                    // That peer's data for the object, held here with the key set, comes in as the game's data does
                    var zdo = ZdoOf(Target(a[1]));
                    var values = new ZPackage();
                    zdo.Serialize(values);
                    values.SetPos(0);
                    var sent = new ZDO();
                    sent.Deserialize(values);
                    Set(sent, a[2], Arg(a[3]));
                    values = new ZPackage();
                    sent.Serialize(values);
                    var data = new ZPackage();
                    data.Write(1);
                    data.Write(zdo.m_uid); data.Write(zdo.OwnerRevision); data.Write(zdo.DataRevision + 1);
                    data.Write(zdo.GetOwner()); data.Write(zdo.GetPosition()); data.Write(values);
                    data.SetPos(0);
                    ZDOMan.instance.RPC_ZDOData((ZNet.instance.GetPeer(long.Parse(a[0])) ?? throw new ArgumentException("no peer " + a[0])).m_rpc, data);
                    Frames(1);
                    return "";
                }
                case "send":
                {
                    // To an object where the rpc is preceded by @<target>
                    bool aimed = a[1].StartsWith("@");
                    ZRoutedRpc.instance.SendAs(long.Parse(a[0]), aimed ? ZdoOf(Target(a[1].Substring(1))).m_uid : ZDOID.None,
                        a[aimed ? 2 : 1], a.Skip(aimed ? 3 : 2).Select(Arg).ToArray());
                    Frames(1);
                    return "";
                }
                case "sent":
                {
                    var sent = ZRoutedRpc.instance.m_sent.Select(c => c.ToString()).ToList();
                    ZRoutedRpc.instance.m_sent.Clear();
                    return string.Join("\n", sent);
                }
                case "save": ZNet.instance.SaveWorld(Path.Combine(Root, "world.db")); return "saved";
                case "load": Reload(); return "loaded";
                case "reload": HotReload(); return "reloaded";
                case "language": Localization.instance.SetupLanguage(a[0]); Frames(1); return "language " + Localization.instance.GetSelectedLanguage();
                case "pins":
                {
                    var map = Minimap.instance;
                    return string.Join("\n", map.m_pins.Select(p => $"{p.m_name} at {p.m_pos}")
                        .Concat(map.m_mapImageLarge.GetComponentsInChildren<RawImage>(true).Where(i => i != map.m_mapImageLarge)
                            .Select(i => $"layer {i.name} {(i.enabled && i.texture != null ? "shown" : "hidden")}")));
                }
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
            m_placed.Clear();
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

        // A stack of the inventory, by the name of its item's prefab
        ItemDrop.ItemData Stack(string item) => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item)
            ?? throw new ArgumentException("no " + item + " in the inventory");

        static Vector3 V(string[] a, int at) => new Vector3(F(a[at]), F(a[at + 1]), F(a[at + 2]));

        static string Name(GameObject go) => go != null ? go.name : "nothing";

        static ZDO ZdoOf(GameObject go) => go.GetComponent<ZNetView>()?.GetZDO() ?? throw new ArgumentException(go.name + " has no ZDO");

        // A value set by its type, as Arg reads it
        static void Set(ZDO zdo, string key, object value)
        {
            switch (value)
            {
                case int i: zdo.Set(key, i); break;
                case long l: zdo.Set(key, l); break;
                case float f: zdo.Set(key, f); break;
                case bool b: zdo.Set(key, b); break;
                case ZDOID id: zdo.Set(key, id); break;
                case Vector3 v: zdo.Set(key, v); break;
                default: zdo.Set(key, (string)value); break;
            }
        }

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

        // #n is the n-th placed (or spawned) object, "player" the local player; else the nearest live object of that
        // prefab. <target>/<part> is the child of that name, one to aim at first, then the nearest.
        public GameObject Target(string name)
        {
            int slash = name.IndexOf('/');
            if (slash > 0)
            {
                var whole = Target(name.Substring(0, slash));
                string part = name.Substring(slash + 1);
                return whole.GetComponentsInChildren<Transform>(true).Where(t => t.name == part)
                    .OrderBy(t => t.GetComponentsInChildren<Collider>().Any(c => c.enabled) ? 0 : 1)
                    .ThenBy(t => Vector3.Distance(t.position, Player.transform.position)).FirstOrDefault()?.gameObject
                    ?? throw new ArgumentException($"{whole.name} has no part {part}");
            }
            if (name == "player") return Player.gameObject;
            if (name.StartsWith("#")) return ZNetScene.instance.FindInstance(m_placed[int.Parse(name.Substring(1)) - 1]) ?? throw new ArgumentException(name + " is gone or out of the active area");
            var found = UnityEngine.Object.FindObjectsOfType<ZNetView>()
                .Where(v => v.GetZDO() != null && Utils.GetPrefabName(v.gameObject) == name)
                .OrderBy(v => Vector3.Distance(v.transform.position, Player.transform.position)).FirstOrDefault();
            return found != null ? found.gameObject : throw new ArgumentException("nothing named " + name);
        }

        static string Zdo(GameObject go)
        {
            var zdo = ZdoOf(go);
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
