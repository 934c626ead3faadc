/*
 * Keeps two choices per cart, a paint index and a wood index, as ints in the cart's ZDO, and turns
 * them into prices and a shared material. A client asks through the bf_look RPC, only the owner
 * writes the ZDO, and Of reads the choice back clamped to the Paints and Woods tables. Variant
 * builds one material per wood and paint pair from the moving wood material. Iron woods get the
 * mod's own tiled maps from Forge, other woods get the plain planks recolored in a game material's
 * colors through Recolor, and paint multiplies the color. Made materials and textures stay cached
 * in static dictionaries until Unload.
 */
namespace Belvodex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Object = UnityEngine.Object;

    /// <summary>
    /// What a cart looks like: its paint and its wood, what each costs, the
    /// RPC that sets them, and the materials and textures made for them.
    /// </summary>
    public static class Looks
    {
        /// <summary>
        /// These strings are both the look names sent over the RPC and, through Key, the endings of
        /// the ZDO keys bf_paint and bf_wood.
        /// </summary>
        public const string Paint = "paint";
        public const string Wood = "wood";
        public const string Rpc = "bf_look";

        /// <summary>
        /// Iron's surface settings: how many meters of cart one repeat of its maps spans, and the
        /// values Forge gives the shader's metallic and gloss floats.
        /// </summary>
        private const float IronTileMeters = 2f;
        private const float IronMetal = 0.5f;
        private const float IronGloss = 0.7f;

        /// <summary>
        /// Holds the iron color, normal and metal maps in IronMaps order. They are loaded on the
        /// first Forge and dropped by Unload.
        /// </summary>
        private static Texture2D[] forged;

        /// <summary>The ZDO key of a look.</summary>
        public static string Key(string what) => "bf_" + what;

        /// <summary>How many choices a look has.</summary>
        public static int Count(string what) => what == Paint ? Paints.Length : Woods.Length;

        /// <summary>A cart's choice of a look, kept in range, 0 without a ZDO.</summary>
        public static int Of(ZDO zdo, string what) =>
            zdo != null ? Mathf.Clamp(zdo.GetInt(Key(what), 0), 0, Count(what) - 1) : 0;

        /// <summary>The localized name of a choice.</summary>
        public static string Name(string what, int index) =>
            Text.Get(what == Paint ? "paint_" + Paints[index].Name : "look_" + Woods[index].Name);

        /// <summary>The name a choice's price goes by in the settings.</summary>
        public static string SettingName(string what, int index) =>
            what == Paint ? "bf_paint_" + Paints[index].Name : "bf_look_" + Woods[index].Name;

        /// <summary>Whether a name is one of the settings' look names.</summary>
        public static bool IsName(string name) =>
            name.StartsWith("bf_paint_", StringComparison.Ordinal) || name.StartsWith("bf_look_", StringComparison.Ordinal);

        /// <summary>
        /// What a choice costs: the settings' price if they have one that
        /// parses, else its own, nothing for the first choice.
        /// </summary>
        public static Piece.Requirement[] Price(string what, int index)
        {
            // The first choice of each look is the base one and always costs nothing, so the
            // Refund of an unchanged cart is empty.
            if (index <= 0) return new Piece.Requirement[0];
            string name = SettingName(what, index);
            // Settings.Materials is read as semicolon-separated entries such as bf_paint_red =
            // Raspberry 20. The first entry with the matching name whose cost parses wins, and
            // entries that fail to parse are skipped without ending the search.
            foreach (string entry in Settings.Materials.Split(';').Select(e => e.Trim()))
            {
                string[] parts = entry.Split('=');
                if (parts.Length == 2 && parts[0].Trim() == name && Pieces.ParseCost(parts[1], out Piece.Requirement[] set))
                    return set;
            }
            // Without a usable setting, the table's own price string is parsed instead; if that
            // fails too, the choice is free.
            return Pieces.ParseCost(what == Paint ? Paints[index].Price : Woods[index].Price, out Piece.Requirement[] own)
                ? own
                : new Piece.Requirement[0];
        }

        /// <summary>Every choice's price, in the settings' form.</summary>
        public static string Prices() =>
            string.Join("; ", new[] { Paint, Wood }.SelectMany(what =>
                Enumerable.Range(1, Count(what) - 1).Select(i =>
                    SettingName(what, i) + " = " + string.Join(", ", Price(what, i).Select(r => $"{r.m_resItem.name} {r.m_amount}")))));

        /// <summary>Asks the cart's owner to set a look.</summary>
        public static void Ask(ZNetView view, string what, int index) =>
            view.InvokeRPC(Rpc, what, index);

        /// <summary>Lets the cart's owner set a look when asked.</summary>
        public static void Register(ZNetView view)
        {
            // The handler exists only on views passed here, so Ask has an effect only on carts
            // registered this way.
            view.Register<string, int>(Rpc, (sender, what, index) =>
            {
                // Only the two look names and indexes inside their table are accepted. Anything
                // else, or a call reaching a peer that does not own the cart, is ignored without
                // reply.
                if (!view.IsValid() || !view.IsOwner() || (what != Paint && what != Wood) || index < 0 || index >= Count(what)) return;
                // Of clamps again on read, so any stored value outside the current tables still
                // maps to a valid choice.
                view.GetZDO().Set(Key(what), index);
                RailPlugin.Log.LogInfo($"rail look: {what} of {view.GetZDO().m_uid} is {index}, asked by {RailAsk.Who(sender)}");
            });
        }

        /// <summary>What a cart's wood gives back when it is taken down.</summary>
        public static IEnumerable<Piece.Requirement> Refund(ZDO zdo) => Price(Wood, Of(zdo, Wood));

        /// <summary>The moving wood's material in a wood and a paint, made once.</summary>
        public static Material Variant(int wood, int paint)
        {
            // A hit must also be a live material, because a destroyed Unity object can still sit
            // in the dictionary; a dead entry is rebuilt.
            if (made.TryGetValue((wood, paint), out Material material) && material) return material;
            material = Pieces.Moveable(Pieces.MovingWood);
            // Iron is tested first, so the iron row, which has no prefab or material, never
            // reaches VanillaOf.
            if (wood > 0 && Woods[wood].Iron)
            {
                Forge(material);
            }
            else if (wood > 0)
            {
                // When the game material or its texture cannot be found, the material keeps the
                // moving wood's own texture, and that result is still cached.
                Material found = VanillaOf(wood);
                Texture texture = found ? Planks(wood, found) : null;
                if (texture) material.SetTexture("_MainTex", texture);
            }
            // Forge already set the color to IronTint, so paint on iron is multiplied into that
            // tint instead of replacing it. For example, red on iron gives about 0.52, 0.23, 0.21
            // (0.95 x 0.55, 0.4 x 0.58, 0.32 x 0.65).
            if (paint > 0)
                material.color = wood > 0 && Woods[wood].Iron ? IronTint * Paints[paint].Tint : Paints[paint].Tint;
            made[(wood, paint)] = material;
            return material;
        }

        /// <summary>The game's material a wood takes its colors from, or null.</summary>
        private static Material VanillaOf(int wood)
        {
            // The prefab lookup needs ZNetScene; before it exists the result is null and the wood
            // falls back to plain.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Woods[wood].Prefab) : null;
            // Searches every renderer, inactive ones too, and takes the first shared material
            // whose name matches exactly.
            Material found = prefab
                ? prefab.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m && m.name == Woods[wood].Material)
                : null;
            if (!found)
                RailPlugin.Log.LogWarning("rail look: no " + Woods[wood].Material + " on " + Woods[wood].Prefab + ", the train stays of wood");
            return found;
        }

        /// <summary>The moving wood's planks in a wood's colors, made once.</summary>
        private static Texture2D Planks(int wood, Material found)
        {
            // Planks are cached per wood index. Reading textures needs the GPU, so with no
            // graphics device nothing is made and the null result is not cached.
            if (planks.TryGetValue(wood, out Texture2D texture) && texture) return texture;
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            Texture plain = Pieces.MovingWood.GetTexture("_MainTex");
            // The material may lack a _MainTex property; asking for it only after HasProperty
            // leaves colors null in that case, which leads to the warning below.
            Texture colors = found.HasProperty("_MainTex") ? found.GetTexture("_MainTex") : null;
            if (!plain || !colors)
            {
                RailPlugin.Log.LogWarning("rail look: no texture of " + Woods[wood].Material + " on " + Woods[wood].Prefab + ", the train stays of wood");
                return null;
            }
            texture = Recolor(plain, colors, Woods[wood].Window, Woods[wood].Contrast, Woods[wood].Level);
            texture.name = "bf_planks_" + Woods[wood].Name;
            planks[wood] = texture;
            RailPlugin.Log.LogInfo($"rail look: {texture.name} {texture.width}x{texture.height} from {plain.name} in the colors of {colors.name}");
            return texture;
        }

        /// <summary>
        /// A texture's grain in another's colors: the middle color of the
        /// window, shaded by each pixel's brightness against the plain one's
        /// middle, stretched by the contrast and, with a level, brought to it.
        /// </summary>
        public static Texture2D Recolor(Texture plain, Texture colors, Rect window, float contrast, float level)
        {
            Color32[] source = Read(plain);
            Color32[] palette = Read(colors);
            // The window is given in 0 to 1 fractions of the texture and is widened outward to
            // whole pixels, then clamped to the texture. For darkwood's rect (0.1, 0.14, 0.66,
            // 0.58) on a 512-pixel-square texture, that is columns 51 to 389 and rows 71 to 368.
            int xMin = Mathf.FloorToInt(window.xMin * colors.width);
            int xMax = Mathf.CeilToInt(window.xMax * colors.width);
            int yMin = Mathf.FloorToInt(window.yMin * colors.height);
            int yMax = Mathf.CeilToInt(window.yMax * colors.height);
            List<Color> inWindow = new List<Color>();
            for (int y = Mathf.Max(0, yMin); y < Mathf.Min(colors.height, yMax); y++)
                for (int x = Mathf.Max(0, xMin); x < Mathf.Min(colors.width, xMax); x++)
                    inWindow.Add(palette[y * colors.width + x]);
            // middle is the window's median color by brightness, the upper one for an even count.
            // An empty window leaves ElementAt nothing to take, and it throws.
            Color middle = inWindow.OrderBy(Bright).ElementAt(inWindow.Count / 2);
            // The plain texture's median brightness is kept at 0.01 or more, so the divisions
            // below stay finite on a black texture.
            float plainMiddle = Mathf.Max(0.01f, source.Select(p => Bright(p)).OrderBy(b => b).ElementAt(source.Length / 2));
            // The scale makes a plain pixel at the median come out at level x plainMiddle: its
            // shade is 1, so its brightness is Bright(middle) x level x plainMiddle /
            // Bright(middle). With level 0 the colors keep the window's own brightness.
            float scale = level > 0f ? level * plainMiddle / Mathf.Max(0.01f, Bright(middle)) : 1f;
            Color32[] pixels = new Color32[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                // Contrast 1 keeps the plain texture's relative grain, and 0 paints every pixel
                // flat. For example, brightness 0.3 against a middle of 0.4 gives shade 0.75 at
                // contrast 1, and 0.875 at contrast 0.5.
                float shade = 1f + (Bright(source[i]) / plainMiddle - 1f) * contrast;
                // Products above 1 are clamped per channel by the Color to Color32 conversion.
                // Alpha is then copied from the plain pixel so its transparency is kept.
                Color32 pixel = middle * shade * scale;
                pixel.a = source[i].a;
                pixels[i] = pixel;
            }
            // Passing false for data makes the result an sRGB color texture, not linear data.
            return Made(plain, pixels, false);
        }

        private static Texture2D Made(Texture like, Color32[] pixels, bool data)
        {
            // Mipmaps are generated by Apply(true), and data picks a linear texture for maps that
            // hold numbers rather than colors.
            Texture2D texture = new Texture2D(like.width, like.height, TextureFormat.RGBA32, true, data);
            texture.wrapMode = like.wrapMode;
            texture.filterMode = like.filterMode;
            texture.anisoLevel = like.anisoLevel;
            texture.SetPixels32(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>Turns a material into iron, with the mod's own maps.</summary>
        private static void Forge(Material material)
        {
            // With no graphics device the material is left as plain wood, and forged stays
            // unloaded.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            if (forged == null)
            {
                // Only the color map is sRGB; the normal and metal maps load as linear data. This
                // order must match IronMaps.
                forged = new[] { Map("iron_color", false), Map("iron_normal", true), Map("iron_metal", true) };
                RailPlugin.Log.LogInfo("rail look: iron from " + string.Join(", ", forged.Select(t => $"{t.name} {t.width}x{t.height}")));
            }
            // With MetersPerUv of 2.24 by 2.19 and 2 meters per repeat, the tiling is 1.12 by
            // 1.095.
            Vector2 tiling = MetersPerUv / IronTileMeters;
            for (int i = 0; i < IronMaps.Length; i++)
            {
                material.SetTexture(IronMaps[i], forged[i]);
                material.SetTextureScale(IronMaps[i], tiling);
                // Offset is zeroed so any offset the material carries does not shift the iron
                // maps.
                material.SetTextureOffset(IronMaps[i], Vector2.zero);
            }
            material.SetFloat("_BumpScale", 1f);
            material.SetFloat("_Metallic", IronMetal);
            material.SetFloat("_MetallicAlphaGloss", IronGloss);
            material.SetFloat("_Glossiness", 0f);
            material.SetColor("_MetalColor", Color.white);
            // Variant multiplies paint into this tint, so it must be set here, before any paint is
            // applied.
            material.color = IronTint;
        }

        private static Texture2D Map(string name, bool data)
        {
            // The 2x2 size is only a start, since LoadImage replaces it with the image's own size.
            // Repeat wrapping is needed because the tiling goes past one repeat.
            Texture2D map = new Texture2D(2, 2, TextureFormat.RGBA32, true, data) { name = "bf_" + name };
            map.wrapMode = TextureWrapMode.Repeat;
            map.filterMode = FilterMode.Trilinear;
            map.anisoLevel = 4;
            ImageConversion.LoadImage(map, RailPlugin.Host.ReadAsset("textures/" + name + ".png"));
            return map;
        }

        /// <summary>
        /// Brightness uses the Rec. 601 luma weights.
        /// </summary>
        private static float Bright(Color color) => 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;

        /// <summary>A texture's pixels, through the GPU, readable or not.</summary>
        private static Color32[] Read(Texture texture)
        {
            // Copying through a temporary render target lets textures that are not readable on the
            // CPU be read anyway.
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, target);
            // The active render target is saved here and restored after the read, so whatever was
            // being drawn to is left as it was.
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, texture.width, texture.height), 0, 0);
            copy.Apply();
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(target);
            Color32[] pixels = copy.GetPixels32();
            Object.Destroy(copy);
            return pixels;
        }

        /// <summary>Drops every material and texture made.</summary>
        public static void Unload()
        {
            // Made materials are only forgotten, so Variant builds new ones on its next call. The
            // plank and iron textures are destroyed, and nulling forged makes Forge load the maps
            // again.
            made.Clear();
            foreach (Texture2D texture in planks.Values.Where(t => t))
                Object.Destroy(texture);
            planks.Clear();
            foreach (Texture2D texture in (forged ?? new Texture2D[0]).Where(t => t))
                Object.Destroy(texture);
            forged = null;
        }

        /// <summary>Each paint: its name, its tint, its price.</summary>
        public static readonly (string Name, Color Tint, string Price)[] Paints =
        {
            ("none", Color.white, ""),
            ("red", new Color(0.95f, 0.4f, 0.32f), "Raspberry 20"),
            ("blue", new Color(0.45f, 0.6f, 1f), "Blueberries 20"),
            ("yellow", new Color(1.15f, 1f, 0.45f), "MushroomYellow 20"),
            ("green", new Color(0.55f, 0.9f, 0.45f), "Guck 20"),
            ("black", new Color(0.35f, 0.35f, 0.38f), "Coal 20"),
            ("white", new Color(1.35f, 1.35f, 1.3f), "BoneFragments 20"),
        };

        /// <summary>
        /// Each wood: its name, the prefab and material it takes its colors
        /// from, the window of that texture they are taken in, its contrast,
        /// its level, whether it is iron, and its price.
        /// </summary>
        public static readonly (string Name, string Prefab, string Material, Rect Window, float Contrast, float Level, bool Iron, string Price)[] Woods =
        {
            ("plain", null, null, default, 0f, 0f, false, ""),
            ("darkwood", "darkwood_beam", "DarkWood_mat", new Rect(0.1f, 0.14f, 0.66f, 0.58f), 1f, 0.7f, false, "Wood 20, Tar 20"),
            ("iron", null, null, default, 0f, 0f, true, "Iron 20"),
        };

        /// <summary>
        /// made is keyed by wood and paint index, but planks only by wood index, so every paint of
        /// one wood shares the same plank texture.
        /// </summary>
        private static readonly Dictionary<(int, int), Material> made = new Dictionary<(int, int), Material>();
        private static readonly Dictionary<int, Texture2D> planks = new Dictionary<int, Texture2D>();
        /// <summary>
        /// IronTint is both the iron material's color and the factor that paint is multiplied with
        /// on iron.
        /// </summary>
        private static readonly Color IronTint = new Color(0.55f, 0.58f, 0.65f);
        /// <summary>
        /// MetersPerUv is the size of cart surface that one UV unit spans, and it is used only for
        /// the iron tiling.
        /// </summary>
        private static readonly Vector2 MetersPerUv = new Vector2(2.24f, 2.19f);
        /// <summary>
        /// The shader slots for the iron maps, in the same order as forged.
        /// </summary>
        private static readonly string[] IronMaps = { "_MainTex", "_BumpMap", "_MetallicTex" };
    }
}
