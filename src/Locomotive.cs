namespace Belvodex;

using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Random = UnityEngine.Random;

public static class LocoLayout
{
    public const float Lift = 0.9f;
    // The big wheels' radius in the view.
    public const float BigRadius = 0.85f;
    // The crank's radius on the big wheel.
    public const float Crank = 0.28f;
    public const float MainRod = 1.2f;
    public const float RodX = 0.9f;
    public const float MainX = 1f;
    // The eccentric's circle, its rod, and the valve head the rod ends at.
    public const float Eccentric = 0.12f, EccentricRod = 1.5f, ValveX = 1.16f, ValveY = 1.3f;
    public const float CylinderFront = 0.5f;
    public const float GaugeSweep = 120f;

    public static readonly Vector3 BigAxle = new(0, 1.19f, -1.8f);
    public static readonly Vector3 Seat = new(0, 2.85f, -2.45f), Chimney = new(0, 5.25f, 1.45f);
    public static readonly Vector3 Lever = new(0.72f, 2.46f, -1.45f), SpeedLever = new(-0.72f, 2.46f, -1.45f);
    public static readonly Vector3 Whistle = new(-0.25f, 4.43f, -0.7f), WhistleLever = new(-0.195f, 3.81f, -0.7f);
    public static readonly Vector3 Panel = new(0, 3.45f, -0.925f), PanelSize = new(1, 0.42f, 0.04f);
    public static readonly Vector3[] Gauges = { new(-0.24f, 2.97f, -0.963f), new(0.24f, 2.97f, -0.963f) };
    public static readonly Vector3 NameBoard = new(0.64f, 3.18f, 0.45f), NameBoardSize = new(0.04f, 0.36f, 1.2f);
    public static readonly Vector3 Firebox = new(0, 2.4f, 0.37f), FireDoor = new(0.8f, 2.53f, 0.37f), FireGlow = new(0.95f, 2.6f, 0.37f);
    public static readonly Vector3[] Cores =
    {
        new(0.6f, 2.42f, -0.43f), new(0.6f, 2.42f, 1.17f), new(-0.6f, 2.42f, -0.43f), new(-0.6f, 2.42f, 1.17f),
    };
    // The cow catcher, low in front of the buffer beam, and its box.
    public static readonly Vector3 CatcherCenter = new(0, 0.45f, 3.4f), CatcherSize = new(2.2f, 0.9f, 0.8f);
}

/// What the axles feel of the engine: every part of it turns at a rate that is a share of the wheels', so one number drives the
/// whole group.
public class RailDrive : MonoBehaviour
{
    // Main/crossheads/eccentrics/valves: indexed 0 = starboard (+x), 1 = port.
    public Transform[] m_mainRods = new Transform[2], m_crossheads = new Transform[2],
        m_eccentricRods = new Transform[2], m_valveRods = new Transform[2];
    public ParticleSystem[] m_steam = new ParticleSystem[2];
    public RailMotion m_motion;
    public int m_axle;

    private readonly int[] m_strokes = { -1, -1 };
    private static readonly float[] Sides = { 1f, -1f };
    // The two sides' cranks are at right angles.
    private static readonly float[] Phases = { 0f, 90f };

    private void LateUpdate()
    {
        // The motion may not be set yet.
        if (!m_motion)
        {
            return;
        }
        float angle = m_motion.Angle(m_axle);
        for (int side = 0; side < 2; side++)
        {
            Place(side, angle + Phases[side]);
        }
    }

    /// A point on the big wheel at (angle) of it, this many meters off the axle.
    private static Vector3 Around(float angle, float radius) => LocoLayout.BigAxle + Quaternion.Euler(angle, 0, 0) * new Vector3(0, 0, radius);

    private void Place(int i, float angle)
    {
        float side = Sides[i];

        // The main rod runs from the crank to the crosshead, which slides level with the axle.
        Vector3 crank = Around(angle, LocoLayout.Crank);
        // The crosshead slides level with the axle, so its reach along the track is the rod length
        // less the crank's drop, by Pythagoras. Example: a drop of 0.28 gives sqrt(1.44 − 0.0784)
        // ≈ 1.167.
        float drop = crank.y - LocoLayout.BigAxle.y, reach = Mathf.Sqrt(LocoLayout.MainRod * LocoLayout.MainRod - drop * drop);
        Vector3 crosshead = new(0, LocoLayout.BigAxle.y, crank.z + reach);
        Aim(m_mainRods[i], side * LocoLayout.MainX, crank, crosshead);
        Put(m_crossheads[i], side * LocoLayout.RodX, crosshead);
        // The eccentric, 90 ahead of the crank, drives the valve rod at the valve's height.
        Vector3 eccentric = Around(angle + 90, LocoLayout.Eccentric);
        // The valve head sits at ValveY, so its reach along the track comes from the rod length
        // and the height it climbs.
        Vector3 eye = new(0, LocoLayout.ValveY,
            eccentric.z + Mathf.Sqrt(LocoLayout.EccentricRod * LocoLayout.EccentricRod - (LocoLayout.ValveY - eccentric.y) * (LocoLayout.ValveY - eccentric.y)));
        Aim(m_eccentricRods[i], side * LocoLayout.ValveX, eccentric, eye);
        Put(m_valveRods[i], side * LocoLayout.ValveX, eye);

        // One puff per half turn of each crank, out of that side's steam.
        int stroke = Mathf.FloorToInt(Mathf.Repeat(angle, 360) / 180);
        if (stroke != m_strokes[i])
        {
            // The -1 start keeps a puff from firing on the first frame; below 0.3 speed the engine
            // puffs nothing.
            if (m_strokes[i] >= 0 && m_motion.Speed > 0.3f)
            {
                Puff(i, side);
            }
            m_strokes[i] = stroke;
        }
    }

    private static void Put(Transform part, float x, Vector3 at)
    {
        if (part)
        {
            part.localPosition = new(x, at.y, at.z);
        }
    }

    /// A rod whose local +z runs along it, from one point to the other.
    private static void Aim(Transform rod, float x, Vector3 from, Vector3 to)
    {
        if (rod)
        {
            rod.localPosition = new(x, from.y, from.z);
            rod.localRotation = Quaternion.LookRotation(new Vector3(0, to.y - from.y, to.z - from.z), Vector3.up);
        }
    }

    private void Puff(int i, float side)
    {
        var steam = m_steam[i];
        if (!steam)
        {
            return;
        }
        // More and faster steam the faster the engine is going, thrown out to its side.
        float speed = Mathf.Clamp01(m_motion.Speed / 10);
        Vector3 back = transform.rotation * new Vector3(side, -0.3f, 0.2f);
        // Three puffs at rest up to seven at 10 speed and over.
        for (int n = 3 + Mathf.RoundToInt(speed * 4), j = 0; j < n; j++)
        {
            ParticleSystem.EmitParams puff = new()
            {
                position = steam.transform.position,
                applyShapeToPosition = false,
                velocity = back * Random.Range(0.8f, 1.6f) + Random.insideUnitSphere * 0.3f,
            };
            steam.Emit(puff, 1);
        }
    }
}

/// The reporting: the post that opens the feedback window.
public static class Feedback
{
    public const string Prefab = "bf_feedback_post";

    /// An older rail saved the reports in BepInEx's own folder. The folder is deleted at startup, since nothing writes there
    /// anymore.
    public static void DeleteSaved()
    {
        string folder = Path.Combine(Paths.BepInExRootPath, "feedback");
        if (!Directory.Exists(folder))
        {
            return;
        }
        try
        {
            // Recursive, so the reports inside go with the folder.
            Directory.Delete(folder, true);
            RailPlugin.Log.LogInfo($"rail feedback: deleted the reports an older rail saved in {folder}");
        }
        // A report still open elsewhere keeps the folder; leaving it is not worth failing over.
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            RailPlugin.Log.LogWarning($"rail feedback: the reports an older rail saved in {folder} are not deleted: {reason.Message}");
        }
    }
}

/// The post itself: its hover names it and its use, its use opens the feedback window for the local player.
public class FeedbackPost : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() => $"{Text.Get("piece_feedback_post")}\n{Text.Get("action_feedback_site")}";

    public string GetHoverName() => Text.Get("piece_feedback_post");

    public float GetHoverOffset() => 0;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer)
        {
            return false;
        }
        FeedbackWindow.Open();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
