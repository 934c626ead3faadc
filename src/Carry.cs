using BepInEx;
using BepInEx.Logging;
using UnityEngine;
namespace Belvodex;
// A player who stays on a rail object is carried along.
public static class Carry
{
    const float Reach = 8f;  // how far from the rail object the player may be
    // The pace in m/s a ride that ends is logged from, and how many seconds a pace is remembered.
    const float Moving = 1f;
    static Transform ride;   // the rail object the feet were on last frame
    static Vector3 spot;     // the place under the feet on it, last frame
    static Vector3 lead;     // the body against the player transform
    static float pace;       // how fast the spot moved last frame
    static float recent;     // the fastest pace of the last second
    static float recentAt;   // when that pace was taken
    static string rideName;  // the last object the player was on, for the log
    static ZDO rideTrain;
    public static void Before()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsAttached() || player.IsTeleporting())
        {
            // Sitting on something is not leaving; death and teleport end the ride.
            if (player != null && !player.IsAttached()) Left(ride, player.IsDead() ? "the player died" : "the player teleported");
            ride = null; pace = 0; recent = 0; return;
        }
        var was = ride;
        if (player.IsOnGround())
        {
            var body = player.m_lastGroundBody;
            // In the air the last object is kept, so a jump on the train goes on riding it.
            ride = IsTrain(body) ? body.transform : null;
        }
        string gone = null;
        if (ride == null)
        {
            var ground = player.m_lastGroundCollider;
            // A destroyed Unity object compares equal to null but is not null by reference, which
            // tells a vanished object from solid ground.
            gone = ride is not null ? "its object is gone" : "the ground under the feet is " + (ground != null ? ground.name : "nothing");
        }
        else if ((ride.position - player.transform.position).sqrMagnitude > Reach * Reach)
            gone = $"the player is {Vector3.Distance(ride.position, player.transform.position):0.0} m from it";
        if (gone != null)
        {
            Left(was, gone);
            ride = null;
            return;
        }
        // The train is looked up once per object ridden.
        if (ride != was) { rideName = ride.name; rideTrain = TrainOf(ride); }
        // The spot is kept in the object's frame, so After can see how far it moved.
        spot = ride.InverseTransformPoint(player.transform.position);
        // The body's offset against the transform is kept, so the two move as one.
        lead = player.m_body.position - player.transform.position;
    }
    // The player moves with the spot under the feet.
    public static void After()
    {
        var player = Player.m_localPlayer;
        if (ride == null || player == null) return;
        var move = ride.TransformPoint(spot) - player.transform.position;
        // The frame time is held above a millisecond so a zero delta gives no infinite pace.
        pace = move.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
        // The fastest pace is kept for a second; after that any pace takes its place.
        if (pace >= recent || Time.time - recentAt > Moving) { recent = pace; recentAt = Time.time; }
        if (move == Vector3.zero) return;
        player.transform.position += move;
        // Colliders take the new transform before the body is put beside it.
        Physics.SyncTransforms();
        player.m_body.position = player.transform.position + lead;
    }
    public static void Reset() { ride = null; pace = 0; recent = 0; }
    public static bool IsTrain(Rigidbody body) => body != null &&
        (body.GetComponent<RailBody>() || body.GetComponent<FlatbedDeck>());
    // The rail object under the feet.
    public static Transform Body => ride;
    // The train an object belongs to.
    public static ZDO TrainOf(Transform body)
    {
        if (body == null) return null;
        ZDO zdo = null;
        if (body.GetComponentInParent<FlatbedDeck>() is { } deck) zdo = Flatbed.Find(deck.Key);
        else
        {
            var rail = body.GetComponentInParent<RailBody>();
            var view = rail != null ? rail.GetComponent<ZNetView>() : null;
            zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        }
        // An object that is not a locomotive is looked up through the train pulling it.
        return zdo == null ? null : Train.Trains().Contains(zdo) ? zdo : Train.Pulling(zdo.m_uid);
    }
    // A fast ride that ended is written down, with who moves the train.
    static void Left(Transform was, string why)
    {
        // The last frame's pace or the fastest of the last second, whichever is higher.
        var left = Mathf.Max(pace, Time.time - recentAt <= Moving ? recent : 0f);
        pace = 0; recent = 0;
        if (was is null || left < Moving) return;
        var train = rideTrain != null && rideTrain.IsValid() ? rideTrain : null;
        string holder = train == null ? "its train is not known" : train.IsOwner() && !Simulation.Remote ? "this game moves it"
            : $"{RailAsk.Who(train.GetOwner())} moves it and this game draws it";
        var doing = train != null ? Follow.Now(train.m_uid) : null;
        Health.Write($"rail: the player left {rideName} at {RailAsk.Spot(Player.m_localPlayer.transform.position)}, up to {left:0.0} m/s in the last second, {why}, {holder}{(doing != null ? ", " + doing : "")}");
    }
}
