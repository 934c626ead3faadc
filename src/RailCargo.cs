using UnityEngine;
namespace Belvodex;
// Stacks of cargo on the flatbed that show how full its container is, checked once a second.
public class RailCargo : MonoBehaviour
{
    // How full the container must be, in percent, for each stack to show.
    public static readonly float[] Stages = [0.01f, 25f, 50f, 75f];
    // The stacks, one for each stage.
    public GameObject[] m_stages = [];
    Container m_container;  // the flatbed box beside the stacks, if this flatbed has one
    float m_next;
    void Awake() => m_container = GetComponent<Container>();
    void Update()
    {
        if (Time.time < m_next || m_container == null || m_container.GetInventory() == null) return;
        m_next = Time.time + 1f;
        var percent = m_container.GetInventory().SlotsUsedPercentage();
        // Extra stacks or stages beyond the shorter of the two arrays are ignored.
        for (var i = 0; i < m_stages.Length && i < Stages.Length; i++)
            if (m_stages[i].activeSelf != (percent >= Stages[i])) m_stages[i].SetActive(percent >= Stages[i]);
    }
}
