/*
 * Swaps the moving wood material on a train's model for a variant chosen by the wood and paint
 * numbers kept on its network object. When both numbers are zero, the saved materials go back on.
 * Start registers the view with Looks. Update polls the numbers twice a second and rebuilds the
 * look only when one of them changed. Renderers are kept in m_plain with their first material
 * arrays, so every swap is made from the plain arrays and never from an earlier variant.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>The wood and the paint of a train, on its model.</summary>
///
/// <remarks>Only the renderers that wear the moving wood are changed. Their own materials are kept,
/// so the plain look can come back when neither wood nor paint is set.</remarks>
public class TrainLook : MonoBehaviour
{
  private ZNetView m_nview;
  private readonly Dictionary<Renderer, Material[]> m_plain = new Dictionary<Renderer, Material[]>();
  private float m_next;
  private int m_wood;
  private int m_paint;

  private void Start()
  {
    this.m_nview = this.GetComponent<ZNetView>();
    if (this.m_nview != null && this.m_nview.IsValid())
      Looks.Register(this.m_nview);
  }

  private void Update()
  {
    if (Time.time < this.m_next || this.m_nview == null || !this.m_nview.IsValid())
      return;
    // Polls every half second rather than every frame.
    this.m_next = Time.time + 0.5f;
    ZDO zdo = this.m_nview.GetZDO();
    int wood = Looks.Of(zdo, "wood");
    int paint = Looks.Of(zdo, "paint");
    if (wood == this.m_wood && paint == this.m_paint)
      return;
    this.m_wood = wood;
    this.m_paint = paint;
    // A null look means both numbers are zero, so each kept renderer gets its plain array back.
    Material look = wood == 0 && paint == 0 ? null : Looks.Variant(wood, paint);
    foreach (Renderer renderer in this.GetComponentsInChildren<Renderer>(true))
    {
      Material[] plain;
      // A renderer is stored only the first time it is seen wearing the moving wood. One without
      // it is skipped now and read again on the next change, since it is never stored.
      if (!this.m_plain.TryGetValue(renderer, out plain))
      {
        plain = renderer.sharedMaterials;
        if (!plain.Contains(Pieces.MovingWood))
          continue;
        this.m_plain[renderer] = plain;
      }
      // The moving wood slots are replaced in a copy of the plain array, so the other slots keep
      // their own materials and the plain array stays untouched.
      renderer.sharedMaterials = look == null ? plain : plain.Select(m => m == Pieces.MovingWood ? look : m).ToArray();
    }
    RailPlugin.Log.LogInfo(string.Format("rail look: {0} {1} shows {2} with paint {3} on {4} parts", Utils.GetPrefabName(this.gameObject), zdo.m_uid, Looks.Woods[wood].Name, Looks.Paints[paint].Name, this.m_plain.Count));
  }
}
