using UnityEngine;

namespace Belvodex;

/// <summary>Marks the root of a locomotive, wagon or handcart, the object that holds its Rigidbody,
/// ZNetView and Container, so whatever is found on a train can find its vehicle.</summary>
public class RailBody : MonoBehaviour
{
}
