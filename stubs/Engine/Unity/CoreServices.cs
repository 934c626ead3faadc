// Stand-in for UnityEngine's Input, KeyCode, Application, Debug, Resources, Screen, Cursor, LayerMask, HumanBodyBones (the engine is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine {

public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
    Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
    UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
    AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
    JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15,
    JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
}

// Keyboard/mouse state. The host presses and releases keys (Press/Release); a down or up edge is seen for one frame:
// the frame running when it happened, or else the next frame (and, between frames, right away).
public static class Input {
    static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>(), s_up = new Dictionary<KeyCode, int>();
    static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
    static float s_scroll;
    static int s_scrollFrame = -1;

    static int EdgeFrame => Engine.InFrame ? Time.frameCount : Time.frameCount + 1;
    static bool Now(int frame) => frame == Time.frameCount && Engine.InFrame || frame == Time.frameCount + 1 && !Engine.InFrame;

    // ---- host setters ----
    public static void Press(KeyCode key) { if (s_held.Add(key)) s_down[key] = EdgeFrame; }
    public static void Release(KeyCode key) { if (s_held.Remove(key)) s_up[key] = EdgeFrame; }

    public static Vector2 mouseScrollDelta => Now(s_scrollFrame) ? new Vector2(0, s_scroll) : Vector2.zero;
    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.TryGetValue(key, out int f) && Now(f);
    public static float GetAxis(string axisName) {
        if (axisName == "Mouse ScrollWheel") return mouseScrollDelta.y;
        // An axis name with no stored value gives 0 here, unlike Unity, which throws an
        // ArgumentException for an axis that is not set up in the input manager.
        return s_axes.TryGetValue(axisName, out float v) ? v : 0f;
    }
}

public enum RuntimePlatform {
    OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16,
    WebGLPlayer = 17, PS4 = 25, XboxOne = 27, Switch = 32, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, LinuxServer = 43, WindowsServer = 44, OSXServer = 45,
}
public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static bool isBatchMode { get; set; }
    public static string version { get; set; } = "0.0.0";
    /// <summary>
    /// platform is picked from the host's operating system and is always one of the three player
    /// values; Unity reports the platform the game really runs on.
    /// </summary>
    public static RuntimePlatform platform { get; set; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

    // Every URL the program asked to open, in order (the host reads it).
    public static readonly List<string> OpenedUrls = new List<string>();
    /// <summary>
    /// The URL is only recorded and logged here, where Unity opens it with the system's handler.
    /// </summary>
    public static void OpenURL(string url) { OpenedUrls.Add(url); Debug.Log("OpenURL: " + url); }

    /// <summary>
    /// Nothing in this class raises quitting, unlike Unity, which raises it when the player is
    /// about to quit.
    /// </summary>
    public static event Action quitting;
    public static event LogCallback logMessageReceived;
    public static event LogCallback logMessageReceivedThreaded;
    internal static void RaiseLog(string condition, string stackTrace, LogType type) {
        logMessageReceived?.Invoke(condition, stackTrace, type);
        logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }
}

// Log lines go to the console (standard output), as the player log would have them.
public static class Debug {
    static readonly object s_lock = new object();
    static void Write(LogType type, string message, string stack = "") {
        string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
        lock (s_lock) System.Console.WriteLine(prefix + message);
        try { Application.RaiseLog(message, stack, type); } catch (Exception) {}
    }
    public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.ToString(), exception.StackTrace ?? "");
}

public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T), true).Cast<T>().ToArray();
    /// <summary>
    /// Each Load overload returns null in this stub, unlike Unity, which loads the asset at that
    /// path under a Resources folder.
    /// </summary>
    public static T Load<T>(string path) where T : Object => null;
    public static Object Load(string path) => null;
    public static Object Load(string path, Type systemTypeInstance) => null;
}

public static class Screen {
    /// <summary>
    /// width and height are fixed values that the host may set, where Unity reports the real screen
    /// or window size and offers no setter.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public struct LayerMask {
    // The fixed layer table of the host game (the names src/ asks for, plus Unity's built-in ones).
    static readonly string[] s_names = new string[32];
    static LayerMask() {
        string[] named = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item",
            "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume",
            "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
        for (int i = 0; i < 32; i++) s_names[i] = named[i];
    }
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
    public static int NameToLayer(string layerName) {
        if (string.IsNullOrEmpty(layerName)) return -1;
        for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
        return -1;
    }
    public static int GetMask(params string[] layerNames) {
        int mask = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public enum HumanBodyBones {
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
    LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes,
    LeftEye, RightEye, Jaw, LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
    LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
    LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
    RightIndexProximal, RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
    RightRingProximal, RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone,
}
}
