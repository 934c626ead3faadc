using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>A station on the track, or a station sign beside it, where trains are sent to stop.</summary>
public class Station : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    /// <summary>The prefab hash of the station.</summary>
    public static readonly int Hash = "bf_station".GetStableHashCode();
    /// <summary>The prefab hash of the station sign.</summary>
    public static readonly int SignHash = "bf_station_sign".GetStableHashCode();

    /// <summary>Set on a station whose own legs hold it up.</summary>
    public const string Bare = "bf_bare";

    private const string NameRpc = "bf_station_name";
    // A station stands on its rail; a sign stands beside it, its stop on the nearest line this close
    private const float OnRail = 0.5f;
    private const float SignReach = 5f;
    // Two stops nearer than a deck's length crowd each other
    private const float Apart = 8f;
    // How far a console looks for the sign it calls to
    private const float ConsoleReach = 16f;

    /// <summary>A sign rather than a station.</summary>
    public bool m_sign;

    private ZNetView m_nview;
    private static readonly System.Random random = new System.Random();

    /// <summary>Stations and signs.</summary>
    public static IEnumerable<ZDO> All() => Scan.Stations.Where(z => z.IsValid());

    /// <summary>Whether it is a station sign rather than a station.</summary>
    public static bool IsSign(ZDO station) => station.GetPrefab() == SignHash;

    /// <summary>Where a train sent there stops.</summary>
    public static bool StopPoint(ZDO station, out Vector3 point)
    {
        point = default;
        if (!StopOf(station, out var line, out var s)) return false;
        line.At(s, out point, out _);
        return true;
    }

    /// <summary>The line and the place along it where a train sent there stops.</summary>
    public static bool StopOf(ZDO station, out Line line, out float s)
        => IsSign(station) ? FindStop(station.GetPosition(), out line, out s) : Graph.Nearest(station.GetPosition(), OnRail, out line, out s);

    /// <summary>The stop a station placed at a point would have.</summary>
    public static bool FindStop(Vector3 point, out Line line, out float s) => Graph.Nearest(point, SignReach, out line, out s);

    /// <summary>Whether another station stands too near.</summary>
    public static bool Crowded(Vector3 point)
    {
        foreach (var zdo in All())
        {
            // A sign's stop is looked up only when it could be near
            var at = zdo.GetPosition();
            if (IsSign(zdo) && (at - point).sqrMagnitude < (Apart + SignReach) * (Apart + SignReach) && StopPoint(zdo, out var stop)) at = stop;
            if ((at - point).sqrMagnitude < Apart * Apart) return true;
        }
        return false;
    }

    /// <summary>The nearest station sign within a console's reach of a point, null when there is none.</summary>
    public static ZDO NearestSign(Vector3 point)
        => All().Where(z => IsSign(z) && (z.GetPosition() - point).sqrMagnitude < ConsoleReach * ConsoleReach)
            .OrderBy(z => (z.GetPosition() - point).sqrMagnitude).FirstOrDefault();

    /// <summary>Gives a station its own id, "bf_sid".</summary>
    public static void GiveId(ZDO station)
    {
        var taken = new HashSet<long>(All().Select(z => z.GetLong("bf_sid", 0)));
        var bytes = new byte[8];
        long id;
        do { random.NextBytes(bytes); id = System.BitConverter.ToInt64(bytes, 0) & long.MaxValue; }
        while (id == 0 || taken.Contains(id));
        station.Set("bf_sid", id);
    }

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>(NameRpc, OnName);
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong("bf_sid", 0) == 0) GiveId(zdo);
        // Poles placed with the station stand in for the legs of its model
        var legs = transform.Find("legs");
        if (legs != null && zdo.GetBool(Bare)) legs.gameObject.SetActive(false);
    }

    // Only the owner writes the name, cleaned again as any sender can send anything
    private void OnName(long sender, string text)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("bf_name", TrainName.Clean(text));
    }

    // TextReceiver
    /// <summary>The station's name, empty when it has none.</summary>
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("bf_name", "") : "";
    /// <summary>Sends a new name to the station's owner, cleaned.</summary>
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(NameRpc, TrainName.Clean(text)); }

    // Hoverable
    /// <summary>The station's name and how to set it.</summary>
    public string GetHoverText()
    {
        var name = GetText();
        return (string.IsNullOrEmpty(name) ? Text.Get("hover_station_unnamed") : Text.Get("hover_station", ("name", name))) + "\n" + Text.Get("action_set_name");
    }

    /// <summary>The piece's name, station or sign.</summary>
    public string GetHoverName() => Text.Get(m_sign ? "piece_station_sign" : "piece_station");
    /// <summary>The hover text is drawn at the station itself.</summary>
    public float GetHoverOffset() => 0;

    /// <summary>Asks the player for the station's name.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt) return false;
        TextInput.instance.RequestText(this, Text.Get("input_station_name"), TrainName.MaxLength);
        return true;
    }

    /// <summary>Items do nothing on a station.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
