/*
 * Packs track-line and id lists into byte arrays on a ZDO, and decodes them into arrays cached by
 * the exact array or string instance read. A reader first tries the byte entry and falls back to
 * the text form under the same key. A writer skips the write when bytes already hold an equal
 * list, and clears the text afterwards. Write and ReadLines send a counted list through a ZPackage
 * instead.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Belvodex
{
    // Typed access to the lists stored on a ZDO. They are stored as raw bytes
    // behind a key and decoded once for each array that is read.
    //
    // Lists written by older versions as text are still read, and are
    // replaced by bytes when they are next written.
    public static class Saved
    {
        /// <summary>
        /// Shared empty results returned when nothing is stored under the key.
        /// </summary>
        private static readonly LineId[] NoLines = new LineId[0];
        private static readonly ZDOID[] NoIds = new ZDOID[0];
        /// <summary>
        /// Lookup is by reference, and an entry lives only as long as its key object, so a new
        /// array with equal contents is decoded again. Every caller gets the same cached array.
        /// </summary>
        private static readonly ConditionalWeakTable<byte[], LineId[]> lines = new ConditionalWeakTable<byte[], LineId[]>();
        private static readonly ConditionalWeakTable<byte[], ZDOID[]> ids = new ConditionalWeakTable<byte[], ZDOID[]>();
        private static readonly ConditionalWeakTable<string, LineId[]> oldLines = new ConditionalWeakTable<string, LineId[]>();
        private static readonly ConditionalWeakTable<string, ZDOID[]> oldIds = new ConditionalWeakTable<string, ZDOID[]>();
        /// <summary>
        /// Six floats of four bytes: 24 bytes per line.
        /// </summary>
        private const int LineBytes = 6 * 4;
        /// <summary>
        /// An 8-byte UserID followed by a 4-byte ID.
        /// </summary>
        private const int IdBytes = 12;

        public static IReadOnlyList<LineId> Lines(ZDO zdo, string key)
        {
            byte[] bytes = zdo.GetByteArray(key, null);
            // Bytes take precedence whenever both forms are present.
            if (bytes != null) return lines.GetValue(bytes, DecodeLines);
            string text = zdo.GetString(key, "");
            return string.IsNullOrEmpty(text) ? NoLines : oldLines.GetValue(text, OldLines);
        }

        public static void SetLines(ZDO zdo, string key, IReadOnlyList<LineId> value)
        {
            // A list that is equal but was read from text is still written, which moves the key
            // over to bytes.
            if (Same(Lines(zdo, key), value) && zdo.GetByteArray(key, null) != null) return;
            // Six floats a line, copied into the bytes as they are; reading
            // back goes through the same decode, so what is stored and what is
            // later copied out stay the same floats.
            float[] floats = new float[value.Count * 6];
            for (int i = 0; i < value.Count; i++)
            {
                LineId line = value[i];
                floats[i * 6] = line.a.x; floats[i * 6 + 1] = line.a.y; floats[i * 6 + 2] = line.a.z;
                floats[i * 6 + 3] = line.b.x; floats[i * 6 + 4] = line.b.y; floats[i * 6 + 5] = line.b.z;
            }
            byte[] bytes = new byte[value.Count * LineBytes];
            // Example: two lines become 12 floats and 48 bytes, in the platform's byte order,
            // which is the same order DecodeLines reads.
            System.Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            zdo.Set(key, bytes);
            DropText(zdo, key);
        }

        public static IReadOnlyList<ZDOID> Ids(ZDO zdo, string key)
        {
            byte[] bytes = zdo.GetByteArray(key, null);
            if (bytes != null) return ids.GetValue(bytes, DecodeIds);
            string text = zdo.GetString(key, "");
            return string.IsNullOrEmpty(text) ? NoIds : oldIds.GetValue(text, OldIds);
        }

        public static void SetIds(ZDO zdo, string key, IReadOnlyList<ZDOID> value)
        {
            if (Same(Ids(zdo, key), value) && zdo.GetByteArray(key, null) != null) return;
            byte[] bytes = new byte[value.Count * IdBytes];
            for (int i = 0; i < value.Count; i++)
            {
                System.BitConverter.GetBytes(value[i].UserID).CopyTo(bytes, i * IdBytes);
                // Each id takes bytes i*12 to i*12+7 for UserID and i*12+8 to i*12+11 for ID.
                System.BitConverter.GetBytes(value[i].ID).CopyTo(bytes, i * IdBytes + 8);
            }
            zdo.Set(key, bytes);
            DropText(zdo, key);
        }

        public static void Write(ZPackage package, IReadOnlyList<LineId> value)
        {
            package.Write(value.Count);
            // The order is the count, then a then b for each line, which is exactly the order
            // ReadLines reads.
            foreach (LineId line in value)
            {
                package.Write(line.a);
                package.Write(line.b);
            }
        }

        public static List<LineId> ReadLines(ZPackage package)
        {
            int count = package.ReadInt();
            // The count from the package sizes the list up front.
            List<LineId> lines = new List<LineId>(count);
            for (int i = 0; i < count; i++) lines.Add(new LineId(package.ReadVector3(), package.ReadVector3()));
            return lines;
        }

        private static LineId[] DecodeLines(byte[] bytes)
        {
            float[] floats = new float[bytes.Length / 4];
            System.Buffer.BlockCopy(bytes, 0, floats, 0, floats.Length * 4);
            // Whole lines only: 50 bytes give 12 floats and 2 lines, and the last 2 bytes are
            // unused.
            LineId[] lines = new LineId[bytes.Length / LineBytes];
            for (int i = 0; i < lines.Length; i++)
            {
                int at = i * 6;
                lines[i] = new LineId(new Vector3(floats[at], floats[at + 1], floats[at + 2]), new Vector3(floats[at + 3], floats[at + 4], floats[at + 5]));
            }
            return lines;
        }

        private static ZDOID[] DecodeIds(byte[] bytes)
        {
            ZDOID[] result = new ZDOID[bytes.Length / IdBytes];
            // Reads each field back from the same offsets that SetIds wrote.
            for (int i = 0; i < result.Length; i++) result[i] = new ZDOID(System.BitConverter.ToInt64(bytes, i * IdBytes), System.BitConverter.ToUInt32(bytes, i * IdBytes + 8));
            return result;
        }

        // Whether two lists hold the same values, so an unchanged list is not
        // written again.
        private static bool Same<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
        {
            if (a.Count != b.Count) return false;
            // Elements are compared with their default equality.
            for (int i = 0; i < a.Count; i++) if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) return false;
            return true;
        }

        // Old text under the key is cleared once bytes are written there.
        private static void DropText(ZDO zdo, string key)
        {
            // Only writes when there is text to clear, so a key that never held text is left
            // untouched.
            if (!string.IsNullOrEmpty(zdo.GetString(key, ""))) zdo.Set(key, "");
        }

        /// <summary>
        /// Example: "1,2,3;4,5,6|7,8,9;1,2,3" gives two lines; a piece that is malformed is skipped
        /// and does not end the parse.
        /// </summary>
        private static LineId[] OldLines(string text)
        {
            List<LineId> lines = new List<LineId>();
            foreach (string piece in text.Split('|'))
            {
                string[] ends = piece.Split(';');
                if (ends.Length != 2) continue;
                if (!OldVector(ends[0], out Vector3 a) || !OldVector(ends[1], out Vector3 b)) continue;
                lines.Add(new LineId(a, b));
            }
            return lines.ToArray();
        }

        private static bool OldVector(string text, out Vector3 value)
        {
            value = Vector3.zero;
            string[] floats = text.Split(',');
            // The invariant culture makes '.' the decimal separator whatever the machine's locale.
            if (floats.Length != 3 || !float.TryParse(floats[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(floats[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) || !float.TryParse(floats[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
            value = new Vector3(x, y, z);
            return true;
        }

        private static ZDOID[] OldIds(string text)
        {
            List<ZDOID> ids = new List<ZDOID>();
            foreach (string piece in text.Split('|'))
            {
                string[] parts = piece.Split(':');
                // Example: "12:34|56:78" gives two ids; a piece without exactly one colon, or with
                // a number that does not parse, is dropped.
                if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id)) ids.Add(new ZDOID(user, id));
            }
            return ids.ToArray();
        }
    }
}
