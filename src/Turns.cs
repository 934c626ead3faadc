using System.Collections.Generic;
using System.Linq;
namespace Belvodex
{
    /// <summary>
    /// Where a locomotive can stop on its own: everywhere reachable by steering a switch on the way,
    /// and backing along the line it has just driven. One search serves every stop asked of it.
    /// A state is a piece of line, which end the loco enters on, and which way it drives.
    /// </summary>
    public static class Turns
    {
        /// <summary>
        /// How far past the rake a forward-driving loco goes in before reversing.
        /// </summary>
        private const float Clear = 1;
        internal struct Key : System.IEquatable<Key>
        {
            public Line line;
            public bool fromA; // the end it enters on: drives towards the other one
            public int way;    // +1 driving forwards, -1 backing
            public bool Equals(Key other) => line == other.line && fromA == other.fromA && way == other.way;
            public override int GetHashCode() => (line.GetHashCode() * 397 ^ fromA.GetHashCode()) * 397 ^ way;
        }

        /// <summary>The settled search: the best cost of each state, how it was reached, and where a state lies on the trail.</summary>
        public class Paths
        {
            public TrackCursor start;
            public IReadOnlyList<LineId> trail;
            public float rear;
            internal readonly Dictionary<Key, float> best = new Dictionary<Key, float>();
            internal readonly Dictionary<Key, (Key from, Turn turn)> previous = new Dictionary<Key, (Key, Turn)>();
            internal readonly Dictionary<Key, int> onTrail = new Dictionary<Key, int>();
        }

        /// <summary>A reversal: the lines passed before stopping, where it stops, and the lines entered past the stop.</summary>
        internal class Turn
        {
            public List<LineId> lines;
            public float stop;
            public List<LineId> after;
        }

        public static Paths Search(TrackCursor start, IReadOnlyList<LineId> trail, float rear)
        {
            Paths paths = new Paths { start = start, trail = trail, rear = rear };
            Heap<Key> open = new Heap<Key>();
            // on ahead, through a switch turned either way
            foreach (Step step in Graph.Next(start.line, start.dir > 0))
                Seed(paths, open, new Key { line = step.line, fromA = step.fromA, way = 1 },
                    start.dir > 0 ? start.line.Length - start.s : start.s, -1);
            // back along the line, on its own rails
            foreach (Step step in Graph.Next(start.line, start.dir < 0))
                if (trail.Count == 0 || step.line.Matches(trail[0]))
                    Seed(paths, open, new Key { line = step.line, fromA = step.fromA, way = -1 },
                        start.dir > 0 ? start.s : start.line.Length - start.s, trail.Count > 0 ? 0 : -1);
            // Cheapest first, by distance driven. A state's cost is the distance up to its entry
            // end.
            while (open.Count > 0)
            {
                var (key, cost) = open.Pop();
                // A state pushed again at a lower cost leaves stale entries, which are skipped
                // here.
                if (cost > paths.best[key]) continue;
                int skip = paths.onTrail.TryGetValue(key, out int i) ? i : -1;
                float end = cost + key.line.Length;
                // on into each next line, keeping to the trail while still on it
                foreach (var step in Graph.Next(key.line, key.fromA))
                {
                    // While the state follows the trail, only the trail's next line may be
                    // entered; after the trail ends, any line may be.
                    bool onTrail = skip >= 0 && skip + 1 < trail.Count;
                    if (onTrail && !step.line.Matches(trail[skip + 1])) continue;
                    Relax(paths, open, key, new Key { line = step.line, fromA = step.fromA, way = key.way }, end, null, onTrail ? skip + 1 : -1);
                }
                TurnBack(paths, open, key, cost, skip);
            }
            return paths;
        }

        /// <summary>
        /// Reversing inside a line: driving in far enough for the train to clear the end it entered
        /// by, then backing out through that end onto any line there.
        /// </summary>
        private static void TurnBack(Paths paths, Heap<Key> open, Key key, float cost, int index)
        {
            List<Step> next = Graph.Next(key.line, !key.fromA);
            if (next.Count == 0) return;
            // Driving forwards, the loco goes in the rake length plus Clear and needs 3 more
            // ahead. Backing, it goes in 4 and the rake length must fit. The cost counts the
            // distance in and back out: a rake of 20 driven forwards adds 42.
            float rear = key.way > 0 ? paths.rear + Clear : 4;
            float front = key.way > 0 ? 3 : paths.rear;
            TrackCursor at = new TrackCursor { line = key.line, s = key.fromA ? 0 : key.line.Length, dir = key.fromA ? 1 : -1 };
            LineQueue trail = new LineQueue(Rest(paths.trail, index));
            List<LineId> left = new List<LineId>(), entered = new List<LineId>();
            // Both distances must fit in lines reachable from here, or no reversal is made in this
            // state.
            if (!Room(ref at, rear, ref trail, left)) return;
            Turn turn = new Turn { lines = left, stop = at.s };
            if (!Room(ref at, front, ref trail, turn.after = entered)) return;
            foreach (Step step in next)
                Relax(paths, open, key, new Key { line = step.line, fromA = step.fromA, way = -key.way }, cost + 2 * rear, turn, -1);
        }

        /// <summary>
        /// The trail past the given index; -1 gives an empty trail.
        /// </summary>
        private static IReadOnlyList<LineId> Rest(IReadOnlyList<LineId> trail, int index)
            => index >= 0 ? trail.Skip(index + 1).ToList() : new LineId[0];

        private static void Seed(Paths paths, Heap<Key> open, Key key, float cost, int index)
        {
            paths.best[key] = cost;
            if (index >= 0) paths.onTrail[key] = index;
            open.Push(key, cost);
        }

        private static void Relax(Paths paths, Heap<Key> open, Key from, Key to, float cost, Turn turn, int index)
        {
            // Only a strictly cheaper way replaces a state; ties keep the first found.
            if (paths.best.TryGetValue(to, out float best) && best <= cost) return;
            paths.best[to] = cost;
            paths.previous[to] = (from, turn);
            if (index >= 0) paths.onTrail[to] = index;
            else paths.onTrail.Remove(to);
            open.Push(to, cost);
        }

        /// <summary>
        /// Walks the cursor on by a distance, along the trail while it lasts and the straightest way
        /// after, noting each line entered; true when the whole distance fits.
        /// </summary>
        private static bool Room(ref TrackCursor at, float distance, ref LineQueue trail, List<LineId> entered)
        {
            // Copied to locals because ref parameters cannot be used inside lambdas. The cursor
            // and queue are written back even when the distance does not fit.
            TrackCursor walk = at;
            LineQueue queue = trail;
            float left = walk.Walk(distance, (steps, backward) => queue.Count > 0
                ? Train.Onto(steps, queue.Dequeue()) : TrackCursor.Straightest(steps, walk.Forward, 0), (from, backward) => entered?.Add(walk.line.Id));
            at = walk;
            trail = queue;
            return left <= 0.0001f;
        }

        /// <summary>
        /// The best way to a stop on a line: backing straight to it on the line the loco stands on, or
        /// through any of the line's four states. When the loco arrives backing, the rake behind it
        /// must fit along the lines past the stop.
        /// </summary>
        public static Trip Reach(Paths paths, Line goal, float stop)
        {
            Trip best = null;
            if (goal == paths.start.line)
            {
                // The distance back from the loco to the stop on its own line; negative means the
                // stop lies ahead. With dir +1, s 12 and stop 5, this gives 7.
                float along = paths.start.dir > 0 ? paths.start.s - stop : stop - paths.start.s;
                if (along >= 0)
                {
                    TrackCursor back = new TrackCursor { line = goal, s = stop, dir = -paths.start.dir };
                    LineQueue trail = new LineQueue(paths.trail);
                    List<LineId> entered = new List<LineId>();
                    bool fits = Room(ref back, paths.rear, ref trail, entered);
                    best = new Trip { length = along, fits = fits };
                    best.legs.Add(new Leg { way = -1, stop = stop, after = entered });
                }
            }
            foreach (Key key in Ends(goal))
            {
                if (!paths.best.TryGetValue(key, out float cost)) continue;
                // The cost to enter, plus the distance from the entry end to the stop.
                float total = cost + (key.fromA ? stop : goal.Length - stop);
                List<LineId> entered = new List<LineId>();
                bool fits = true;
                // Only a backing arrival puts the rake past the stop; driving forwards, it lies on
                // lines already passed.
                if (key.way < 0)
                {
                    int skip = paths.onTrail.TryGetValue(key, out int i) ? i : -1;
                    TrackCursor at = new TrackCursor { line = goal, s = stop, dir = key.fromA ? 1 : -1 };
                    LineQueue trail = new LineQueue(Rest(paths.trail, skip));
                    fits = Room(ref at, paths.rear, ref trail, entered);
                }
                // a stop that fits behind, however long, beats every cheaper one that would throw the rake apart
                if (best == null || (!best.fits && fits) || (best.fits == fits && best.length > total))
                {
                    best = Legs(paths, key, stop, entered);
                    best.length = total;
                    best.fits = fits;
                }
            }
            // Null when no state of the goal line was reached and it cannot be backed to.
            return best;
        }

        private static IEnumerable<Key> Ends(Line goal)
        {
            yield return new Key { line = goal, fromA = true, way = 1 };
            yield return new Key { line = goal, fromA = false, way = 1 };
            yield return new Key { line = goal, fromA = true, way = -1 };
            yield return new Key { line = goal, fromA = false, way = -1 };
        }

        /// <summary>Walks the choices back from the goal: each leg drives whole lines one way, a turn is where one ends.</summary>
        private static Trip Legs(Paths paths, Key goal, float stop, List<LineId> after)
        {
            List<Key> keys = new List<Key>();
            List<Turn> turns = new List<Turn>();
            Key at = goal;
            keys.Insert(0, at);
            while (paths.previous.TryGetValue(at, out var back))
            {
                turns.Insert(0, back.turn);
                at = back.from;
                keys.Insert(0, at);
            }
            Trip trip = new Trip();
            Leg leg = new Leg { way = keys[0].way };
            trip.legs.Add(leg);
            for (int i = 0; i < keys.Count; i++)
            {
                leg.lines.Add(keys[i].line.Id);
                // turns[i] is the move from keys[i] to keys[i + 1]; null is a plain drive on into
                // the next line.
                if (i + 1 >= keys.Count || turns[i] == null) continue;
                Turn turn = turns[i];
                leg.lines.AddRange(turn.lines);
                leg.stop = turn.stop;
                leg.after = turn.after;
                // the next leg backs over the lines just driven, last first, less the one it stopped on
                List<LineId> back = new List<LineId> { keys[i].line.Id };
                back.AddRange(turn.lines);
                // A turn at L that entered M and N gives a back leg of M, L.
                back.RemoveAt(back.Count - 1);
                back.Reverse();
                trip.legs.Add(leg = new Leg { way = keys[i + 1].way, lines = back });
            }
            leg.stop = stop;
            leg.after = after;
            return trip;
        }
    }
}
