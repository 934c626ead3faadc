using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// A station on the track, or a station sign beside it, where trains are sent to stop
public class Station : MonoBehaviour
{
    public static readonly int Hash = "bf_station".GetStableHashCode();
    public static readonly int SignHash = "bf_station_sign".GetStableHashCode();

    // Set on a station whose own legs hold it up
    public const string Bare = "bf_bare";

    // A sign rather than a station
    public bool m_sign;

    // Stations and signs
    public static IEnumerable<ZDO> All() => Enumerable.Empty<ZDO>();

    public static bool IsSign(ZDO station) => false;

    // Where a train sent there stops
    public static bool StopPoint(ZDO station, out Vector3 point)
    {
        point = default;
        return false;
    }

    public static bool StopOf(ZDO station, out Line line, out float s)
    {
        line = null;
        s = 0f;
        return false;
    }

    // The stop a station placed at a point would have
    public static bool FindStop(Vector3 point, out Line line, out float s)
    {
        line = null;
        s = 0f;
        return false;
    }

    // Whether another station stands too near
    public static bool Crowded(Vector3 point) => false;

    public static ZDO NearestSign(Vector3 point) => null;

    // Gives a station its own id, "bf_sid"
    public static void GiveId(ZDO station)
    {
    }
}
