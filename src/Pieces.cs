using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex;

/// <summary>Builds every piece of the railway from the game's own prefabs and materials, and puts them
/// on the hammer.</summary>
public static class Pieces
{
    /// <summary>What a piece is made from, and what it costs before the settings.</summary>
    public class Spec
    {
        /// <summary>The prefab's name, and the model it is made from.</summary>
        public string prefab, model;
        /// <summary>The wood, stone and chains it costs before the settings.</summary>
        public int wood, stone, chains;
    }

    private static Spec S(string prefab, string model, int wood, int stone, int chains) =>
        new Spec { prefab = prefab, model = model, wood = wood, stone = stone, chains = chains };

    // The hammer lists them in this order. A model named track_ is track; fitted track costs
    // this much for each metre it is long.
    private static readonly Spec[] specs =
    {
        S("bf_track_straight", "track_straight_4", 4, 2, 0),
        S("bf_track_straight_1", "track_straight_1", 1, 1, 0),
        S("bf_track_straight_2", "track_straight_2", 2, 1, 0),
        S("bf_track_straight_8", "track_straight_8", 8, 4, 0),
        S("bf_track_curve_left", "track_curve_left", 10, 5, 0),
        S("bf_track_curve_right", "track_curve_right", 10, 5, 0),
        S("bf_track_switch_left", "track_switch_left", 16, 8, 1),
        S("bf_track_switch_right", "track_switch_right", 16, 8, 1),
        S("bf_track_crossing", "track_crossing", 16, 8, 0),
        S("bf_track_loop", "track_loop", 60, 30, 2),
        S(RailFit.Prefab, RailFit.Model, 1, 1, 0),
        S(Drawbridge.Prefab, "track_drawbridge", 40, 20, 8),
        S("bf_station", "station", 40, 20, 0),
        S("bf_station_sign", "station_sign", 5, 0, 0),
        S("bf_train_console", "train_console", 10, 2, 1),
        S("bf_locomotive", "locomotive", 80, 20, 10),
        S("bf_wagon", "wagon", 40, 0, 4),
        S(Flatbed.Prefab, "flatbed", 30, 0, 4),
        S("bf_wagon_restaurant", "restaurant", 50, 10, 4),
        S("bf_wagon_portal", "portal", 40, 0, 4),
        S(Handcart.Prefab, "handcart", 20, 0, 2),
        S(Crossing.Lights, "crossing_lights", 6, 2, 0),
        S(Crossing.Barrier, "crossing_barrier", 8, 2, 1),
        S("bf_train_workshop", "train_workshop", 30, 10, 2),
        S(Feedback.Prefab, "feedback_post", 1, 0, 0),
    };

    // The game's prefabs whose first material is the wood, the iron and the stone of the pieces
    private static readonly (string slot, string prefab)[] Vanilla =
        { ("wood", "wood_beam"), ("iron", "iron_grate"), ("stone", "stone_pillar") };

    // The torch spots of each vehicle: the wooden torch of each is in its price
    private static readonly Dictionary<string, Vector3[]> Spots = new Dictionary<string, Vector3[]>
    {
        ["bf_locomotive"] = new[] { new Vector3(0.8f, 1.3f, 3.75f), new Vector3(-0.8f, 1.3f, 3.75f) },
        ["bf_wagon"] = new[] { new Vector3(1.1f, 1.2f, -1.85f), new Vector3(-1.1f, 1.2f, -1.85f) },
        [Flatbed.Prefab] = new[] { new Vector3(1.8f, 1.5f, -2.8f), new Vector3(-1.8f, 1.5f, -2.8f) },
        ["bf_wagon_restaurant"] = new[] { new Vector3(1.1f, 1.3f, -3.4f), new Vector3(-1.1f, 1.3f, -3.4f) },
        ["bf_wagon_portal"] = new[] { new Vector3(1.1f, 1.25f, -2.3f), new Vector3(1.1f, 1.25f, 2.3f) },
        [Handcart.Prefab] = new[] { new Vector3(0.8f, 1.32f, 1.3f) },
    };

    // The names on trains and stations, gold while they glow
    private static readonly HashSet<string> Boards = new HashSet<string> { "train name board", "name board", "wagon board", "cafe sign" };
    private static readonly Color Gold = new Color(1f, 0.78f, 0.32f), Dark = new Color(0.16f, 0.11f, 0.06f);

    // A board's canvas is this many metres to a unit
    private const float Pixel = 0.005f;

    private static GameObject holder;
    private static readonly List<GameObject> built = new List<GameObject>();
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, Material> moving = new Dictionary<string, Material>();
    private static readonly Dictionary<Material, Material> torches = new Dictionary<Material, Material>();
    private static PieceTable hammer;
    private static Piece vanillaPiece;

    /// <summary>Every prefab the plug-in has built.</summary>
    public static IEnumerable<GameObject> All => built;

    /// <summary>What every piece is made from and costs, in the hammer's order.</summary>
    public static IEnumerable<Spec> Specs => specs;

    /// <summary>Whether the hammer shows the pieces now.</summary>
    public static bool OnHammer => hammer != null && holder != null && hammer.m_pieces.Any(p => p != null && Ours(p));

    /// <summary>The wood of the pieces, made to stay still on something that moves.</summary>
    public static Material MovingWood { get; private set; }

    /// <summary>The game's smoke, for the chimney's puffs.</summary>
    public static GameObject SmokePuff { get; private set; }

    /// <summary>The template of the line drawn from a console's desk to the sign it calls to.</summary>
    public static GameObject ConnectionLine { get; private set; }

    /// <summary>The fire pit's effect of fuel put in, played when coal goes into a fire box or a stove.</summary>
    public static EffectList CoalAdded { get; private set; }

    /// <summary>The width of the cafe sign's text for each metre of its height.</summary>
    public static float CafeShape => 6f;

    /// <summary>Builds the pieces once, false while the game's parts they are made from are missing.</summary>
    public static bool Ensure(List<GameObject> scenePrefabs)
    {
        if (holder != null) return true;
        var byName = new Dictionary<string, GameObject>();
        foreach (var prefab in scenePrefabs.Where(p => p != null)) byName.TryAdd(prefab.name, prefab);
        materials.Clear();
        foreach (var (slot, name) in Vanilla)
        {
            Material found = byName.TryGetValue(name, out var prefab)
                ? prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m != null) : null;
            if (found == null) return false;
            materials[slot] = found;
        }
        MovingWood = Moveable(materials["wood"]);
        moving.Clear();
        moving["wood"] = MovingWood;
        moving["iron"] = Moveable(materials["iron"]);
        moving["stone"] = Moveable(materials["stone"]);

        // A light's kind is the piece it is copied from
        foreach (var (kind, name, _) in Lights.Vanilla)
            Lights.Found[kind] = byName.TryGetValue(name, out var prefab) ? prefab.GetComponent<Piece>() : null;
        Stove.Find(byName);
        Drawbridge.FindSounds(byName);
        vanillaPiece = byName["wood_beam"].GetComponent<Piece>();
        Fireplace fire = byName.TryGetValue("fire_pit", out var pit) ? pit.GetComponent<Fireplace>() : null;
        CoalAdded = fire != null ? fire.m_fuelAddedEffects : null;
        SmokePuff = scenePrefabs.FirstOrDefault(p => p != null && p.GetComponent<Smoke>() != null);

        // The templates never wake: they sit under an object that is never active
        holder = new GameObject("BelvodexRailPrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        built.Clear();
        foreach (var spec in specs) built.Add(Build(spec, byName));
        built.Add(TrainName.BuildWorld(holder.transform));
        ConnectionLine = new GameObject("bf_connection");
        ConnectionLine.transform.SetParent(holder.transform, false);
        Part(ConnectionLine.transform, "connection", Vector3.zero, moving);
        RailPlugin.Log.LogInfo($"rail: {built.Count} prefabs built from {string.Join(", ", Vanilla.Select(v => v.prefab))}, {Lights.Found.Count(p => p != null)} lights, smoke {(SmokePuff != null ? SmokePuff.name : "none")}");
        // A hammer asked for before the scene existed gets them now
        Show();
        return true;
    }

    /// <summary>Takes the game's hammer and puts the pieces on it.</summary>
    public static void AddToHammer(ObjectDB db)
    {
        var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (table == null)
        {
            RailPlugin.Log.LogWarning("rail: the game has no hammer, the rail pieces are on no hammer");
            return;
        }
        hammer = table;
        Show();
    }

    /// <summary>Takes the pieces off the hammer and destroys what was built.</summary>
    public static void Unload()
    {
        if (hammer != null) hammer.m_pieces.RemoveAll(p => p != null && Ours(p));
        hammer = null;
        if (holder != null) Object.Destroy(holder);
        holder = null;
        built.Clear();
        materials.Clear();
        moving.Clear();
        torches.Clear();
        Array.Clear(Lights.Found, 0, Lights.Found.Length);
        MovingWood = null;
        SmokePuff = ConnectionLine = null;
        CoalAdded = null;
        Looks.Unload();
    }

    /// <summary>Puts the pieces on the hammer again, with the prices and switches of now.</summary>
    public static void Show()
    {
        if (hammer == null || holder == null || ObjectDB.instance == null) return;
        hammer.m_pieces.RemoveAll(p => p == null || Ours(p));
        foreach (var prefab in built)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece == null) continue;
            piece.m_resources = PriceNow(prefab.name) ?? new Piece.Requirement[0];
            // The flatbed leaves the hammer while it is switched off; the built ones stay
            if (prefab.name != Flatbed.Prefab || Settings.FlatbedWagon) hammer.m_pieces.Add(prefab);
        }
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.UpdateKnownRecipesList();
            Player.m_localPlayer.UpdateAvailablePiecesList();
        }
        Prices();
    }

    /// <summary>Logs what every piece, look and upgrade costs now.</summary>
    public static void Prices()
    {
        if (ObjectDB.instance == null) return;
        RailPlugin.Log.LogInfo("rail materials: " + string.Join("; ", specs.Select(s => s.prefab + " = " + Told(PriceNow(s.prefab))))
            + "; " + Looks.Prices() + "; " + Upgrades.Prices());
    }

    private static string Told(Piece.Requirement[] price) => string.Join(", ", price.Select(r => r.m_resItem.name + " " + r.m_amount));

    /// <summary>Colours every name board gold or dark, as GlowingBoards says.</summary>
    public static void ShowGlow()
    {
        foreach (var board in Object.FindObjectsOfType<TextMeshProUGUI>(true))
            if (Boards.Contains(board.GetComponentInParent<Canvas>(true)?.name ?? "")) Glow(board);
    }

    private static void Glow(TextMeshProUGUI board) => board.color = Settings.GlowingBoards ? Gold : Dark;

    /// <summary>Whether a piece is one of the railway's.</summary>
    public static bool Ours(GameObject piece) => piece != null && SpecOf(Utils.GetPrefabName(piece)) != null;

    /// <summary>The spec of a prefab, null for a piece of someone else.</summary>
    public static Spec SpecOf(string prefab) => specs.FirstOrDefault(s => s.prefab == prefab);

    /// <summary>Reads a cost such as "Wood 20, Tar 20"; empty is free.</summary>
    public static bool ParseCost(string cost, out Piece.Requirement[] requirements)
    {
        requirements = new Piece.Requirement[0];
        var list = new List<Piece.Requirement>();
        foreach (var part in (cost ?? "").Split(','))
        {
            var words = part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            ItemDrop item = words.Length == 2 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(words[0])?.GetComponent<ItemDrop>() : null;
            if (item == null || !int.TryParse(words[1], out int amount) || amount < 0) return false;
            if (amount > 0) list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
        }
        requirements = list.ToArray();
        return true;
    }

    // The Materials setting's price of a piece, when it names the piece with a cost that reads
    private static Piece.Requirement[] Named(string prefab)
    {
        foreach (var entry in Settings.Materials.Split(';'))
        {
            var parts = entry.Split('=');
            if (parts.Length == 2 && parts[0].Trim() == prefab && ParseCost(parts[1], out var set)) return set;
        }
        return null;
    }

    /// <summary>What a piece costs now, null for a piece of someone else.</summary>
    public static Piece.Requirement[] PriceNow(string prefab)
    {
        var spec = SpecOf(prefab);
        if (spec == null || ObjectDB.instance == null) return null;
        var named = Named(prefab);
        if (named != null) return named;
        // Track at TrackCost percent, at least 1 of each material while it costs anything
        bool track = spec.model.StartsWith("track_");
        int Scaled(int amount) => !track || amount == 0 ? amount
            : Settings.TrackCost <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(amount * Settings.TrackCost / 100f));
        var amounts = new Dictionary<string, int> { ["Wood"] = Scaled(spec.wood), ["Stone"] = Scaled(spec.stone), ["Chain"] = Scaled(spec.chains) };
        var price = new List<Piece.Requirement>();
        foreach (var pair in amounts)
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(pair.Key)?.GetComponent<ItemDrop>();
            if (item != null && pair.Value > 0) price.Add(new Piece.Requirement { m_resItem = item, m_amount = pair.Value, m_recover = true });
        }
        // A vehicle comes with a wooden torch on each of its spots
        if (Spots.TryGetValue(prefab, out var spots))
            foreach (var torch in Lights.Cost(Lights.Wood))
            {
                var had = price.FirstOrDefault(r => r.m_resItem == torch.m_resItem);
                if (had != null) had.m_amount += torch.m_amount * spots.Length;
                else price.Add(new Piece.Requirement { m_resItem = torch.m_resItem, m_amount = torch.m_amount * spots.Length, m_recover = true });
            }
        return price.ToArray();
    }

    /// <summary>Whether the Materials setting prices the piece, so what it was paid is kept item by item.</summary>
    public static bool Priced(string prefab) => SpecOf(prefab) != null && Named(prefab) != null;

    /// <summary>Takes out of a copy what makes it work, so only its look is left; gives how many parts went.
    /// Colliders go too unless told to stay.</summary>
    public static int Strip(GameObject copy, bool colliders = true)
    {
        int gone = 0;
        // Scripts first, since the engine's parts they need may go after them
        foreach (var part in copy.GetComponentsInChildren<Component>(true).OrderBy(c => c is MonoBehaviour ? 0 : 1))
        {
            if (part == null || part is Transform || part is MeshFilter || part is Renderer || part is ParticleSystem || part is Light
                || (part is Collider && !colliders)) continue;
            Object.DestroyImmediate(part);
            gone++;
        }
        return gone;
    }

    /// <summary>The material of a copy on something that moves: one without ripples, made once.</summary>
    public static Material TorchMaterial(Material material)
    {
        if (material == null || !(material.HasProperty("_RippleDistance") || material.HasProperty("_ValueNoise"))) return material;
        if (!torches.TryGetValue(material, out var made) || made == null) torches[material] = made = Moveable(material);
        return made;
    }

    /// <summary>A copy of a material that stays still on a moving object: the game's ripples and noise
    /// wave by the world position.</summary>
    public static Material Moveable(Material material)
    {
        var made = new Material(material) { name = material.name + " moving" };
        made.SetFloat("_RippleDistance", 0f);
        made.SetFloat("_ValueNoise", 0f);
        made.SetFloat("_TriplanarLocalPos", 1f);
        return made;
    }

    /// <summary>Sets a board's text as it is and sizes it to fit.</summary>
    public static void Fit(TextMeshProUGUI board, string text)
    {
        board.richText = false;
        board.text = text ?? "";
        board.textWrappingMode = TextWrappingModes.NoWrap;
        board.enableAutoSizing = true;
        Glow(board);
    }

    /// <summary>A dish of an item, to stand on a table.</summary>
    public static GameObject Dish(GameObject item, int layer, float size, out MeshRenderer[] used)
    {
        used = new MeshRenderer[0];
        var looks = item.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.enabled && r.GetComponent<MeshFilter>()?.sharedMesh != null).ToArray();
        if (looks.Length == 0) return null;
        // Where each part sits in the item, and the box round them all
        var rel = looks.Select(r => item.transform.worldToLocalMatrix * r.transform.localToWorldMatrix).ToArray();
        Bounds? box = null;
        for (int i = 0; i < looks.Length; i++)
        {
            var b = looks[i].GetComponent<MeshFilter>().sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var at = rel[i].MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? b.min.x : b.max.x, (corner & 2) == 0 ? b.min.y : b.max.y, (corner & 4) == 0 ? b.min.z : b.max.z));
                if (box is Bounds had) { had.Encapsulate(at); box = had; }
                else box = new Bounds(at, Vector3.zero);
            }
        }
        var all = box.Value;
        var dish = new GameObject("dish " + item.name) { layer = layer };
        var look = new GameObject("look") { layer = layer };
        look.transform.SetParent(dish.transform, false);
        float scale = size / Mathf.Max(0.01f, Mathf.Max(all.size.x, all.size.y, all.size.z));
        look.transform.localScale = Vector3.one * scale;
        // It stands on the table, its middle over the spot
        look.transform.localPosition = -new Vector3(all.center.x, all.min.y, all.center.z) * scale;
        var made = new List<MeshRenderer>();
        for (int i = 0; i < looks.Length; i++)
        {
            var part = new GameObject(looks[i].name) { layer = layer };
            part.transform.SetParent(look.transform, false);
            part.transform.localPosition = rel[i].GetColumn(3);
            part.transform.localRotation = rel[i].rotation;
            part.transform.localScale = rel[i].lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = looks[i].GetComponent<MeshFilter>().sharedMesh;
            var shown = part.AddComponent<MeshRenderer>();
            shown.sharedMaterials = looks[i].sharedMaterials;
            made.Add(shown);
        }
        used = made.ToArray();
        return dish;
    }

    // ---- building ------------------------------------------------------------------------

    private static GameObject Build(Spec spec, Dictionary<string, GameObject> byName)
    {
        bool vehicle = Placement.IsVehicle(spec.prefab);
        var root = new GameObject(spec.prefab) { layer = LayerMask.NameToLayer("piece") };
        root.transform.SetParent(holder.transform, false);
        var view = root.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Default;
        var piece = root.AddComponent<Piece>();
        piece.m_name = Text.Word("piece_" + spec.model);
        piece.m_description = Text.Word("piece_" + spec.model + "_info");
        piece.m_usageTags = BuildTab.Tag;
        piece.m_category = Piece.PieceCategory.Misc;
        if (vanillaPiece != null) piece.m_placeEffect = vanillaPiece.m_placeEffect;
        var wear = root.AddComponent<WearNTear>();
        var vanillaWear = vanillaPiece != null ? vanillaPiece.GetComponent<WearNTear>() : null;
        if (vanillaWear != null)
        {
            wear.m_destroyedEffect = vanillaWear.m_destroyedEffect;
            wear.m_hitEffect = vanillaWear.m_hitEffect;
        }

        // Vehicles and what moves wear the moving materials
        var model = Models.Load(spec.model);
        var look = vehicle ? moving : materials;
        Part(root.transform, spec.model, Vector3.zero, look).name = "model";
        Colliders(root.transform, model);
        foreach (var snap in model.snaps)
        {
            var point = new GameObject("_snappoint") { tag = "snappoint", layer = root.layer };
            point.transform.SetParent(root.transform, false);
            point.transform.localPosition = snap;
        }

        if (spec.model.StartsWith("track_"))
        {
            root.AddComponent<RailTrack>().m_model = spec.model;
            root.AddComponent<RailPiece>();
            if (spec.prefab == RailFit.Prefab) root.AddComponent<RailFit>();
            if (spec.prefab == Drawbridge.Prefab) Drawbridge.Add(root, name => Part(root.transform, name, Vector3.zero, moving));
        }
        if (vehicle) Vehicle(root, spec, model, wear, byName);
        switch (spec.prefab)
        {
            case "bf_station":
                root.AddComponent<Station>();
                // Its own legs, which poles placed under it stand in for
                Part(root.transform, "station_legs", Vector3.zero, materials).name = "legs";
                // The desk on the deck calls trains to this station
                var desk = Part(root.transform, "train_console", new Vector3(3.4f, 0.5f, 3f), materials);
                desk.name = "console";
                desk.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.1f, 0.8f);
                desk.GetComponent<BoxCollider>().center = new Vector3(0f, 0.55f, 0f);
                desk.gameObject.AddComponent<StationConsole>();
                break;
            case "bf_station_sign":
                root.AddComponent<Station>().m_sign = true;
                break;
            case "bf_train_console":
                root.AddComponent<StationConsole>();
                break;
            case Feedback.Prefab:
                root.AddComponent<FeedbackPost>();
                break;
            case "bf_train_workshop":
                root.AddComponent<TrainWorkshop>();
                break;
            case Crossing.Lights:
            case Crossing.Barrier:
                Crossing.Add(root, spec.prefab, (name, at, shown) => Part(root.transform, name, at, shown ?? moving), moving, materials["iron"]);
                break;
        }
        return root;
    }

    // A child showing a model, its slots in the given materials
    private static Transform Part(Transform parent, string name, Vector3 at, Dictionary<string, Material> look)
    {
        var model = Models.Load(name);
        var part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = model.slots
            .Select(slot => look.TryGetValue(slot, out var m) ? m : moving.TryGetValue(slot, out m) ? m : look.Values.First()).ToArray();
        return part.transform;
    }

    // The model's boxes, but for its couplers
    private static void Colliders(Transform root, Models.Model model)
    {
        foreach (var box in model.boxes.Where(b => (b.size - Coupler).sqrMagnitude > 0.0001f))
        {
            var hull = new GameObject("collider") { layer = root.gameObject.layer };
            hull.transform.SetParent(root, false);
            hull.transform.localPosition = box.center;
            hull.transform.localRotation = box.rotation;
            hull.AddComponent<BoxCollider>().size = box.size;
        }
    }

    private static readonly Vector3 Coupler = new Vector3(0.2f, 0.2f, 0.45f);

    // A child with a box to aim at and what answers it
    private static GameObject Spot(Transform parent, string name, Vector3 at, Vector3 size)
    {
        var spot = new GameObject(name) { layer = parent.gameObject.layer };
        spot.transform.SetParent(parent, false);
        spot.transform.localPosition = at;
        spot.AddComponent<BoxCollider>().size = size;
        return spot;
    }

    // A board of text that faces along its forward, size in metres
    private static TextMeshProUGUI Board(Transform parent, string name, Vector3 at, Quaternion turn, Vector2 size)
    {
        var canvas = new GameObject(name) { layer = parent.gameObject.layer };
        canvas.transform.SetParent(parent, false);
        canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var rect = (RectTransform)canvas.transform;
        rect.sizeDelta = size / Pixel;
        rect.localScale = Vector3.one * Pixel;
        rect.localPosition = at;
        rect.localRotation = turn;
        var text = new GameObject("text") { layer = canvas.layer };
        text.transform.SetParent(canvas.transform, false);
        var board = text.AddComponent<TextMeshProUGUI>();
        board.rectTransform.anchorMin = Vector2.zero;
        board.rectTransform.anchorMax = Vector2.one;
        board.rectTransform.sizeDelta = Vector2.zero;
        board.alignment = TextAlignmentOptions.Center;
        board.fontSizeMax = size.y / Pixel * 0.8f;
        board.fontSizeMin = 4f;
        Fit(board, "");
        return board;
    }

    private static void Vehicle(GameObject root, Spec spec, Models.Model model, WearNTear wear, Dictionary<string, GameObject> byName)
    {
        // Nothing holds a vehicle up but its track, and the train moves it
        wear.m_supports = false;
        wear.m_staticPosition = false;
        wear.m_health = 1000f;
        var body = root.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        root.AddComponent<RailBody>();
        var motion = root.AddComponent<RailMotion>();
        root.AddComponent<TrainLook>();
        if (spec.prefab != Handcart.Prefab) RailCouplers.Add(root, model, at => Part(root.transform, "coupler", at, moving));
        var t = root.transform;
        switch (spec.prefab)
        {
            case "bf_locomotive":
                Locomotive(root, motion);
                break;
            case "bf_wagon":
                Wheels(motion, t, 1.2f);
                Box(root, "piece_wagon", Settings.WagonColumns, Settings.WagonRows);
                // Crates show how full it is
                var cargo = root.AddComponent<RailCargo>();
                cargo.m_stages = new[] { new Vector3(-0.5f, 1.2f, -0.8f), new Vector3(0.5f, 1.2f, 0.8f), new Vector3(0.5f, 1.2f, -0.8f), new Vector3(-0.5f, 1.2f, 0.8f) }
                    .Select(at => { var stack = Part(t, "cargo", at, moving).gameObject; stack.SetActive(false); return stack; }).ToArray();
                foreach (float side in new[] { 1f, -1f })
                {
                    Spot(t, "sign", new Vector3(1.22f * side, 2f, 0f), new Vector3(0.1f, 0.5f, 1.6f)).AddComponent<WagonSign>();
                    Board(t, "wagon board", new Vector3(1.26f * side, 2f, 0f), Quaternion.Euler(0f, -90f * side, 0f), new Vector2(1.5f, 0.4f));
                }
                break;
            case Flatbed.Prefab:
                Wheels(motion, t, 2f);
                root.AddComponent<RailFlatbed>();
                break;
            case "bf_wagon_restaurant":
                Wheels(motion, t, 2.6f);
                root.AddComponent<RailRestaurant>();
                Stove.Add(root, root.layer);
                var table = Part(t, "table", new Vector3(0f, 2.04f, 2.2f), moving).gameObject;
                table.AddComponent<BoxCollider>().size = new Vector3(1.1f, 0.1f, 1.2f);
                var food = table.AddComponent<Container>();
                food.m_name = Text.Word("table");
                food.m_width = RailTable.Width;
                food.m_height = RailTable.Height;
                table.AddComponent<RailTable>();
                foreach (var (z, turn) in new[] { (1.3f, 0f), (3.1f, 180f) })
                {
                    var bench = Part(t, "bench", new Vector3(0f, 1.3f, z), moving);
                    bench.localRotation = Quaternion.Euler(0f, turn, 0f);
                    bench.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 0.44f, 0.5f);
                    bench.GetComponent<BoxCollider>().center = new Vector3(0f, 0.22f, 0f);
                    bench.gameObject.AddComponent<RailRide>().m_attach = Attach(bench, new Vector3(0f, 0.44f, 0f));
                }
                foreach (float side in new[] { 1f, -1f })
                    Board(t, "cafe sign", new Vector3(1.42f * side, 3.5f, 0f), Quaternion.Euler(0f, -90f * side, 0f), new Vector2(4f, 0.6f));
                root.AddComponent<CafeSign>();
                break;
            case "bf_wagon_portal":
                Wheels(motion, t, 1.6f);
                var portal = root.AddComponent<RailPortal>();
                RailPortal.AddLooks(root, byName.TryGetValue("portal_wood", out var vanilla) ? vanilla : null, portal);
                break;
            case Handcart.Prefab:
                Wheels(motion, t, 0.9f);
                Cart(root);
                break;
        }
        Torches(root, Spots[spec.prefab], byName);
    }

    // The storage of a wagon
    private static void Box(GameObject root, string name, int width, int height)
    {
        var box = root.AddComponent<Container>();
        box.m_name = Text.Word(name);
        box.m_width = width;
        box.m_height = height;
    }

    // Two small axles, so far ahead and behind the middle
    private static void Wheels(RailMotion motion, Transform root, float apart)
    {
        motion.m_axles = new[] { apart, -apart }.Select(z => Part(root, "wheel", new Vector3(0f, 0.34f + RailMotion.WheelRadius, z), moving)).ToArray();
        motion.m_radii = new[] { RailMotion.WheelRadius, RailMotion.WheelRadius };
    }

    private static Transform Attach(Transform parent, Vector3 at)
    {
        var attach = new GameObject("attach").transform;
        attach.SetParent(parent, false);
        attach.localPosition = at;
        return attach;
    }

    private static void Locomotive(GameObject root, RailMotion motion)
    {
        var t = root.transform;
        var loco = root.AddComponent<RailLocomotive>();
        // The driving axle first, then the small ones of the front and the back
        var axles = new List<Transform> { Part(t, "wheel_big", LocoLayout.BigAxle, moving) };
        foreach (float z in new[] { 1.4f, 2.6f, -3f })
            axles.Add(Part(t, "wheel", new Vector3(0f, 0.34f + RailMotion.WheelRadius, z), moving));
        motion.m_axles = axles.ToArray();
        motion.m_radii = new[] { LocoLayout.BigRadius, RailMotion.WheelRadius, RailMotion.WheelRadius, RailMotion.WheelRadius };
        motion.m_sparks = Particles(t, "sparks", new Vector3(0f, 0.4f, 0f));

        // The rods RailDrive moves, starboard first
        var drive = root.AddComponent<RailDrive>();
        drive.m_motion = motion;
        drive.m_axle = 0;
        for (int i = 0; i < 2; i++)
        {
            drive.m_mainRods[i] = Part(t, "rod_main", LocoLayout.BigAxle, moving);
            drive.m_crossheads[i] = Part(t, "crosshead", LocoLayout.BigAxle, moving);
            drive.m_eccentricRods[i] = Part(t, "rod_eccentric", LocoLayout.BigAxle, moving);
            drive.m_valveRods[i] = Part(t, "rod_valve", LocoLayout.BigAxle, moving);
            drive.m_steam[i] = Particles(t, "steam", new Vector3((i == 0 ? 1 : -1) * LocoLayout.MainX, LocoLayout.BigAxle.y, LocoLayout.CylinderFront));
        }

        loco.m_lever = Part(t, "lever", LocoLayout.Lever, moving);
        loco.m_speedLever = Part(t, "lever", LocoLayout.SpeedLever, moving);
        var whistle = Part(t, "lever", LocoLayout.WhistleLever, moving);
        whistle.localScale = Vector3.one * 0.4f;
        WhistleLever.Add(whistle);
        loco.m_whistleLever = whistle;
        loco.m_whistleSteam = Particles(t, "whistle", LocoLayout.Whistle);
        loco.m_coal = Part(t, "coal", new Vector3(0f, RailLocomotive.CoalEmpty, RailLocomotive.CoalBin), moving);
        loco.m_gauges = LocoLayout.Gauges.Select(at =>
        {
            var needle = Part(t, "needle", at, moving);
            needle.localRotation = Quaternion.Euler(0f, 0f, LocoLayout.GaugeSweep);
            return needle;
        }).ToArray();
        // The fire glows in the box and at the cores round it while it burns
        loco.m_glows = LocoLayout.Cores.Append(LocoLayout.FireGlow).Select(at =>
        {
            var glow = new GameObject("glow") { layer = root.layer };
            glow.transform.SetParent(t, false);
            glow.transform.localPosition = at;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.5f, 0.15f);
            light.range = 2.5f;
            glow.SetActive(false);
            return glow;
        }).ToArray();
        // Where the chimney puffs
        Attach(t, LocoLayout.Chimney).name = "smoke";

        Spot(t, "fire door", LocoLayout.FireDoor, new Vector3(0.2f, 0.5f, 0.6f)).AddComponent<RailFireDoor>();
        var seat = Spot(t, "seat", LocoLayout.Seat, new Vector3(1f, 0.3f, 0.6f)).AddComponent<RailSeat>();
        seat.m_attach = Attach(seat.transform, new Vector3(0f, 0.15f, 0f));
        // The cab's panel shows where the train goes; a board each side shows its name
        Board(t, "name board", LocoLayout.Panel, Quaternion.Euler(0f, 180f, 0f), new Vector2(LocoLayout.PanelSize.x, LocoLayout.PanelSize.y));
        foreach (float side in new[] { 1f, -1f })
        {
            var at = new Vector3(LocoLayout.NameBoard.x * side, LocoLayout.NameBoard.y, LocoLayout.NameBoard.z);
            Spot(t, "train name", at, LocoLayout.NameBoardSize).AddComponent<RailTrainName>();
            Board(t, "train name board", at + Vector3.right * side * 0.03f, Quaternion.Euler(0f, -90f * side, 0f),
                new Vector2(LocoLayout.NameBoardSize.z, LocoLayout.NameBoardSize.y));
        }
    }

    private static ParticleSystem Particles(Transform parent, string name, Vector3 at)
    {
        var puffs = new GameObject(name) { layer = parent.gameObject.layer };
        puffs.transform.SetParent(parent, false);
        puffs.transform.localPosition = at;
        var made = puffs.AddComponent<ParticleSystem>();
        made.playOnAwake = false;
        return made;
    }

    private static void Cart(GameObject root)
    {
        var t = root.transform;
        var cart = root.AddComponent<RailHandcart>();
        cart.m_beam = Part(t, "beam", Handcart.Pivot, moving);
        cart.m_switchLever = Part(t, "lever", Handcart.SwitchLever, moving);
        cart.m_wayLever = Part(t, "lever", Handcart.WayLever, moving);
        // A handle at each end of the beam, its rider standing on the deck behind it
        foreach (int end in new[] { 1, -1 })
        {
            var grip = Spot(t, end > 0 ? "handle front" : "handle back",
                new Vector3(0f, Handcart.Floor + Handcart.Stand - Handcart.HandleUp, end * Handcart.BeamHalf),
                new Vector3(0.9f, 0.3f, 0.3f));
            var handle = grip.AddComponent<CartHandle>();
            handle.m_end = end;
            handle.m_attach = Attach(t, new Vector3(0f, Handcart.Floor, end * (Handcart.BeamHalf + 0.45f)));
            handle.m_attach.localRotation = Quaternion.Euler(0f, end > 0 ? 180f : 0f, 0f);
        }
    }

    // A spot for each light a vehicle carries: the looks of every kind, the one it holds shown
    private static void Torches(GameObject root, Vector3[] spots, Dictionary<string, GameObject> byName)
    {
        for (int index = 0; index < spots.Length; index++)
        {
            var spot = Spot(root.transform, "torch" + index, spots[index], new Vector3(0.3f, 0.8f, 0.3f));
            spot.GetComponent<BoxCollider>().center = new Vector3(0f, 0.4f, 0f);
            var torch = spot.AddComponent<RailTorch>();
            torch.m_index = index;
            torch.m_copies = new GameObject[Lights.Kinds];
            torch.m_fires = new GameObject[Lights.Kinds];
            torch.m_firesHigh = new GameObject[Lights.Kinds];
            torch.m_firesLow = new GameObject[Lights.Kinds];
            foreach (var (kind, prefab, _) in Lights.Vanilla)
            {
                if (!byName.TryGetValue(prefab, out var vanilla)) continue;
                var copy = Object.Instantiate(vanilla, spot.transform, false);
                copy.name = "light" + kind;
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one * 0.5f;
                // The flame the vanilla fire switches, found again in the copy before the fire goes
                var fire = vanilla.GetComponent<Fireplace>();
                string path = fire != null && fire.m_enabledObject != null ? PathOf(vanilla.transform, fire.m_enabledObject.transform) : null;
                Strip(copy);
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.sharedMaterials = r.sharedMaterials.Select(TorchMaterial).ToArray();
                torch.m_fires[kind] = path != null ? copy.transform.Find(path)?.gameObject : null;
                copy.SetActive(kind == Lights.Wood);
                torch.m_copies[kind] = copy;
            }
        }
    }

    private static string PathOf(Transform root, Transform part)
    {
        var names = new List<string>();
        for (var at = part; at != null && at != root; at = at.parent) names.Insert(0, at.name);
        return string.Join("/", names);
    }
}
