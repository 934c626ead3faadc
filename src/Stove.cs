/*
 * Builds a coal-fed cooking stove onto a restaurant object by copying settings from vanilla
 * prefabs, and adds a coal hatch and a seated-comfort bonus. Find must run first. It caches the
 * vanilla cooking station, the fire pit and the smelter's fuel item in static fields, and Add and
 * Fire then read them. Add gives up with a warning when the station or the coal is missing.
 * Otherwise it puts a CookingStation on the root, builds four meat slots, a spawn point, two hover
 * boxes and a hidden fire object with its own heat box. RailStoveCoal adds fuel through the
 * station's RPC_AddFuel, and the Harmony postfix reads that same fuel to set comfort.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex
{
    /// <summary>
    /// A vanilla cooking station with its own coal hatch: raw food goes onto it and is cooked or
    /// burned there, and a copy of the fire pit's flame burns while it has coal.
    /// </summary>
    public static class Stove
    {
        /// <summary>Vanilla's own fuel key.</summary>
        public const string CoalKey = "fuel";
        /// <summary>
        /// The fuel cap. It is used both as the station's m_maxFuel and by RailStoveCoal to work
        /// out how much room the hatch has left.
        /// </summary>
        public const int MaxCoal = 10;
        /// <summary>One coal burns for ten minutes.</summary>
        public const int SecondsPerCoal = 600;
        /// <summary>The comfort a seated player gets while the stove has coal.</summary>
        public const int Comfort = 6;

        /// <summary>
        /// Heights measured from Middle: the top of the slab the slots sit on, the underside of the
        /// stove body, and the floor. The coal hatch box spans from Underside down to Floor.
        /// </summary>
        private const float SlabTop = 0.35f;
        private const float Underside = -0.1f;
        private const float Floor = -0.78f;
        /// <summary>
        /// Every part's local position is an offset from this point on the root. Reach is the
        /// half-width in x and the half-depth in z of both hover boxes, so each box is twice Reach
        /// across.
        /// </summary>
        private static readonly Vector3 Middle = new Vector3(0f, 2.08f, 0f);
        private static readonly Vector2 Reach = new Vector2(0.33f, 0.3f);

        /// <summary>
        /// Half the spacing between slot centres. With xSign and zSign of ±1, the four slots sit at
        /// (±0.15, ±0.13) from Middle.
        /// </summary>
        private static readonly Vector2 Slot = new Vector2(0.15f, 0.13f);
        /// <summary>Raw meat is bigger than the stove there, so it lies slightly smaller.</summary>
        private const float MeatScale = 0.55f;

        /// <summary>
        /// The heat box's centre and size, local to the fire object. Because the box is a child of
        /// that object, it is active only while the fire object is.
        /// </summary>
        private static readonly Vector3 FloorMiddle = new Vector3(0f, 2.65f, 0f);
        private static readonly Vector3 FloorSize = new Vector3(2.3f, 2.7f, 3.6f);

        /// <summary>
        /// Set by Find. Each is null when its prefab, component or fuel item is absent, and Add and
        /// Fire check for that before use.
        /// </summary>
        private static GameObject vanillaStation;
        private static GameObject vanillaFire;
        private static ItemDrop coal;

        /// <summary>
        /// Takes the prefab table keyed by name. TryGetValue leaves a field null for a missing
        /// name. The coal is taken from the smelter's fuel item, not from a prefab named coal. The
        /// log line records which of the three sources were found.
        /// </summary>
        public static void Find(Dictionary<string, GameObject> byName)
        {
            byName.TryGetValue("piece_cookingstation", out vanillaStation);
            byName.TryGetValue("fire_pit", out vanillaFire);
            coal = byName.TryGetValue("smelter", out var smelter)
                ? smelter.GetComponent<Smelter>()?.m_fuelItem
                : null;
            RailPlugin.Log.LogInfo(
                "stove from " + (vanillaStation != null ? vanillaStation.name : "no cooking station") +
                ", its fire from " + (vanillaFire != null ? vanillaFire.name : "no fire pit") +
                ", its fuel " + (coal != null ? coal.name : "none"));
        }

        /// <summary>Four meat places in two rows of two, the coal hatch below them.</summary>
        public static void Add(GameObject root, int layer)
        {
            // Add needs both the vanilla CookingStation and the coal. Without either, no component
            // is added and the root gets no stove.
            var originalStation = vanillaStation != null ? vanillaStation.GetComponent<CookingStation>() : null;
            if (originalStation == null || coal == null)
            {
                RailPlugin.Log.LogWarning("the game has no cooking station or no coal, the restaurant has no stove");
                return;
            }

            // The vanilla recipes, overcook result, skill, stats, effects and messages are
            // assigned field by field, so the stove cooks what the vanilla station cooks.
            var station = root.AddComponent<CookingStation>();
            station.m_name = Text.Word("stove");
            station.m_conversion = originalStation.m_conversion;
            station.m_incompatibleItems = originalStation.m_incompatibleItems;
            station.m_canOvercookItems = originalStation.m_canOvercookItems;
            station.m_overCookedItem = originalStation.m_overCookedItem;
            station.m_skill = originalStation.m_skill;
            station.m_canGiveBonusYield = originalStation.m_canGiveBonusYield;
            station.m_cookStat = originalStation.m_cookStat;
            station.m_burntStat = originalStation.m_burntStat;
            station.m_bonusStat = originalStation.m_bonusStat;
            station.m_addEffect = originalStation.m_addEffect;
            station.m_doneEffect = originalStation.m_doneEffect;
            station.m_overcookedEffect = originalStation.m_overcookedEffect;
            station.m_pickEffector = originalStation.m_pickEffector;
            station.m_addItemTooltip = originalStation.m_addItemTooltip;
            station.m_noCookableItemsMessage = originalStation.m_noCookableItemsMessage;
            station.m_fullyCookedTooltip = originalStation.m_fullyCookedTooltip;
            station.m_spawnForce = originalStation.m_spawnForce;
            // No steam or sizzle particles.
            station.m_donePS = new ParticleSystem[0];
            // Empty arrays stand in for the vanilla ones, so the new station has no particle
            // systems of its own.
            station.m_burntPS = new ParticleSystem[0];
            // The stove needs no nearby fire. It runs on coal, up to MaxCoal pieces, each lasting
            // SecondsPerCoal seconds.
            station.m_requireFire = false;
            station.m_useFuel = true;
            station.m_useFueldWhileEmpty = true;
            station.m_fuelItem = coal;
            station.m_maxFuel = MaxCoal;
            station.m_secPerFuel = SecondsPerCoal;

            // Four copies of the vanilla's first slot, each stripped of all its children.
            var original = originalStation.m_slots;
            // The slots are filled in loop order: index 0 is (-x,-z), 1 is (-x,+z), 2 is (+x,-z)
            // and 3 is (+x,+z).
            var slots = new Transform[4];
            var copy = 0;
            foreach (var xSign in new[] { -1f, 1f })
            {
                foreach (var zSign in new[] { -1f, 1f })
                {
                    // Slot 0 of the vanilla station is the template, so the vanilla station must
                    // have at least one slot. Instantiating with worldPositionStays false keeps
                    // local coordinates, which the next lines then set.
                    var bare = Object.Instantiate(original[0].gameObject, root.transform, false);
                    bare.name = $"stoveslot{copy}";
                    // SlabTop + 0.02 lifts each slot just above the slab. For example, xSign -1
                    // and zSign 1 places a slot at (-0.15, 2.45, 0.13).
                    bare.transform.localPosition = Middle +
                                                   new Vector3(xSign * Slot.x, SlabTop + 0.02f, zSign * Slot.y);
                    // The row with zSign 1 is turned 180 degrees about y; the other row is not
                    // turned.
                    bare.transform.localRotation = Quaternion.Euler(0f, zSign > 0 ? 180f : 0f, 0f);
                    bare.transform.localScale = Vector3.one * MeatScale;
                    // ToList takes a snapshot of the children first. DestroyImmediate removes each
                    // child at once, which would otherwise change the transform's child list while
                    // it is being walked.
                    foreach (var child in bare.transform.Cast<Transform>().ToList())
                    {
                        Object.DestroyImmediate(child.gameObject);
                    }

                    slots[copy++] = bare.transform;
                }
            }

            station.m_slots = slots;

            // The station's m_spawnPoint sits 0.65 above Middle, which is 0.3 above the slab top.
            var spawn = new GameObject("stovespawn");
            spawn.transform.SetParent(root.transform, false);
            spawn.transform.localPosition = Middle + Vector3.up * 0.65f;
            station.m_spawnPoint = spawn.transform;

            // The hover box over the slab is centred 0.195 above Middle and is 0.39 tall, so it
            // spans from Middle to 0.39 above it, with a 0.66 by 0.6 footprint. Its Switch becomes
            // the station's add-food switch.
            var top = Target(root, layer, "stovetop", new Vector3(0f, 0.195f, 0f),
                new Vector3(Reach.x * 2f, 0.39f, Reach.y * 2f)).AddComponent<Switch>();
            top.m_name = Text.Word("stove");
            station.m_addFoodSwitch = top;

            // The hatch box fills the space from Underside down to Floor. It is centred 0.44 below
            // Middle, is 0.68 tall and has the same footprint as the top box, with RailStoveCoal
            // on it.
            Target(root, layer, "stovecoal", new Vector3(0f, (Underside + Floor) / 2,
                    0f), new Vector3(Reach.x * 2f, Underside - Floor, Reach.y * 2f))
                .AddComponent<RailStoveCoal>();

            // Fire returns an inactive parent holding the flame and the heat box, and it becomes
            // the station's m_haveFireObject.
            station.m_haveFireObject = Fire(root, layer);
        }

        /// <summary>A box collider at the stove's middle plus the offset, to hover and interact with.</summary>
        private static GameObject Target(GameObject root, int layer, string name, Vector3 offset, Vector3 size)
        {
            // Parented with worldPositionStays false, so the offset is local to the root.
            var area = new GameObject(name) { layer = layer };
            area.transform.SetParent(root.transform, false);
            area.transform.localPosition = Middle + offset;
            area.AddComponent<BoxCollider>().size = size;
            return area;
        }

        /// <summary>
        /// The vanilla fire pit's flame without its effect areas and colliders, and a heat box of
        /// its own, shown while the stove has coal.
        /// </summary>
        private static GameObject Fire(GameObject root, int layer)
        {
            // The parent starts inactive, so neither the flame nor the heat box is live until the
            // parent is activated.
            var fire = new GameObject("stovefire");
            fire.transform.SetParent(root.transform, false);
            fire.SetActive(false);

            var vanilla = vanillaFire != null ? vanillaFire.GetComponent<Fireplace>() : null;
            if (vanilla != null && vanilla.m_enabledObject != null)
            {
                // The flame copy is set active under the inactive parent, so it shows as soon as
                // the parent does.
                var flame = Object.Instantiate(vanilla.m_enabledObject, fire.transform, false);
                flame.name = "stoveflames";
                flame.SetActive(true);
                // Effect areas are removed along with their whole GameObjects, so the only effect
                // area left under the fire is the stove's own heat box.
                foreach (var effect in flame.GetComponentsInChildren<EffectArea>(true))
                {
                    Object.DestroyImmediate(effect.gameObject);
                }

                // This search runs after the effect objects are already destroyed, so it visits
                // only the colliders that are left and removes each one.
                foreach (var collider in flame.GetComponentsInChildren<Collider>(true))
                {
                    Object.DestroyImmediate(collider);
                }

                // Set 0.66 below Middle, at 1.42 local height, which lies between Floor (1.30) and
                // Underside (1.98). Scaled to 0.3 of its size.
                flame.transform.localPosition = Middle + Vector3.up * -0.66f;
                flame.transform.localScale = Vector3.one * 0.3f;
            }
            else
            {
                RailPlugin.Log.LogWarning("the vanilla fire pit has no fire, the stove burns with no flames");
            }

            // The fire object sits at the root's origin, so the heat box covers 2.3 by 2.7 by 3.6
            // around (0, 2.65, 0) on the root.
            var heat = new GameObject("stoveheat");
            heat.transform.SetParent(fire.transform, false);
            heat.transform.localPosition = FloorMiddle;
            // The first of the fire pit's effect areas with the Heat flag gives its layer, so the
            // new heat box shares that layer. Without one, the caller's layer is used.
            var originalArea = vanilla != null
                ? vanilla.GetComponentsInChildren<EffectArea>(true)
                    .FirstOrDefault(a => (a.m_type & EffectArea.Type.Heat) != 0)
                : null;
            heat.layer = originalArea != null ? originalArea.gameObject.layer : layer;
            var heatBox = heat.AddComponent<BoxCollider>();
            heatBox.size = FloorSize;
            // A trigger, so the box gives heat without blocking movement.
            heatBox.isTrigger = true;
            var area = heat.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.Heat;
            return fire;
        }

        /// <summary>
        /// A player attached to a seat in a restaurant whose stove has coal gets the stove's comfort.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", typeof(Player))]
        private static class SeatedComfort
        {
            /// <summary>
            /// Runs after the game's comfort calculation. When all of the checks pass, the result
            /// is raised to Comfort rather than added to it, so a computed 2 becomes 6 and a higher
            /// one is kept. The player must be attached to a seat below a RailRestaurant whose own
            /// object carries a CookingStation with a valid network view and fuel above zero.
            /// </summary>
            private static void Postfix(Player player, ref int __result)
            {
                if (!player.m_attached || player.m_attachPoint == null)
                {
                    return;
                }

                // GetComponentInParent walks up from the seat, so any seat anywhere under the
                // restaurant counts.
                var restaurant = player.m_attachPoint.GetComponentInParent<RailRestaurant>();
                var cooking = restaurant != null ? restaurant.GetComponent<CookingStation>() : null;
                if (cooking != null && cooking.m_nview != null && cooking.m_nview.IsValid() &&
                    cooking.GetFuel() > 0f)
                {
                    __result = Mathf.Max(__result, Comfort);
                }
            }
        }
    }

    /// <summary>
    /// The stove's coal hatch: coal goes in from the inventory or from the hand, nothing else, and
    /// fills the stove up at once when coal is free.
    /// </summary>
    public class RailStoveCoal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The minimum number of seconds between two coal adds while the use key is held. A single
        /// press is never throttled.
        /// </summary>
        private const float Repeat = 0.2f;

        /// <summary>
        /// Found on the parent objects in Awake, so this component must sit under the root that
        /// holds both the station and the network view.
        /// </summary>
        private CookingStation m_station;
        private ZNetView m_nview;
        private float m_lastUse;

        private void Awake()
        {
            m_station = GetComponentInParent<CookingStation>();
            m_nview = GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// Reads the fuel straight from the ZDO under the fuel key. Returns 0 when the network view
        /// is missing or invalid.
        /// </summary>
        private float Coal()
        {
            return m_nview != null && m_nview.IsValid()
                ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)
                : 0f;
        }

        public string GetHoverText()
        {
            if (m_station == null)
            {
                return "";
            }

            // Fuel is a float, so it is rounded up for display: 3.2 shows as 4. The $item_coal
            // value is localised by Text's Fill because it starts with $.
            return Text.Get("stove") + "\n" +
                   Text.Get("hover_coal", ("fuel", "$item_coal"),
                       ("coal", Mathf.CeilToInt(Coal())), ("most", Stove.MaxCoal)) + "\n" +
                   Text.Get("action_add_coal", ("fuel", "$item_coal"));
        }

        public string GetHoverName()
        {
            return Text.Get("stove");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// A held key repeats only every Repeat seconds. Every accepted call records its time, and
        /// a press that was not held is also timed.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (m_station == null || m_nview == null || !m_nview.IsValid() ||
                (hold && Time.time - m_lastUse < Repeat))
            {
                return false;
            }

            m_lastUse = Time.time;
            return AddCoal(user);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only an item whose drop prefab is named Coal is accepted. The coal that is then
            // taken is looked up by name in the inventory, just as for a press.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "Coal")
            {
                return false;
            }

            return AddCoal(user);
        }

        private bool AddCoal(Humanoid user)
        {
            // Room counts whole coals. With 7.4 fuel, the ceiling is 8, which leaves room for 2,
            // so a partly burnt coal still takes a full place.
            var room = Stove.MaxCoal - Mathf.CeilToInt(Coal());
            if (room <= 0)
            {
                user.Message(MessageHud.MessageType.Center, Text.Get("msg_stove_full"));
                return false;
            }

            // With free coal, the stove is filled to the top with one RPC per coal, and nothing is
            // taken from the inventory.
            if (RailFireDoor.FreeCoal)
            {
                for (var i = 0; i < room; i++)
                {
                    m_nview.InvokeRPC("RPC_AddFuel");
                }

                // When CoalAdded is null, no effect is played.
                Pieces.CoalAdded?.Create(transform.position, transform.rotation, null, 1f);
                user.Message(MessageHud.MessageType.Center,
                    Text.Get("msg_coal_added_some", ("amount", room), ("fuel", "$item_coal")));
                return true;
            }

            // Otherwise exactly one coal is used per call. It is removed from the inventory before
            // the RPC is sent.
            var inventory = user.GetInventory();
            if (!inventory.HaveItem("$item_coal"))
            {
                user.Message(MessageHud.MessageType.Center,
                    Text.Get("msg_no_coal", ("fuel", "$item_coal")));
                return false;
            }

            inventory.RemoveItem("$item_coal", 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            Pieces.CoalAdded?.Create(transform.position, transform.rotation, null, 1f);
            user.Message(MessageHud.MessageType.Center,
                Text.Get("msg_coal_added", ("fuel", "$item_coal")));
            return true;
        }
    }
}
