using UnityEngine;

namespace Belvodex;

/// <summary>The storage of a wagon is as large as WagonColumns by WagonRows. A wagon that holds items in
/// the columns or rows a smaller size takes away keeps them, and shows them until they are empty
/// the next time the size is set.</summary>
public static class WagonSize
{
    /// <summary>Gives the wagon prefabs and the wagons there are the size the settings say.</summary>
    public static void Apply()
    {
        int columns = Settings.WagonColumns, rows = Settings.WagonRows;

        // The prefabs, so every wagon built from now on has the size
        foreach (GameObject prefab in Pieces.All)
        {
            Container box = prefab != null && IsWagon(prefab) ? prefab.GetComponent<Container>() : null;
            if (box == null) continue;
            box.m_width = columns;
            box.m_height = rows;
        }

        // And the wagons there are, each no smaller than what it holds
        int resized = 0;
        foreach (RailBody body in Object.FindObjectsOfType<RailBody>())
        {
            Container box = IsWagon(body.gameObject) ? body.GetComponent<Container>() : null;
            Inventory inventory = box != null ? box.GetInventory() : null;
            if (inventory == null) continue;

            int width = columns, height = rows;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                width = Mathf.Max(width, item.m_gridPos.x + 1);
                height = Mathf.Max(height, item.m_gridPos.y + 1);
            }
            if (inventory.m_width == width && inventory.m_height == height) continue;
            box.m_width = inventory.m_width = width;
            box.m_height = inventory.m_height = height;
            resized++;
        }
        if (resized > 0) RailPlugin.Log.LogInfo($"rail wagons: {resized} wagons resized to hold {columns} by {rows}, or what they still hold");
    }

    // Every wagon kind, not the locomotive or the handcart
    private static bool IsWagon(GameObject body) => Utils.GetPrefabName(body).StartsWith("bf_wagon");
}
