// Stand-in for BepInEx's logging (BepInEx is the host; written from the mod's callers only).
using System;
using System.IO;

namespace BepInEx.Logging {
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    /// <summary>A named log: each line goes to the console as "[Level: Source] message" and is
    /// appended to BepInEx/LogOutput.log under Paths.BepInExRootPath.</summary>
    public class ManualLogSource : IDisposable {
        private static readonly object Gate = new object();

        /// <summary>Host setting: whether lines are written to the console too.</summary>
        public static bool ToConsole = true;
        /// <summary>Raised for every line (source, level, message), for the host.</summary>
        public static event Action<ManualLogSource, LogLevel, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public void Log(LogLevel level, object data) {
            string message = data?.ToString() ?? "";
            string line = $"[{level}: {SourceName}] {message}";
            lock (Gate) {
                if (ToConsole) System.Console.WriteLine(line);
                try {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
                catch (IOException) { }
            }
            Logged?.Invoke(this, level, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() { }
    }
}
