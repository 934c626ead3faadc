using UnityEngine;

namespace Belvodex;

/// <summary>Lives on Network.Session and drives what the railway does every frame.</summary>
public class Simulation : MonoBehaviour
{
    /// <summary>Whether another machine steps the trains, and this game only draws them.</summary>
    public static bool Remote { get; private set; }

    // The console command is the game's for good, once it is added
    private static bool commands;
    // The wagons renamed by a restart are mended once the world is in
    private bool mended;

    private void Start()
    {
        if (!commands) { commands = true; RailAsk.AddCommands(); }
        if (ZNetScene.instance != null) Impact.Find(ZNetScene.instance.m_prefabs);
    }

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        float dt = Time.deltaTime;
        // A game of another version than the server's moves nothing, it waits for the server's machines
        Remote = !RailPlugin.InSync;

        long begun = Health.Begin();
        if (Network.IsServer)
        {
            // What a restart changed is put right before any train moves
            FarTrack.Settle();
            Mend.Settle();
            if (!mended && ZDOMan.instance.m_objectsByID.Count > 0) { mended = true; Mend.Run(); }
        }
        Graph.Update();
        Health.End(Health.Part.Graph, begun);

        // Riders and the player are measured before the trains move, and carried after
        Riders.Before();
        Carry.Before();
        foreach (ZDO loco in Train.Trains())
        {
            if (!loco.IsValid()) continue;
            begun = Health.Begin();
            if (loco.IsOwner() && !Remote)
            {
                var bodies = Train.Step(loco, dt);
                if (bodies != null) Impact.Hit(loco, bodies);
                Health.End(Health.Part.Trains, begun);
            }
            else
            {
                Follow.Step(loco, dt);
                Health.End(Health.Part.Follow, begun);
            }
        }
        Riders.After();
        Carry.After();

        begun = Health.Begin();
        Flatbed.Update();
        Flatbed.Follow();
        DeckBed.Follow();
        Health.End(Health.Part.Flatbed, begun);

        begun = Health.Begin();
        RailMap.Update();
        Health.End(Health.Part.Map, begun);

        if (Network.IsServer)
        {
            begun = Health.Begin();
            Flatbed.ServerTick();
            RailPortal.ServerOpen();
            RailPortal.ServerPair();
            Referee.Tick();
            TrainName.ServerTick();
            Settings.Watch();
            Health.End(Health.Part.Server, begun);
        }

        begun = Health.Begin();
        Bodies.Heal();
        Health.End(Health.Part.Bodies, begun);

        Watch.Tick();
        RailAsk.Tick();
        Text.KeepWords();
    }
}
