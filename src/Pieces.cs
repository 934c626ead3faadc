using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Belvodex;

// Builds every piece of the railway from the game's own prefabs and materials, and puts them
// on the hammer
public static class Pieces
{
    // What a piece is made from, and what it costs before the settings
    public class Spec
    {
        public string prefab, model;
        public int wood, stone, chains;
    }

    public static IEnumerable<GameObject> All => Enumerable.Empty<GameObject>();

    public static IEnumerable<Spec> Specs => Enumerable.Empty<Spec>();

    // Whether the hammer shows the pieces now
    public static bool OnHammer => false;

    public static Material MovingWood => null;

    public static GameObject SmokePuff => null;

    public static GameObject ConnectionLine => null;

    public static EffectList CoalAdded => null;

    // The width of the cafe sign's text for each metre of its height
    public static float CafeShape => 0f;

    // Builds the pieces once, false while the game's parts they are made from are missing
    public static bool Ensure(List<GameObject> scenePrefabs) => false;

    public static void AddToHammer(ObjectDB db)
    {
    }

    public static void Unload()
    {
    }

    // Puts the pieces on the hammer again, with the prices and switches of now
    public static void Show()
    {
    }

    public static void Prices()
    {
    }

    public static void ShowGlow()
    {
    }

    public static bool Ours(GameObject piece) => false;

    public static Spec SpecOf(string prefab) => null;

    // Reads a cost such as "Wood 20, Tar 20"
    public static bool ParseCost(string cost, out Piece.Requirement[] requirements)
    {
        requirements = new Piece.Requirement[0];
        return false;
    }

    // What a piece costs now, null for a piece of someone else
    public static Piece.Requirement[] PriceNow(string prefab) => null;

    public static bool Priced(string prefab) => false;

    // Takes out of a copy what makes it work, so only its look is left; gives how many parts went
    public static int Strip(GameObject copy) => 0;

    public static Material TorchMaterial(Material material) => material;

    public static Material Moveable(Material material) => material;

    // Sets a board's text as it is and sizes it to fit
    public static void Fit(TextMeshProUGUI board, string text)
    {
    }

    // A dish of an item, to stand on a table
    public static GameObject Dish(GameObject item, int layer, float size, out MeshRenderer[] used)
    {
        used = new MeshRenderer[0];
        return null;
    }
}
