using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// What a train runs on, its lines in the local space of the piece. The lines come from
/// the piece's model unless the piece has lines of its own.
/// </summary>
public class RailTrack : MonoBehaviour
{
    public string m_model;
    public List<Vector3[]> m_lines;

    /// <summary>
    /// m_lines, when set, wins over the model's lines.
    /// </summary>
    public List<Vector3[]> Lines => m_lines ?? Models.Load(m_model).lines;
    public bool HasOwnLines => m_lines != null;

    /// <summary>
    /// Nearest point on the lines of the piece to a point, and the direction of the line there.
    /// </summary>
    public bool Closest(Vector3 world, out Vector3 point, out Vector3 forward)
    {
        point = Vector3.zero;
        forward = Vector3.forward;
        var nearest = float.MaxValue;
        foreach (var line in Lines)
        {
            for (var i = 0; i + 1 < line.Length; i++)
            {
                var a = transform.TransformPoint(line[i]);
                var b = transform.TransformPoint(line[i + 1]);
                // Project gives the foot on the unbounded line. along then clamps it to the
                // segment, and the 1e-6 floor keeps a zero-length segment from dividing by zero.
                var project = a + Vector3.Project(world - a, b - a);
                var along = Vector3.Dot(project - a, b - a) / Mathf.Max((b - a).sqrMagnitude, 1e-6f);
                project = Vector3.Lerp(a, b, Mathf.Clamp01(along));
                var sqr = (project - world).sqrMagnitude;
                if (sqr >= nearest) continue;
                nearest = sqr;
                point = project;
                forward = (b - a).normalized;
            }
        }
        // false only when no line has two points. point and forward then keep their defaults.
        return nearest < float.MaxValue;
    }

    /// <summary>How many lines of the piece run within a distance of a point.</summary>
    public int LinesNear(Vector3 world, float within)
    {
        var count = 0;
        foreach (var line in Lines)
        {
            for (var i = 0; i + 1 < line.Length; i++)
            {
                var a = transform.TransformPoint(line[i]);
                var b = transform.TransformPoint(line[i + 1]);
                var along = Mathf.Clamp01(Vector3.Dot(world - a, b - a) / Mathf.Max((b - a).sqrMagnitude, 1e-6f));
                if ((Vector3.Lerp(a, b, along) - world).sqrMagnitude >= within * within) continue;
                count++;
                // Each line counts once, however many of its segments are near.
                break;
            }
        }
        return count;
    }
}
