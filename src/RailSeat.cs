using UnityEngine;

namespace Belvodex;

// The driver's seat of a locomotive: who sits there drives it
public class RailSeat : MonoBehaviour, IDoodadController
{
    public Transform m_attach;

    // The locomotive the seat is on
    public ZDOID Loco => ZDOID.None;

    public void OnUseStop(Player player)
    {
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
    }

    public Component GetControlledComponent() => this;

    public Vector3 GetPosition() => transform.position;

    public bool IsValid() => false;
}
