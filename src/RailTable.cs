/*
 * Gives a container a twelve-slot grid whose items appear as small dishes on the table top, and
 * refuses items that are not consumables. Update, at most twice a second, maps each item's grid
 * position to a slot and compares prefab names with those last shown. For each changed slot it
 * destroys the old dish and serves the new one at the place Spot gives. A static set of table
 * inventories lets the two MoveItemToThis patches tell tables from other inventories; a table
 * joins it once its inventory is found and leaves on destroy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    /// <summary>A table that takes only food and lays each dish out on its top.</summary>
    public class RailTable : MonoBehaviour
    {
        public const int Width = 4;
        public const int Height = 3;

        private static readonly HashSet<Inventory> tables = new HashSet<Inventory>();

        /// <summary>
        /// Indexed by slot number, y * Width + x. Slots 0 to 3 and 8 to 11 run along two edges, and
        /// slots 4 to 7 sit at the two sides.
        /// </summary>
        private static readonly (float X, float Z)[] Spots =
        {
            (-0.43f, -0.5f), (-0.145f, -0.5f), (0.145f, -0.5f), (0.43f, -0.5f),
            (-0.46f, -0.15f), (0.46f, -0.15f),
            (-0.46f, 0.15f), (0.46f, 0.15f),
            (-0.43f, 0.5f), (-0.145f, 0.5f), (0.145f, 0.5f), (0.43f, 0.5f),
        };

        private Inventory m_inventory;
        private float m_next;
        /// <summary>
        /// The prefab name drawn in each slot, or null when empty; m_dishes holds the object drawn
        /// for it.
        /// </summary>
        private readonly string[] m_shown = new string[Width * Height];
        private readonly GameObject[] m_dishes = new GameObject[Width * Height];

        private void Update()
        {
            // Polls every half second rather than each frame.
            if (Time.time < m_next)
                return;
            m_next = Time.time + 0.5f;

            if (m_inventory == null)
            {
                Container container = GetComponent<Container>();
                m_inventory = container != null ? container.GetInventory() : null;
                if (m_inventory == null)
                    return;
                tables.Add(m_inventory);
            }

            string[] now = new string[m_shown.Length];
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                // The index is row-major, so grid (2,1) gives 1 * 4 + 2 = 6. A position outside
                // the grid, or an item without a drop prefab, leaves the slot empty.
                int slot = item.m_gridPos.y * Width + item.m_gridPos.x;
                if (slot >= 0 && slot < now.Length && item.m_dropPrefab != null)
                    now[slot] = item.m_dropPrefab.name;
            }

            for (int slot = 0; slot < now.Length; slot++)
            {
                if (now[slot] == m_shown[slot])
                    continue;
                m_shown[slot] = now[slot];
                if (m_dishes[slot] != null)
                {
                    Destroy(m_dishes[slot]);
                    m_dishes[slot] = null;
                }
                // A name with no prefab in the object database leaves no dish, but it is still
                // stored as shown, so it is not looked up again until it changes.
                GameObject prefab = now[slot] != null && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(now[slot])
                    : null;
                if (prefab != null)
                    m_dishes[slot] = Serve(prefab, slot, out _);
            }
        }

        public static Vector3 Spot(int slot, out float size, out float turn)
        {
            // Seeded by slot, so each slot gets the same size, offset and turn every time. Size
            // falls between 0.16 and 0.26, each axis moves up to 0.02 either way, and the order of
            // the draws fixes which value each gets.
            System.Random random = new System.Random(20260930 + slot);
            size = 0.16f + (float)random.NextDouble() * 0.1f;
            float z = Spots[slot].Z + ((float)random.NextDouble() * 2f - 1f) * 0.02f;
            float x = Spots[slot].X + ((float)random.NextDouble() * 2f - 1f) * 0.02f;
            turn = (float)random.NextDouble() * 360f;
            return new Vector3(x, 0f, z);
        }

        public GameObject Serve(GameObject item, int slot, out MeshRenderer[] used)
        {
            Vector3 at = Spot(slot, out float size, out float turn);
            GameObject dish = Pieces.Dish(item, gameObject.layer, size, out used);
            if (dish == null)
                return null;
            dish.transform.SetParent(transform, false);
            dish.transform.localPosition = at;
            dish.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
            return dish;
        }

        private void OnDestroy()
        {
            if (m_inventory != null)
                tables.Remove(m_inventory);
        }

        private static bool Takes(Inventory inventory, ItemDrop.ItemData item)
        {
            // Null items and items not headed for a table pass. Otherwise only consumables are let
            // in, and the local player is told why.
            if (item == null || !tables.Contains(inventory)
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Text.Get("msg_only_food"), 0, null, false);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static class FoodOnly
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
            {
                return RailTable.Takes(__instance, item);
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        private static class FoodOnlyToSlot
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (RailTable.Takes(__instance, item))
                    return true;
                // This overload returns a bool, so a refusal must set __result to false as well as
                // skip the original.
                __result = false;
                return false;
            }
        }
    }
}
