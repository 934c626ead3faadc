/*
 * Stores lists of lines and ZDOIDs in ZDOs as byte arrays. Each line takes 24 bytes, six floats,
 * and each id takes 12 bytes, an 8-byte user id followed by a 4-byte id. A read prefers the byte
 * array under a key and falls back to an older text form under the same key. Each decoded array is
 * cached against the exact byte array or string instance. The setters skip the write when the
 * contents match and are already bytes, and they clear any leftover text. Write and ReadLines
 * carry the same line lists through a ZPackage as a count followed by pairs of vectors.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Belvodex
{
	// Track bits ZDOs save as bytes.
	public static class Saved
	{
		/// <summary>
		/// Six floats of 4 bytes each: the a end then the b end, x, y, z.
		/// </summary>
		private const int LineBytes = 24;
		private const int IdBytes = 12;

		/// <summary>
		/// Shared empty results returned when a key holds neither bytes nor text.
		/// </summary>
		private static readonly LineId[] NoLines = new LineId[0];
		private static readonly ZDOID[] NoIds = new ZDOID[0];

		// One decode of a given saved value is shared by everything that reads it.
		private static readonly ConditionalWeakTable<byte[], LineId[]> lines = new ConditionalWeakTable<byte[], LineId[]>();
		private static readonly ConditionalWeakTable<byte[], ZDOID[]> ids = new ConditionalWeakTable<byte[], ZDOID[]>();
		/// <summary>
		/// ConditionalWeakTable matches by reference, so an equal string from another read is
		/// decoded again, and an entry lives only as long as its key object.
		/// </summary>
		private static readonly ConditionalWeakTable<string, LineId[]> oldLines = new ConditionalWeakTable<string, LineId[]>();
		private static readonly ConditionalWeakTable<string, ZDOID[]> oldIds = new ConditionalWeakTable<string, ZDOID[]>();

		// What a saved key holds: the bytes, or the old text form.
		public static IReadOnlyList<LineId> Lines(ZDO zdo, string key)
		{
			byte[] bytes = zdo.GetByteArray(key);
			if (bytes != null) { return lines.GetValue(bytes, DecodeLines); }

			string text = zdo.GetString(key);
			// Text is read only when no byte array exists under the key.
			if (!string.IsNullOrEmpty(text)) { return oldLines.GetValue(text, OldLines); }

			return NoLines;
		}

		public static void SetLines(ZDO zdo, string key, IReadOnlyList<LineId> value)
		{
			// An equal list still stored only as text is rewritten as bytes.
			if (Same(Lines(zdo, key), value) && zdo.GetByteArray(key) != null) { return; }

			// Two lines give 12 floats, which become 48 bytes.
			float[] floats = new float[value.Count * 6];
			for (int i = 0; i < value.Count; i++)
			{
				LineId line = value[i];
				floats[i * 6] = line.a.x;
				floats[i * 6 + 1] = line.a.y;
				floats[i * 6 + 2] = line.a.z;
				floats[i * 6 + 3] = line.b.x;
				floats[i * 6 + 4] = line.b.y;
				floats[i * 6 + 5] = line.b.z;
			}

			byte[] bytes = new byte[value.Count * LineBytes];
			// Buffer.BlockCopy keeps the machine's byte order, and DecodeLines reads with the same
			// order.
			Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
			zdo.Set(key, bytes);
			// Clearing the text leaves the key in one form only.
			DropText(zdo, key);
		}

		public static IReadOnlyList<ZDOID> Ids(ZDO zdo, string key)
		{
			byte[] bytes = zdo.GetByteArray(key);
			if (bytes != null) { return ids.GetValue(bytes, DecodeIds); }

			string text = zdo.GetString(key);
			if (!string.IsNullOrEmpty(text)) { return oldIds.GetValue(text, OldIds); }

			return NoIds;
		}

		public static void SetIds(ZDO zdo, string key, IReadOnlyList<ZDOID> value)
		{
			if (Same(Ids(zdo, key), value) && zdo.GetByteArray(key) != null) { return; }

			byte[] bytes = new byte[value.Count * IdBytes];
			for (int i = 0; i < value.Count; i++)
			{
				// Bytes 0 to 7 hold UserID and bytes 8 to 11 hold ID, in BitConverter's machine
				// byte order.
				BitConverter.GetBytes(value[i].UserID).CopyTo(bytes, i * IdBytes);
				BitConverter.GetBytes(value[i].ID).CopyTo(bytes, i * IdBytes + 8);
			}

			zdo.Set(key, bytes);
			DropText(zdo, key);
		}

		// Lines written to and read from a network package.
		public static void Write(ZPackage package, IReadOnlyList<LineId> value)
		{
			package.Write(value.Count);
			foreach (LineId line in value)
			{
				package.Write(line.a);
				package.Write(line.b);
			}
		}

		public static List<LineId> ReadLines(ZPackage package)
		{
			// The count comes first, matching what Write puts out.
			int count = package.ReadInt();
			List<LineId> lines = new List<LineId>();
			for (int i = 0; i < count; i++)
			{
				lines.Add(new LineId(package.ReadVector3(), package.ReadVector3()));
			}

			return lines;
		}

		private static LineId[] DecodeLines(byte[] bytes)
		{
			// Trailing bytes past a whole line are ignored: 50 bytes give 12 floats and 2 lines.
			float[] floats = new float[bytes.Length / 4];
			Buffer.BlockCopy(bytes, 0, floats, 0, floats.Length * 4);
			LineId[] lines = new LineId[bytes.Length / LineBytes];
			for (int i = 0; i < lines.Length; i++)
			{
				int f = i * 6;
				lines[i] = new LineId(new Vector3(floats[f], floats[f + 1], floats[f + 2]),
					new Vector3(floats[f + 3], floats[f + 4], floats[f + 5]));
			}

			return lines;
		}

		private static ZDOID[] DecodeIds(byte[] bytes)
		{
			// Integer division drops a partial record: 30 bytes give 2 ids.
			ZDOID[] ids = new ZDOID[bytes.Length / IdBytes];
			for (int i = 0; i < ids.Length; i++)
			{
				ids[i] = new ZDOID(BitConverter.ToInt64(bytes, i * IdBytes), BitConverter.ToUInt32(bytes, i * IdBytes + 8));
			}

			return ids;
		}

		private static bool Same<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
		{
			// Lists differing in length, order or any element count as different.
			if (a.Count != b.Count) { return false; }
			for (int i = 0; i < a.Count; i++)
			{
				if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) { return false; }
			}

			return true;
		}

		private static void DropText(ZDO zdo, string key)
		{
			// The key is set to an empty string rather than removed, and Lines and Ids treat empty
			// text as nothing saved.
			if (!string.IsNullOrEmpty(zdo.GetString(key))) { zdo.Set(key, ""); }
		}

		// The old text form: "x,y,z;x,y,z" lines joined with "|".
		private static LineId[] OldLines(string text)
		{
			List<LineId> lines = new List<LineId>();
			foreach (string record in text.Split('|'))
			{
				// A malformed record such as "1,2,3;4,5" is skipped without error.
				string[] ends = record.Split(';');
				Vector3 a, b;
				if (ends.Length == 2 && OldVector(ends[0], out a) && OldVector(ends[1], out b))
				{
					lines.Add(new LineId(a, b));
				}
			}

			return lines.ToArray();
		}

		private static bool OldVector(string text, out Vector3 value)
		{
			value = Vector3.zero;
			string[] part = text.Split(',');
			float x, y, z;
			// Invariant culture keeps "1.5" parsing the same under any locale.
			if (part.Length != 3 || !float.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
				!float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
				!float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
			{
				return false;
			}

			value = new Vector3(x, y, z);

			return true;
		}

		private static ZDOID[] OldIds(string text)
		{
			List<ZDOID> ids = new List<ZDOID>();
			foreach (string record in text.Split('|'))
			{
				// Records are "userId:id", and any that fail to parse are skipped.
				string[] part = record.Split(':');
				long userId;
				uint id;
				if (part.Length == 2 && long.TryParse(part[0], out userId) && uint.TryParse(part[1], out id))
				{
					ids.Add(new ZDOID(userId, id));
				}
			}

			return ids.ToArray();
		}
	}
}
