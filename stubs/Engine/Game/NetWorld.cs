// Stand-in for the game's zones, input by button name and transform sync (ZoneSystem, GlobalKeys, ZInput, ZSyncTransform); the game is the host, written from the mod's callers only.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Imitates the game's zone grid, global keys, named input and transform sync. GetZone divides a
/// position into 64-unit zones centred on the origin, so x 31.9 falls in zone 0 and x 32 in zone 1.
/// Each ZoneSystem Update refills m_zones with the square of zones within m_activeArea - 1 +
/// m_activeDistantArea of the reference zone, which is 5 by 5 with the defaults. Global keys are
/// stored lower-cased, with an optional value after the first space. ZInput looks names up in
/// s_buttons and reads or presses the matching key through Input. In LateUpdate, ZSyncTransform has
/// the owner write its transform into the ZDO and every other machine read it back; because
/// GetRelativePosition always returns false here, the owner always clears the SyncTransform
/// connection.
/// </summary>
public enum GlobalKeys { NoBuildCost, NoCraftCost, NoPortals, NoBossPortals, NoMap, PlayerDamage, EnemyDamage, activeBosses }

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int x, y;
        public SectorIndex(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(SectorIndex o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is SectorIndex s && Equals(s);
        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
        public static bool operator ==(SectorIndex a, SectorIndex b) => a.Equals(b);
        public static bool operator !=(SectorIndex a, SectorIndex b) => !a.Equals(b);
        public override string ToString() => $"({x}, {y})";
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    /// <summary>Flat ground at this height, unless the host gives m_heightAt.</summary>
    public float m_groundHeight;
    public Func<Vector3, float> m_heightAt;
    public int m_activeArea = 2, m_activeDistantArea = 1;
    public readonly Dictionary<Vector2i, float> m_zones = new();
    readonly Dictionary<string, string> m_globalKeys = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The zones this machine keeps loaded: around the reference position, distant ones included.</summary>
    void Update()
    {
        m_zones.Clear();
        var center = GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        int r = m_activeArea - 1 + m_activeDistantArea;
        for (int x = -r; x <= r; x++)
            for (int y = -r; y <= r; y++) m_zones[new Vector2i(center.x + x, center.y + y)] = Time.time;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static SectorIndex GetSectorIndex(Vector3 point) { var z = GetZone(point); return new SectorIndex(z.x, z.y); }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zone) =>
        ZNetScene.InActiveArea(zone, GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero), true);
    public bool IsZoneReadyForType(Vector2i zone, ZDO.ObjectType type) => IsZoneLoaded(zone);

    public float GetGroundHeight(Vector3 p) => m_heightAt != null ? m_heightAt(p) : m_groundHeight;

    // ---- global keys: lower-case names, with an optional value after a space ("activebosses 2")
    static string Name(GlobalKeys key) => key.ToString().ToLowerInvariant();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(Name(key));
    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeys.TryGetValue(Name(key), out var text)) return false;
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }
    public void SetGlobalKey(string name)
    {
        var parts = name.ToLowerInvariant().Split(new[] { ' ' }, 2);
        m_globalKeys[parts[0]] = parts.Length > 1 ? parts[1] : "";
    }
    public List<string> GetGlobalKeys()
    {
        var list = new List<string>();
        foreach (var kv in m_globalKeys) list.Add(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
        return list;
    }
    public void ResetGlobalKeys(IEnumerable<string> keys) { m_globalKeys.Clear(); foreach (var k in keys) SetGlobalKey(k); }
}

/// <summary>The game's input by button name, read from UnityEngine.Input through a name → key table.</summary>
public class ZInput
{
    static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();
    /// <summary>Host-facing: whether a gamepad counts as the device in use.</summary>
    public static bool GamepadActive;

    public static readonly Dictionary<string, KeyCode> s_buttons = new(StringComparer.Ordinal)
    {
        ["Use"] = KeyCode.E, ["AltPlace"] = KeyCode.LeftShift, ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl,
        ["Run"] = KeyCode.LeftShift, ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Remove"] = KeyCode.Mouse2,
        ["BuildMenu"] = KeyCode.Mouse1, ["Hide"] = KeyCode.R, ["Sit"] = KeyCode.X, ["AutoRun"] = KeyCode.Q, ["ToggleWalk"] = KeyCode.C,
        ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M, ["Menu"] = KeyCode.Escape, ["Chat"] = KeyCode.Return,
        ["Hotbar1"] = KeyCode.Alpha1, ["Hotbar2"] = KeyCode.Alpha2, ["Hotbar3"] = KeyCode.Alpha3, ["Hotbar4"] = KeyCode.Alpha4,
        ["Hotbar5"] = KeyCode.Alpha5, ["Hotbar6"] = KeyCode.Alpha6, ["Hotbar7"] = KeyCode.Alpha7, ["Hotbar8"] = KeyCode.Alpha8,
        ["JoyButtonA"] = KeyCode.JoystickButton0, ["JoyButtonB"] = KeyCode.JoystickButton1, ["JoyButtonX"] = KeyCode.JoystickButton2,
        ["JoyButtonY"] = KeyCode.JoystickButton3, ["JoyLBumper"] = KeyCode.JoystickButton4, ["JoyRBumper"] = KeyCode.JoystickButton5,
        ["JoyBack"] = KeyCode.JoystickButton6, ["JoyMenu"] = KeyCode.JoystickButton7, ["JoyLStick"] = KeyCode.JoystickButton8,
        ["JoyRStick"] = KeyCode.JoystickButton9, ["JoyDPadUp"] = KeyCode.JoystickButton10, ["JoyDPadDown"] = KeyCode.JoystickButton11,
        ["JoyDPadLeft"] = KeyCode.JoystickButton12, ["JoyDPadRight"] = KeyCode.JoystickButton13, ["JoyLStickUp"] = KeyCode.JoystickButton14,
        ["JoyLStickDown"] = KeyCode.JoystickButton15, ["JoyLStickLeft"] = KeyCode.JoystickButton16, ["JoyLStickRight"] = KeyCode.JoystickButton17,
        ["JoyJump"] = KeyCode.JoystickButton0, ["JoyUse"] = KeyCode.JoystickButton2, ["JoyAltPlace"] = KeyCode.JoystickButton4,
        ["JoyRemove"] = KeyCode.JoystickButton1, ["JoySit"] = KeyCode.JoystickButton3, ["JoyHide"] = KeyCode.JoystickButton9,
    };

    public static KeyCode KeyOf(string name) => name != null && s_buttons.TryGetValue(name, out var k) ? k : KeyCode.None;
    /// <summary>Host-facing: binds a button name to a key.</summary>
    public static void Bind(string name, KeyCode key) => s_buttons[name] = key;
    /// <summary>Host-facing: presses / lets go of the button's key.</summary>
    public static void Press(string name) { var k = KeyOf(name); if (k != KeyCode.None) Input.Press(k); }
    public static void Release(string name) { var k = KeyOf(name); if (k != KeyCode.None) Input.Release(k); }

    public static bool GetButton(string name) { var k = KeyOf(name); return k != KeyCode.None && Input.GetKey(k); }
    public static bool GetButtonDown(string name) { var k = KeyOf(name); return k != KeyCode.None && Input.GetKeyDown(k); }
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
    public static bool IsGamepadActive() => GamepadActive;
}

/// <summary>Keeps an object's place in its ZDO: the owner writes it each frame, the others draw it from there.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale, m_characterParentSync;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Character m_character;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_character = GetComponent<Character>();
    }

    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner()) OwnerSync(zdo);
        else SyncPosition(zdo, Time.deltaTime);
    }

    void OwnerSync(ZDO zdo)
    {
        if (GetRelativePosition(zdo, out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel))
        {
            zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, parent);
            zdo.Set(ZDOVars.s_attachJoint, attachJoint ?? "");
            zdo.Set(ZDOVars.s_relPos, relativePos);
            zdo.Set(ZDOVars.s_relRot, relativeRot);
            zdo.Set(ZDOVars.s_velHash, relativeVel);
        }
        else zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
    }

    /// <summary>Where the object stands relative to what carries it; false when nothing does.</summary>
    public bool GetRelativePosition(ZDO zdo, out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        parent = ZDOID.None; attachJoint = ""; relativePos = Vector3.zero; relativeRot = Quaternion.identity; relativeVel = Vector3.zero;
        return false;
    }

    /// <summary>Draws a copy owned elsewhere where its ZDO says, relative to its parent when it has one and follows it.</summary>
    public void SyncPosition(ZDO zdo, float dt)
    {
        ZDOID parent = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
        if (m_characterParentSync && !parent.IsNone())
        {
            GameObject carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(parent) : null;
            if (carrier != null)
            {
                if (m_syncPosition) transform.position = carrier.transform.TransformPoint(zdo.GetVec3(ZDOVars.s_relPos, Vector3.zero));
                if (m_syncRotation) transform.rotation = carrier.transform.rotation * zdo.GetQuaternion(ZDOVars.s_relRot, Quaternion.identity);
                return;
            }
        }
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_syncScale) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
    }
}
