/*
 * Adds a coal-burning stove to a restaurant root object. Find caches the game's cooking station
 * and fire pit prefabs and the smelter's fuel item, and Add must run after it. Add builds a
 * CookingStation on the root that copies the vanilla station's cooking setup but burns that fuel
 * instead of needing a fire. It also places four cooking slots, a food target over the hob, a coal
 * target below it that RailStoveCoal handles, and a hidden flame and heat holder. RailStoveCoal
 * reads the fuel level from the station's networked ZDO and adds coal through RPC_AddFuel, and a
 * Harmony postfix lifts rested comfort for players seated in a restaurant whose stove holds fuel.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

public static class Stove
{
    public const string CoalKey = "fuel";
    /// <summary>
    /// Holds up to 10 coal, and with 600 seconds per coal a full stove burns for 6000 seconds.
    /// </summary>
    public const int MaxCoal = 10;
    public const int SecondsPerCoal = 600;
    /// <summary>
    /// Comfort level set by SeatedComfort; a computed level above 6 is kept.
    /// </summary>
    public const int Comfort = 6;

    /// <summary>
    /// Local centre of the stove on the root; every slot, both targets, the spawn point and the
    /// flames are placed relative to it.
    /// </summary>
    private static readonly Vector3 Middle = new(0f, 2.08f, 0f);
    /// <summary>
    /// Half extents of the hob on x and z, so the hob and coal boxes are 0.66 by 0.60.
    /// </summary>
    private static readonly Vector2 Reach = new(0.33f, 0.30f);
    /// <summary>
    /// Offset of each slot from the centre on x and z, giving a 2 by 2 grid at plus or minus 0.15
    /// and 0.13.
    /// </summary>
    private static readonly Vector2 Slot = new(0.15f, 0.13f);
    /// <summary>
    /// Heights relative to Middle: slots sit 0.02 above SlabTop, and the coal box runs from Floor
    /// up to Underside.
    /// </summary>
    private const float SlabTop = 0.35f;
    private const float Underside = -0.1f;
    /// <summary>
    /// The heat trigger is placed relative to the fire holder at the root, not to Middle, and
    /// covers 2.3 by 2.7 by 3.6 around local y 2.65.
    /// </summary>
    private static readonly Vector3 FloorMiddle = new(0f, 2.65f, 0f);
    private static readonly Vector3 FloorSize = new(2.3f, 2.7f, 3.6f);
    private const float Floor = -0.78f;
    private const float MeatScale = 0.55f;

    /// <summary>
    /// Set by Find and read by Add and Fire.
    /// </summary>
    private static GameObject vanillaStation;
    private static GameObject vanillaFire;
    private static ItemDrop coal;

    public static void Find(Dictionary<string, GameObject> byName)
    {
        // A missing entry leaves its field null; coal also stays null if the smelter has no
        // Smelter component.
        byName.TryGetValue("piece_cookingstation", out vanillaStation);
        byName.TryGetValue("fire_pit", out vanillaFire);
        coal = byName.TryGetValue("smelter", out GameObject smelter) ? smelter.GetComponent<Smelter>()?.m_fuelItem : null;
        RailPlugin.Log.LogInfo($"stove from {(vanillaStation ? vanillaStation.name : "no cooking station")}, its fire from {(vanillaFire ? vanillaFire.name : "no fire pit")}, its fuel {(coal ? coal.name : "none")}");
    }

    public static void Add(GameObject root, int layer)
    {
        CookingStation source = vanillaStation ? vanillaStation.GetComponent<CookingStation>() : null;
        // Without a vanilla station to copy or a fuel item, the stove is left out and root gets no
        // CookingStation.
        if (!source || !coal)
        {
            RailPlugin.Log.LogWarning("the game has no cooking station or no coal, the restaurant has no stove");
            return;
        }
        CookingStation station = root.AddComponent<CookingStation>();
        station.m_name = Text.Word("stove");
        // The vanilla station's recipes, skill, stats and effects are assigned, not cloned, so the
        // stove shares them with the game's own station.
        station.m_conversion = source.m_conversion;
        station.m_incompatibleItems = source.m_incompatibleItems;
        station.m_canOvercookItems = source.m_canOvercookItems;
        station.m_overCookedItem = source.m_overCookedItem;
        station.m_skill = source.m_skill;
        station.m_canGiveBonusYield = source.m_canGiveBonusYield;
        station.m_cookStat = source.m_cookStat;
        station.m_burntStat = source.m_burntStat;
        station.m_bonusStat = source.m_bonusStat;
        station.m_addEffect = source.m_addEffect;
        station.m_doneEffect = source.m_doneEffect;
        station.m_overcookedEffect = source.m_overcookedEffect;
        station.m_pickEffector = source.m_pickEffector;
        station.m_addItemTooltip = source.m_addItemTooltip;
        station.m_noCookableItemsMessage = source.m_noCookableItemsMessage;
        station.m_fullyCookedTooltip = source.m_fullyCookedTooltip;
        station.m_spawnForce = source.m_spawnForce;
        // The vanilla station's done and burnt particle systems are not carried over.
        station.m_donePS = [];
        station.m_burntPS = [];
        // The stove runs on its own fuel instead of a nearby fire, using the coal item, capacity
        // and burn time set above.
        station.m_requireFire = false;
        station.m_useFuel = true;
        station.m_useFueldWhileEmpty = true;
        station.m_fuelItem = coal;
        station.m_maxFuel = MaxCoal;
        station.m_secPerFuel = SecondsPerCoal;

        // Slots are built in the order (-x,-z), (-x,+z), (+x,-z), (+x,+z). Spot 1, for example,
        // sits at local (-0.15, 2.45, 0.13) and, with z positive, is turned 180 degrees.
        Transform[] slots = new Transform[4];
        int spot = 0;
        foreach (float x in new[] { -1f, 1f })
        {
            foreach (float z in new[] { -1f, 1f })
            {
                // Each slot is a copy of the vanilla station's first slot, parented to root in
                // local space.
                GameObject meat = Object.Instantiate(source.m_slots[0].gameObject, root.transform, false);
                meat.name = $"stoveslot{spot}";
                meat.transform.localPosition = Middle + new Vector3(x * Slot.x, SlabTop + 0.02f, z * Slot.y);
                meat.transform.localRotation = Quaternion.Euler(0f, z > 0f ? 180f : 0f, 0f);
                meat.transform.localScale = Vector3.one * MeatScale;
                // Children are copied to a list first, so destroying them does not change the
                // collection being walked. The slot keeps only its own transform and components.
                foreach (Transform child in meat.transform.Cast<Transform>().ToList())
                    Object.DestroyImmediate(child.gameObject);
                slots[spot++] = meat.transform;
            }
        }
        station.m_slots = slots;

        // Cooked items spawn 0.65 above Middle, at local y 2.73.
        GameObject spawner = new("stovespawn");
        spawner.transform.SetParent(root.transform, false);
        spawner.transform.localPosition = Middle + Vector3.up * 0.65f;
        station.m_spawnPoint = spawner.transform;

        // The hob box spans local y 2.08 to 2.47 over the slots and becomes the switch that takes
        // food.
        Switch hob = Target(root, layer, "stovetop", new Vector3(0f, 0.195f, 0f), new Vector3(Reach.x * 2f, 0.39f, Reach.y * 2f)).AddComponent<Switch>();
        hob.m_name = Text.Word("stove");
        station.m_addFoodSwitch = hob;
        // The coal box centre is (Underside + Floor) / 2 = -0.44 from Middle with height 0.68, so
        // it spans local y 1.30 to 1.98 below the hob.
        Target(root, layer, "stovecoal", new Vector3(0f, (Underside + Floor) / 2f, 0f), new Vector3(Reach.x * 2f, Underside - Floor, Reach.y * 2f)).AddComponent<RailStoveCoal>();
        // The station is given the fire holder that Fire returns while it is still inactive.
        station.m_haveFireObject = Fire(root, layer);
    }

    /// <summary>
    /// Makes a named child of root on the given layer, with a solid box collider centred at Middle
    /// plus offset, for the caller to attach a component to.
    /// </summary>
    private static GameObject Target(GameObject root, int layer, string name, Vector3 offset, Vector3 size)
    {
        GameObject target = new(name) { layer = layer };
        target.transform.SetParent(root.transform, false);
        target.transform.localPosition = Middle + offset;
        target.AddComponent<BoxCollider>().size = size;
        return target;
    }

    private static GameObject Fire(GameObject root, int layer)
    {
        GameObject position = new("stovefire");
        position.transform.SetParent(root.transform, false);
        // The holder starts inactive, so its flames and heat trigger stay off until something
        // activates it.
        position.SetActive(false);
        Fireplace fire = vanillaFire ? vanillaFire.GetComponent<Fireplace>() : null;
        if (fire && fire.m_enabledObject)
        {
            // Flames are copied from the fire pit's enabled object. Its effect areas and colliders
            // are removed, so the copy adds neither its own effects nor collisions. It sits 0.66
            // below Middle at 0.3 scale.
            GameObject flames = Object.Instantiate(fire.m_enabledObject, position.transform, false);
            flames.name = "stoveflames";
            flames.SetActive(true);
            foreach (EffectArea area in flames.GetComponentsInChildren<EffectArea>(true))
                Object.DestroyImmediate(area.gameObject);
            foreach (Collider collider in flames.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);
            flames.transform.localPosition = Middle + Vector3.up * -0.66f;
            flames.transform.localScale = Vector3.one * 0.3f;
        }
        else
        {
            RailPlugin.Log.LogWarning("the vanilla fire pit has no fire, the stove burns with no flames");
        }
        GameObject floorHeat = new("stoveheat");
        // The heat trigger is a child of the holder, so it is only live while the holder is
        // active.
        floorHeat.transform.SetParent(position.transform, false);
        floorHeat.transform.localPosition = FloorMiddle;
        EffectArea heat = fire ? fire.GetComponentsInChildren<EffectArea>(true).FirstOrDefault(a => (a.m_type & EffectArea.Type.Heat) != 0) : null;
        // Uses the layer of the fire pit's heat area when one is found, else the layer passed to
        // Add.
        floorHeat.layer = heat ? heat.gameObject.layer : layer;
        BoxCollider box = floorHeat.AddComponent<BoxCollider>();
        box.size = FloorSize;
        box.isTrigger = true;
        floorHeat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        return position;
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), [typeof(Player)])]
    private static class SeatedComfort
    {
        /// <summary>
        /// Raises the computed comfort to a flat 6 only for players attached inside a
        /// restaurant whose stove has fuel; a higher value is kept.
        /// </summary>
        private static void Postfix(Player player, ref int __result)
        {
            if (!player.m_attached || !player.m_attachPoint)
                return;
            // The attach point's parents are searched, so any seat under a RailRestaurant counts,
            // and the station is looked for on that same object.
            RailRestaurant restaurant = player.m_attachPoint.GetComponentInParent<RailRestaurant>();
            CookingStation station = restaurant ? restaurant.GetComponent<CookingStation>() : null;
            // Fuel is read only when the station has a valid network view.
            if (station && station.m_nview && station.m_nview.IsValid() && station.GetFuel() > 0f)
                __result = Mathf.Max(__result, Comfort);
        }
    }
}

/// <summary>
/// Interaction target under the stove that shows the coal level and refills the fuel of the
/// CookingStation above it.
/// </summary>
public class RailStoveCoal : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Minimum seconds between coal additions while the use key is held.
    /// </summary>
    private const float Repeat = 0.2f;

    private CookingStation station;
    private ZNetView nview;
    private float lastUse;

    private void Awake()
    {
        // Both are found up the parent chain, so this object has to sit under the stove's root.
        station = GetComponentInParent<CookingStation>();
        nview = GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Reads the networked fuel value, and returns 0 when there is no valid network view.
    /// </summary>
    private float Coal() => nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public string GetHoverText()
    {
        if (!station)
            return "";
        // Shows the coal count rounded up, so 7.3 fuel reads as 8 of 10.
        return $"{Text.Get("stove")}\n{Text.Get("hover_coal", ("fuel", "$item_coal"), ("coal", Mathf.CeilToInt(Coal())), ("most", Stove.MaxCoal))}\n{Text.Get("action_add_coal", ("fuel", "$item_coal"))}";
    }

    public string GetHoverName() => Text.Get("stove");

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key adds coal at most once every 0.2 seconds; a fresh press always passes the
        // timer.
        if (!station || nview == null || !nview.IsValid() || hold && Time.time - lastUse < Repeat)
            return false;
        lastUse = Time.time;
        return AddCoal(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Only an item whose drop prefab is named Coal is accepted.
        if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "Coal")
            return false;
        return AddCoal(user);
    }

    private bool AddCoal(Humanoid user)
    {
        // Room is counted in whole coal: with 7.3 fuel, the ceiling is 8 and add is 2.
        int add = Stove.MaxCoal - Mathf.CeilToInt(Coal());
        if (add <= 0)
        {
            user.Message(MessageHud.MessageType.Center, Text.Get("msg_stove_full"));
            return false;
        }
        // With free coal, the stove is filled at once by add RPC calls and no item is taken.
        if (RailFireDoor.FreeCoal)
        {
            for (int i = 0; i < add; i++)
                nview.InvokeRPC("RPC_AddFuel");
            Pieces.CoalAdded?.Create(transform.position, transform.rotation);
            user.Message(MessageHud.MessageType.Center, Text.Get("msg_coal_added_some", ("amount", add), ("fuel", "$item_coal")));
            return true;
        }
        // Otherwise one coal is taken from the user per use, and one RPC_AddFuel call adds it.
        Inventory inventory = user.GetInventory();
        if (!inventory.HaveItem("$item_coal"))
        {
            user.Message(MessageHud.MessageType.Center, Text.Get("msg_no_coal", ("fuel", "$item_coal")));
            return false;
        }
        inventory.RemoveItem("$item_coal", 1);
        nview.InvokeRPC("RPC_AddFuel");
        Pieces.CoalAdded?.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, Text.Get("msg_coal_added", ("fuel", "$item_coal")));
        return true;
    }
}
