// Stand-in for the game's Splatform platform layer (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;

namespace Splatform {
    /// <summary>A user on a platform, written "Platform_id".</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID> {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID) {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);
        public static PlatformUserID None => default;

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }

    public interface IUser {
        PlatformUserID PlatformUserID { get; }
        string DisplayName { get; }
    }

    public interface IDistributionPlatform {
        IUser LocalUser { get; }
    }

    public sealed class LocalUser : IUser {
        public PlatformUserID PlatformUserID { get; set; }
        public string DisplayName { get; set; }
    }

    public sealed class LocalPlatform : IDistributionPlatform {
        public LocalUser User { get; } = new LocalUser { PlatformUserID = new PlatformUserID("Steam", "76561190000000001"), DisplayName = "Player" };
        public IUser LocalUser => User;
    }

    public static class PlatformManager {
        private static readonly LocalPlatform Platform = new LocalPlatform();
        public static IDistributionPlatform DistributionPlatform => Platform;
    }

    /// <summary>The machine's graphics preferences, read by key; unset keys give the default.</summary>
    public static class PlatformPrefs {
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    }
}
