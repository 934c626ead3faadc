using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

// A train's state, kept on its locomotive's ZDO, and the step its owner takes with it
public static class Train
{
    public static readonly int LocomotiveHash = "bf_locomotive".GetStableHashCode();
    public static readonly int WagonHash = "bf_wagon".GetStableHashCode();
    public static readonly int RestaurantHash = "bf_wagon_restaurant".GetStableHashCode();

    // One car of a train as it is laid out on the track
    public class Body
    {
        public ZDOID id;
        // Coupled the other way round, its front to the back of the train
        public bool flipped;
        public TrackCursor cursor;
        public Vector3 position;
        public Quaternion rotation;

        // The way the car's own front looks
        public Quaternion Facing => rotation;
    }

    // The driver's pull and gear, by train
    public static readonly Dictionary<ZDOID, (float, int)> Controls = new Dictionary<ZDOID, (float, int)>();

    public static float MetersPerCoal => 0f;

    public static IReadOnlyList<ZDOID> WagonIds(ZDO loco) => new List<ZDOID>();

    // Locomotives and handcarts
    public static List<ZDO> Trains() => new List<ZDO>();

    // The locomotive pulling a wagon, null when none does
    public static ZDO Pulling(ZDOID wagon) => null;

    public static bool Flipped(ZDO loco, ZDOID wagon) => false;

    // Half the length of a car
    public static float Half(ZDOID car) => 0f;

    public static float FrontOf(int prefab) => 0f;

    public static float BackOf(int prefab) => 0f;

    // Where a body stands on the track, false when its line is not known here
    public static bool Load(ZDO body, out TrackCursor cursor)
    {
        cursor = default;
        return false;
    }

    public static void Save(ZDO body, TrackCursor cursor)
    {
    }

    // The cars from the head back, along the lines behind it, or ahead when backing up
    public static List<Body> Layout(ZDO loco, TrackCursor head, IReadOnlyList<LineId> trail, IReadOnlyList<LineId> ahead, out LineQueue rest)
    {
        rest = default;
        return new List<Body>();
    }

    public static void Draw(List<Body> bodies)
    {
    }

    // The way at a fork the lines behind the train take
    public static Step? FromTrail(List<Step> steps, ref LineQueue trail, Vector3 forward, int side = 0) => null;

    public static Step? Onto(List<Step> steps, LineId line) => null;

    public static bool GoesForward(ZDO loco) => false;

    // The metres free in front of the train, and what stands there
    public static float FreeAhead(ZDO loco, out ZDOID blocker)
    {
        blocker = ZDOID.None;
        return 0f;
    }

    // The metres left to the stop of this leg
    public static float Left(ZDO loco) => 0f;

    public static IReadOnlyList<Leg> LaterLegs(ZDO loco) => new List<Leg>();

    public static bool Rolling(ZDO loco) => false;

    // Whether it has coal and burns it
    public static bool Fired(ZDO loco) => false;

    public static float TopSpeedOf(ZDO loco) => 0f;

    // Where a locomotive and so many wagons would stand behind a head
    public static List<(Vector3, Quaternion)> Ghost(TrackCursor head, int wagons) => new List<(Vector3, Quaternion)>();
}
