using UnityEngine;

namespace Belvodex;

// Marks the root of a locomotive, wagon or handcart, the object that holds its Rigidbody,
// ZNetView and Container, so whatever is found on a train can find its vehicle
public class RailBody : MonoBehaviour
{
}
