using System.Collections.Generic;
using System.Linq;
namespace Belvodex
{
    /// <summary>One stretch of a trip: the lines driven one way, and where it stops.</summary>
    public class Leg
    {
        public int way = 1;
        public float stop;
        public List<LineId> lines = new List<LineId>();
        /// <summary>The lines past the stop that the rake behind enters.</summary>
        public List<LineId> after = new List<LineId>();
    }

    /// <summary>A way to a stop, in legs, with the length the search priced it at and whether the rake fits.</summary>
    public class Trip
    {
        public List<Leg> legs = new List<Leg>();
        public float length;
        public bool fits = true;
        /// <summary>
        /// Every line the trip touches, the lines past each stop included.
        /// </summary>
        public IEnumerable<LineId> Lines => legs.SelectMany(l => l.lines.Concat(l.after));

        /// <summary>
        /// Read must take the same fields in the same order: the count, then for each leg the way,
        /// stop, lines and after.
        /// </summary>
        public static void Write(ZPackage package, IReadOnlyList<Leg> legs)
        {
            package.Write(legs.Count);
            foreach (Leg leg in legs)
            {
                package.Write(leg.way);
                package.Write(leg.stop);
                Saved.Write(package, leg.lines);
                Saved.Write(package, leg.after);
            }
        }

        public static List<Leg> Read(ZPackage package)
        {
            int count = package.ReadInt();
            List<Leg> legs = new List<Leg>();
            for (int i = 0; i < count; i++)
                legs.Add(new Leg { way = package.ReadInt(), stop = package.ReadSingle(), lines = Saved.ReadLines(package), after = Saved.ReadLines(package) });
            return legs;
        }
    }
}
