using UnityEngine;

namespace Belvodex;

// Lives on Network.Session and drives what the railway does every frame
public class Simulation : MonoBehaviour
{
    // Whether another machine steps the trains, and this game only draws them
    public static bool Remote { get; private set; }
}
