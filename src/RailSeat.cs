using UnityEngine;

namespace Belvodex;

/// <summary>The driver's seat of a locomotive: who sits there drives it.</summary>
public class RailSeat : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    /// <summary>Where the driver sits.</summary>
    public Transform m_attach;

    ZNetView m_nview;
    int m_lastPush;
    int m_lastTurn;
    float m_nextTakeOver;
    float m_nextOwn;

    const float TakeOverEvery = 1f;
    const float OwnEvery = 0.5f;
    // How far a move key must be pressed to count
    const float Press = 0.3f;

    ZNetView View => m_nview != null ? m_nview : m_nview = GetComponentInParent<ZNetView>();

    /// <summary>The locomotive the seat is on.</summary>
    public ZDOID Loco => IsValid() ? View.GetZDO().m_uid : ZDOID.None;

    /// <summary>The prompt to sit down.</summary>
    public string GetHoverText() => Text.Get("action_sit");
    /// <summary>The seat's name.</summary>
    public string GetHoverName() => Text.Get("seat");
    /// <summary>The hover text is drawn at the seat itself.</summary>
    public float GetHoverOffset() => 0f;

    /// <summary>Sits the player down, and asks to drive when nobody does.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held repeats are ignored, so one press sits once
        if (user is not Player player || hold || !IsValid() || player.IsAttached()) return false;
        if (!RailPlugin.InSync)
        {
            Network.TellWaiting(player);
            return true;
        }
        ZDO loco = View.GetZDO();
        long session = ZDOMan.GetSessionID();
        // Whoever sits here first drives
        if (loco.GetLong("bf_driver", 0L) == 0L)
            Network.ToOwner(loco.m_uid, "bf_drive", loco.m_uid, session, true, 0);
        m_nextTakeOver = Time.time + TakeOverEvery;
        // A new driver starts with the speed lever in the middle and the switch as it stands
        Train.Controls[loco.m_uid] = (0f, loco.GetInt("bf_switch", 0));
        player.AttachStart(m_attach, null, false, false, true, "attach_chair", new Vector3(0f, 0.5f, 0f));
        player.StartDoodadControl(this);
        Follow.StartRide(loco.m_uid);
        RailPlugin.Log.LogInfo($"rail: {player.GetPlayerName()} sits in the seat of {loco.m_uid}");
        return true;
    }

    /// <summary>Items do nothing on the seat.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Gets the player up and gives up the controls, unless the use key blows the whistle.</summary>
    public void OnUseStop(Player player)
    {
        // The use key aimed at the whistle lever blows it, and the driver stays
        if ((ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) && WhistleLever.UseFromSeat(player))
        {
            player.StartDoodadControl(this);
            return;
        }
        if (IsValid())
        {
            ZDO loco = View.GetZDO();
            long session = ZDOMan.GetSessionID();
            // The driver getting up gives up the controls
            if (loco.GetLong("bf_driver", 0L) == session)
            {
                Train.Controls.Remove(loco.m_uid);
                Network.ToOwner(loco.m_uid, "bf_drive", loco.m_uid, session, false, 0);
            }
            RailPlugin.Log.LogInfo($"rail: {player.GetPlayerName()} gets up from the seat of {loco.m_uid}");
        }
        Follow.StartRide(ZDOID.None);
        if (player.IsAttached()) player.AttachStop();
    }

    /// <summary>Turns the driver's move keys into the speed lever and the switch, and takes the train to move it.</summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (!IsValid()) return;
        ZDO loco = View.GetZDO();
        ZDOID id = loco.m_uid;
        long session = ZDOMan.GetSessionID();

        long driver = loco.GetLong("bf_driver", 0L);
        // While nobody drives, the one seated asks at most once a second
        if (driver == 0L && Time.time >= m_nextTakeOver)
        {
            m_nextTakeOver = Time.time + TakeOverEvery;
            Network.ToOwner(id, "bf_drive", id, session, true, 0);
        }
        if (driver != session) return;

        // The driver moves the train, so it asks for it, at most every 0.5 s
        if (!loco.IsOwner() && Time.time >= m_nextOwn)
        {
            m_nextOwn = Time.time + OwnEvery;
            loco.SetOwner(session);
        }

        // Forward and back step the speed lever, sideways the switch, once for each press
        int push = moveDir.z > Press ? 1 : moveDir.z < -Press ? -1 : 0;
        int turn = moveDir.x > Press ? 1 : moveDir.x < -Press ? -1 : 0;
        if (!Train.Controls.TryGetValue(id, out var controls))
            controls = (0f, loco.GetInt("bf_switch", 0));
        int gear = Mathf.RoundToInt(controls.Item1), side = controls.Item2;
        if (push != 0 && push != m_lastPush) gear = Mathf.Clamp(gear + push, -1, 1);
        if (turn != 0 && turn != m_lastTurn) side = Mathf.Clamp(side + turn, -1, 1);
        m_lastPush = push;
        m_lastTurn = turn;
        Train.Controls[id] = (gear, side);
    }

    /// <summary>The seat is what the player controls.</summary>
    public Component GetControlledComponent() => this;

    /// <summary>Where the seat is.</summary>
    public Vector3 GetPosition() => transform.position;

    /// <summary>Whether the seat and its locomotive are still loaded.</summary>
    public bool IsValid() => this != null && View != null && View.IsValid();
}
