using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Belvodex
{
	// A bit of track. Its lines come from the piece itself or from its model.
	public class RailTrack : MonoBehaviour
	{
		public string m_model;
		public List<Vector3[]> m_lines;

		// Where the line runs.
		public List<Vector3[]> Lines
		{
			// Pieces without their own lines share the lines of their model.
			get { return m_lines ?? Models.Load(m_model).lines; }
		}

		// Whether this piece holds its own lines rather than its model's.
		public bool HasOwnLines
		{
			get { return m_lines != null; }
		}

		// The closest point on the line to a world point, and how the line runs there.
		public bool Closest(Vector3 world, out Vector3 point, out Vector3 forward)
		{
			point = Vector3.zero;
			forward = Vector3.forward;
			float best = float.MaxValue;
			foreach (Vector3[] line in Lines)
			{
				for (int i = 0; i + 1 < line.Length; i++)
				{
					Vector3 a = transform.TransformPoint(line[i]);
					Vector3 b = transform.TransformPoint(line[i + 1]);
					// The projection is redone as a clamped lerp below so that the point stays
					// within the segment ends.
					Vector3 projected = a + Vector3.Project(world - a, b - a);
					// The 1e-6 floor keeps a zero-length segment from dividing by zero.
					float t = Vector3.Dot(projected - a, b - a) / Mathf.Max((b - a).sqrMagnitude, 1e-6f);
					projected = Vector3.Lerp(a, b, Mathf.Clamp01(t));
					float distance = (projected - world).sqrMagnitude;
					if (distance < best)
					{
						best = distance;
						point = projected;
						forward = (b - a).normalized;
					}
				}
			}

			// This is false only when no line has two points, and then point and forward keep
			// their defaults.
			return best < float.MaxValue;
		}

		// Lines of this piece running within a distance of a point, each counted once.
		public int LinesNear(Vector3 world, float within)
		{
			int near = 0;
			foreach (Vector3[] line in Lines)
			{
				for (int i = 0; i + 1 < line.Length; i++)
				{
					Vector3 a = transform.TransformPoint(line[i]);
					Vector3 b = transform.TransformPoint(line[i + 1]);
					float t = Mathf.Clamp01(Vector3.Dot(world - a, b - a) / Mathf.Max((b - a).sqrMagnitude, 1e-6f));
					if ((Vector3.Lerp(a, b, t) - world).sqrMagnitude < within * within)
					{
						near++;
						// One close segment is enough, so each line counts at most once.
						break;
					}
				}
			}

			return near;
		}
	}
}
