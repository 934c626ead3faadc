using System;
using UnityEngine;

namespace Belvodex;

// A lamp spot in workshop modes: a lamp that burns takes its fuel from the
// player and burns it down over time, and the spot can be switched to another
// lamp kind. A lantern burns nothing, so it keeps no fuel.
//
public class RailTorch : MonoBehaviour, Hoverable, Interactable
{
    public int m_index;
    public GameObject[] m_copies;
    public GameObject[] m_fires;
    public GameObject[] m_firesHigh;  // the lit flame, high detail (close up)
    public GameObject[] m_firesLow;   // ...and low detail (far away)
    public float m_holdRepeatInterval = 0.2f;

    private ZNetView m_nview;
    private string m_fuelKey;
    private string m_timeKey;
    private string m_rpc;
    private float m_lastUse;
    private float m_nextUpdate;
    private float m_nextShow;

    private string m_lightRpc;
    private BoxCollider m_box;  // the interact collider - held off when the lamp is a lantern

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        // Keys carry the spot index so each spot on the piece keeps its own fuel, clock and RPC.
        m_fuelKey = $"bf_torch{m_index}";
        m_timeKey = $"bf_torch{m_index}_time";
        m_rpc = $"bf_torch{m_index}";
        m_lightRpc = Lights.Key(m_index);
        m_box = GetComponent<BoxCollider>();
        // Without a valid net view no RPC is registered and nothing is shown; Update skips such a
        // spot too.
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_nview.Register(m_rpc, new Action<long>(OnAddFuel));
        m_nview.Register<int>(m_lightRpc, new Action<long, int>(OnSetLight));
        // a workshop lamp is lit from the start
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(m_fuelKey, -1f) < 0f)
            m_nview.GetZDO().Set(m_fuelKey, StartFuel(Kind));
        Show();
    }

    private float Fuel => m_nview.GetZDO().GetFloat(m_fuelKey, 0f);
    private Fireplace Fire => Lights.FireOf(Kind);
    private bool Burns => Lights.Burns(Kind);

    // what this spot holds - written through the piece's own ZDO, so the
    // sync carries it to every client
    public int Kind => m_nview != null && m_nview.IsValid() ? Lights.Kind(m_nview.GetZDO(), m_index) : 0;

    // Ask the owner to put another lamp here - a RPC, so it reaches the zdo owner
    // whoever interacted.
    public void SetLight(int kind)
    {
        m_nview.InvokeRPC(m_lightRpc, kind);
    }

    // the lamp's switch - runs on whoever owns the piece
    private void OnSetLight(long sender, int kind)
    {
        // Only the owner writes the ZDO. Unknown kinds are dropped so Kind never reads one.
        if (!m_nview.IsOwner() || !Lights.Valid(kind))
            return;
        var zdo = m_nview.GetZDO();
        int oldKind = Lights.Kind(zdo, m_index);
        zdo.Set(m_lightRpc, kind);
        // New fuel only on a real change to a burning kind; picking the same kind again keeps its
        // fuel. The clock restarts so time spent as another kind is not burned off the new lamp.
        if (Lights.Burns(kind) && oldKind != kind)
        {
            zdo.Set(m_fuelKey, StartFuel(kind));
            zdo.Set(m_timeKey, ZNet.instance.GetTime().Ticks);
        }
        RailPlugin.Log.LogInfo($"rail workshop: spot {m_index} of {m_nview.GetZDO().m_uid} goes from {oldKind} to {kind}");
        Show();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        // Every client redraws twice a second from the synced ZDO, not just the owner.
        if (Time.time >= m_nextShow)
        {
            m_nextShow = Time.time + 0.5f;
            Show();
        }

        if (Time.time < m_nextUpdate)
            return;
        // Burn-down runs only every 2 s, on the owner.
        m_nextUpdate = Time.time + 2f;

        var zdo = m_nview.GetZDO();
        if (zdo.IsOwner())
        {
            // -1 marks fuel never written, as in Start.
            if (zdo.GetFloat(m_fuelKey, -1f) < 0f)
                zdo.Set(m_fuelKey, StartFuel(Kind));
            long now = ZNet.instance.GetTime().Ticks;
            // Ticks are 100 ns, so 20,000,000 ticks is 2 s. With no stored time the gap is 0, and
            // a clock that went back gives 0, not a negative burn.
            double seconds = Math.Max(0d, (now - zdo.GetLong(m_timeKey, now)) / 1e7);
            // The clock moves on even when nothing burns, so switching burning on later does not
            // charge for the time it was off.
            zdo.Set(m_timeKey, now);
            float fuel = Fuel;
            // Each second costs 1/m_secPerFuel; e.g. 2 s with m_secPerFuel 5000 burns 0.0004. Fuel
            // stops at 0.
            if (fuel > 0f && Settings.TorchesBurnResin && Burns)
                zdo.Set(m_fuelKey, Mathf.Max(0f, fuel - (float)(seconds / Fire.m_secPerFuel)));
        }
        Show();
    }

    // the fuel a lamp of this kind is lit with
    private static float StartFuel(int kind)
    {
        var fire = Lights.FireOf(kind);
        return fire != null ? fire.m_startFuel : 0f;
    }

    // the lamp in the hand, and the flame it gives, right or off
    private void Show()
    {
        int kind = Kind;
        if (m_copies == null)
            return;
        for (int k = 0; k < m_copies.Length; k++)
        {
            var copy = m_copies[k];
            // SetActive only on a real change, since this runs every half second.
            if (copy != null && copy.activeSelf != (k == kind))
                copy.SetActive(k == kind);
        }
        // a lantern has no handle to take - the same collider as torches, off so
        // touching it does nothing
        if (m_box != null && m_box.enabled != (kind != 1))
            m_box.enabled = kind != 1;
        // Kinds that burn nothing, or have no flame entry, leave the flames as they are.
        if (!Lights.Burns(kind) || kind >= m_fires.Length)
            return;
        // With burning off, a burning lamp is always lit, whatever its fuel.
        bool burning = !Settings.TorchesBurnResin || Fuel > 0f;
        var fire = m_fires[kind];
        if (fire != null && fire.activeSelf != burning)
            fire.SetActive(burning);
        var high = m_firesHigh[kind];
        if (high != null && high.activeSelf != burning)
            high.SetActive(burning);
        var low = m_firesLow[kind];
        // The low-detail flame is always kept off.
        if (low != null && low.activeSelf)
            low.SetActive(false);
    }

    // runs on the one who owns the piece - adds one unit of fuel
    private void OnAddFuel(long sender)
    {
        if (!m_nview.IsOwner())
            return;
        var fire = Fire;
        if (!Burns)
            return;
        float fuel = Fuel;
        // A part unit counts as whole: 9.2 fuel with m_maxFuel 10 ceils to 10 and takes no more.
        if (Mathf.CeilToInt(fuel) >= fire.m_maxFuel)
            return;
        m_nview.GetZDO().Set(m_fuelKey, Mathf.Clamp(fuel + 1f, 0f, fire.m_maxFuel));
        fire.m_fuelAddedEffects.Create(transform.position, transform.rotation);
        Show();
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid())
            return "";
        int kind = Kind;
        if (kind == 1)  // a lantern has no fuel - it hangs there burning
            return "";
        if (!Burns)  // a lamp that burns nothing wants no fuel
            return Lights.Name(kind);
        var fire = Fire;
        // the fuel is named through the fireplace's own fuel item
        return Settings.TorchesBurnResin
            ? Localization.instance.Localize(fire.m_name + "\n" +
              "( $piece_fire_fuel " + Mathf.Ceil(Fuel) + "/" + (int)fire.m_maxFuel + " )\n" +
              "[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + fire.m_fuelItem.m_itemData.m_shared.m_name + "\n" +
              "[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_useitem")
            : Localization.instance.Localize(fire.m_name);
    }

    public string GetHoverName()
    {
        return Burns ? Fire.m_name : Lights.Name(Kind);
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            // A held key refuels at most once per interval; 0 or less turns holding off.
            if (m_holdRepeatInterval <= 0f || Time.time - m_lastUse < m_holdRepeatInterval)
                return false;
        }
        m_lastUse = Time.time;
        if (!Settings.TorchesBurnResin || m_nview == null || !m_nview.IsValid() || !Burns)
            return false;
        string fuel = Fire.m_fuelItem.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        if (inventory == null || !inventory.HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        // The item is removed here, before the owner has added the fuel.
        return Add(user, () => inventory.RemoveItem(fuel, 1));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // an item used on the lamp is taken as fuel when it is the lamp's fuel
        if (!Settings.TorchesBurnResin || m_nview == null || !m_nview.IsValid() || !Burns ||
            item.m_shared.m_name != Fire.m_fuelItem.m_itemData.m_shared.m_name)
            return false;
        Add(user, () => user.GetInventory().RemoveItem(item, 1));
        return true;
    }

    // the fuel's worth, taken by the caller once it is known the lamp will take it
    private bool Add(Humanoid user, Action take)
    {
        var fire = Fire;
        string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
        // Same ceil rule as OnAddFuel, so no item is taken for fuel the owner would refuse.
        if (Mathf.CeilToInt(Fuel) >= fire.m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_cantaddmore", fuel));
            return false;
        }
        user.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$msg_fireadding", fuel));
        take();
        m_nview.InvokeRPC(m_rpc);
        return true;
    }
}
