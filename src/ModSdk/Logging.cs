// Part of the mod's own helper library (soldavex.ModSdk): leveled logging.
using System;
using BepInEx.Configuration;

namespace soldavex.ModSdk
{
    /// <summary>
    /// A single shared instance writes leveled messages to Unity's log, each prefixed with the
    /// logger's name and the message's level.
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// The order matters: Write logs a message when its level is at or below LogLevel, so None
        /// silences everything and Trace lets everything through.
        /// </summary>
        public enum LogLevels { None, Error, Warning, Info, Debug, Trace }

        // Exists from the start: static initializers read it before Initialize runs.
        public static readonly Logging Instance = new Logging();
        string m_name = "ModSdk";
        public LogLevels LogLevel { get; set; } = LogLevels.Info;

        /// <summary>
        /// Changes the shared instance in place, so code that already holds Instance sees the new
        /// level and name.
        /// </summary>
        public static Logging Initialize(LogLevels level, string name)
        {
            Instance.LogLevel = level;
            Instance.m_name = name;
            return Instance;
        }

        // SettingChanged handler of the LogLevel entry.
        public static void ChangeLogging(object sender, EventArgs e)
        {
            // Senders of any other type are ignored, so this handler only has an effect for a
            // ConfigEntry<LogLevels>.
            if (sender is ConfigEntry<LogLevels> entry) Instance.LogLevel = entry.Value;
        }

        public bool Testing() => LogLevel >= LogLevels.Trace;

        /// <summary>
        /// Example: with LogLevel at Info, Error, Warning and Info messages are written, while
        /// Debug and Trace are dropped.
        /// </summary>
        void Write(LogLevels level, string message) { if (level <= LogLevel) UnityEngine.Debug.Log($"[{m_name}] {level}: {message}"); }

        public void Error(string message) => Write(LogLevels.Error, message);
        /// <summary>
        /// A null exception is written with an empty message.
        /// </summary>
        public void Error(Exception e) => Write(LogLevels.Error, e?.ToString());
        public void Warning(string message) => Write(LogLevels.Warning, message);
        public void Info(string message) => Write(LogLevels.Info, message);
        public void Debug(string message) => Write(LogLevels.Debug, message);
        public void Trace(string message) => Write(LogLevels.Trace, message);
    }

    public static class ModVariables
    {
        public const Logging.LogLevels DebugLogLevel = Logging.LogLevels.Debug;
    }
}
