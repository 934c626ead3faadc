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
    if ((Object)this.m_nview != (Object)null && this.m_nview.IsValid())
      Looks.Register(this.m_nview);
  }

  private void Update()
  {
    if ((double)Time.time < (double)this.m_next || (Object)this.m_nview == (Object)null || !this.m_nview.IsValid())
      return;
    // Polls every half second rather than every frame.
    this.m_next = Time.time + 0.5f;
    ZDO zdo = this.m_nview.GetZDO();
    int num1 = Looks.Of(zdo, "wood");
    int num2 = Looks.Of(zdo, "paint");
    if (num1 == this.m_wood && num2 == this.m_paint)
      return;
    this.m_wood = num1;
    this.m_paint = num2;
    // A null look means both numbers are zero, so each kept renderer gets its plain array back.
    Material look = num1 == 0 && num2 == 0 ? (Material) null : Looks.Variant(num1, num2);
    foreach (Renderer componentsInChild in this.GetComponentsInChildren<Renderer>(true))
    {
      Material[] materialArray;
      // A renderer is stored only the first time it is seen wearing the moving wood. One without
      // it is skipped now and read again on the next change, since it is never stored.
      if (!this.m_plain.TryGetValue(componentsInChild, out materialArray))
      {
        materialArray = componentsInChild.sharedMaterials;
        if (!materialArray.Contains(Pieces.MovingWood))
          continue;
        this.m_plain[componentsInChild] = materialArray;
      }
      // The moving wood slots are replaced in a copy of the plain array, so the other slots keep
      // their own materials and the plain array stays untouched.
      componentsInChild.sharedMaterials = look == (Object) null ? materialArray : materialArray.Select<Material, Material>((System.Func<Material, Material>) (m => m == (Object) Pieces.MovingWood ? look : m)).ToArray<Material>();
    }
    RailPlugin.Log.LogInfo((object) string.Format("rail look: {0} {1} shows {2} with paint {3} on {4} parts", (object) Utils.GetPrefabName(this.gameObject), (object) zdo.m_uid, (object) Looks.Woods[num1].Item1, (object) Looks.Paints[num2].Item1, (object) this.m_plain.Count));
  }
}
