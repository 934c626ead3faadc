/*
 * A torch keeps its fuel and last-burn time in the parent network object's ZDO, under keys
 * numbered by m_index, so several torches on one object each keep their own fuel. Every two
 * seconds the owner burns fuel for the network time that has passed, and every client lights or
 * dims the flames from the stored value. A player adds one unit of the fuel item at a time, by
 * interacting or by using the item. The local client checks the cap, takes the item and sends an
 * RPC, and the owner then adds the unit and plays the effects. While Settings.TorchesBurnResin is
 * off, the torch stays lit and takes no fuel.
 */
using UnityEngine;
using System;

namespace Belvodex
{
  public class RailTorch : MonoBehaviour, Hoverable, Interactable
  {
    public int m_index;
    public ItemDrop m_fuelItem;
    public GameObject m_enabled;
    public GameObject m_enabledHigh;
    public GameObject m_enabledLow;

    private ZNetView m_nview;
    private string m_fuelKey;
    private string m_timeKey;
    private string m_rpc;
    private float m_lastUse;
    private float m_nextUpdate;

    private void Start()
    {
      m_nview = GetComponentInParent<ZNetView>();
      // The ZDO keys and the RPC name all come from m_index, so two torches with the same index
      // under one ZNetView would share fuel.
      m_fuelKey = $"bf_torch{m_index}";
      m_timeKey = $"bf_torch{m_index}_time";
      m_rpc = $"bf_torch{m_index}";
      if (m_nview == null || !m_nview.IsValid())
      {
        return;
      }

      m_nview.Register(m_rpc, new Action<long>(OnAddFuel));
      // The -1 default marks a key that was never written, so a stored fuel of 0 is not refilled.
      // Only the owner writes the start fuel.
      if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(m_fuelKey, -1f) < 0f)
      {
        m_nview.GetZDO().Set(m_fuelKey, m_startFuel);
      }
      Show();
    }

    /// <summary>
    /// Reads 0 while the key is absent. It needs m_nview and its ZDO to exist.
    /// </summary>
    private float Fuel => m_nview.GetZDO().GetFloat(m_fuelKey, 0f);

    private void Update()
    {
      if (Time.time < m_nextUpdate || m_nview == null || !m_nview.IsValid())
      {
        return;
      }
      // Throttles the work to at most once every 2 seconds.
      m_nextUpdate = Time.time + 2f;
      ZDO zDO = m_nview.GetZDO();
      if (zDO.IsOwner())
      {
        if (zDO.GetFloat(m_fuelKey, -1f) < 0f)
        {
          zDO.Set(m_fuelKey, m_startFuel);
        }
        long ticks = ZNet.instance.GetTime().Ticks;
        // Ticks are 100 ns, so 1E+07 ticks make one second. On the first run the stored time
        // defaults to now, which gives 0 seconds, and a clock that went backwards is clamped to 0.
        // For example, 5400 s with m_secPerFuel 3600 burns 1.5 fuel.
        double seconds = Math.Max(0.0, (ticks - zDO.GetLong(m_timeKey, ticks)) / 1E+07);
        // The time is stored on every owner update, even with no fuel or with burning off, so a
        // later burn only counts the time since the last update.
        zDO.Set(m_timeKey, ticks);
        float fuel = Fuel;
        if (fuel > 0f && Settings.TorchesBurnResin)
        {
          zDO.Set(m_fuelKey, Mathf.Max(0f, fuel - (float)(seconds / m_secPerFuel)));
        }
      }
      Show();
    }

    private void Show()
    {
      // Lit when burning is off or fuel remains. The low object is always hidden.
      bool flag = !Settings.TorchesBurnResin || Fuel > 0f;
      if (m_enabled != null && m_enabled.activeSelf != flag)
      {
        m_enabled.SetActive(flag);
      }
      if (m_enabledHigh != null && m_enabledHigh.activeSelf != flag)
      {
        m_enabledHigh.SetActive(flag);
      }
      if (m_enabledLow != null && m_enabledLow.activeSelf)
      {
        m_enabledLow.SetActive(false);
      }
    }

    private void OnAddFuel(long sender)
    {
      if (!m_nview.IsOwner())
      {
        return;
      }
      float num = Fuel;
      // Rounding up refuses any fraction above the last whole unit. For example, 3.2 rounds to 4,
      // which is at least 4 and is refused, while 2.5 rounds to 3 and becomes 3.5.
      if (Mathf.CeilToInt(num) >= m_maxFuel)
      {
        return;
      }
      m_nview.GetZDO().Set(m_fuelKey, Mathf.Clamp(num + 1f, 0f, m_maxFuel));
      m_fuelAddedEffects.Create(transform.position, transform.rotation);
      Show();
    }

    public string GetHoverText()
    {
      if (m_nview == null || !m_nview.IsValid() || m_fuelItem == null)
      {
        return "";
      }
      if (!Settings.TorchesBurnResin)
      {
        return Localization.instance.Localize(m_name);
      }
      return Localization.instance.Localize($"{m_name}\n( $piece_fire_fuel {Mathf.Ceil(Fuel)}/{(int)m_maxFuel} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use {m_fuelItem.m_itemData.m_shared.m_name}\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_useitem");
    }

    public string GetHoverName()
    {
      return m_name;
    }

    public float GetHoverOffset()
    {
      return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // While held, a repeat interval of 0 or less never acts; otherwise the torch acts at most
      // once per interval. m_lastUse is set even when a later check refuses.
      if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUse < m_holdRepeatInterval))
      {
        return false;
      }
      m_lastUse = Time.time;
      if (!Settings.TorchesBurnResin || m_nview == null || !m_nview.IsValid() || m_fuelItem == null)
      {
        return false;
      }
      string resin = m_fuelItem.m_itemData.m_shared.m_name;
      Inventory inventory = user.GetInventory();
      if (inventory == null || !inventory.HaveItem(resin, true))
      {
        user.Message(MessageHud.MessageType.Center, "$msg_outof " + resin, 0, null);
        return false;
      }
      // The item is removed only after Add's cap check passes.
      return Add(user, () => inventory.RemoveItem(resin, 1, -1, true));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      if (!Settings.TorchesBurnResin || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || m_nview == null || !m_nview.IsValid())
      {
        return false;
      }
      // Returns true whenever the item matches, whether or not Add took it.
      Add(user, () => user.GetInventory().RemoveItem(item, 1));
      return true;
    }

    // the add is done or refused from the state this client has, and announced to the owner
    // with an RPC; the refusals are messages.
    private bool Add(Humanoid user, Action take)
    {
      // OnAddFuel repeats the cap check on the owner with the owner's fuel.
      string fuel = m_fuelItem.m_itemData.m_shared.m_name;
      if (Mathf.CeilToInt(Fuel) >= m_maxFuel)
      {
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", fuel), 0, null);
        return false;
      }
      user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", fuel), 0, null);
      take();
      m_nview.InvokeRPC(m_rpc);
      return true;
    }

    public string m_name = "$piece_groundtorchwood";
    public float m_startFuel = 2f;
    public float m_maxFuel = 4f;
    /// <summary>
    /// 3600 seconds per unit, so the start fuel of 2 lasts two hours and the maximum of 4 lasts
    /// four.
    /// </summary>
    public float m_secPerFuel = 3600f;
    public float m_holdRepeatInterval = 0.2f;
    public EffectList m_fuelAddedEffects = new EffectList();
  }
}
