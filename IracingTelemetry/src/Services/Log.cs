/*
 * Appends timestamped, levelled lines to one file per run under Documents\IracingTelemetry\logs.
 * Init creates the folder and picks a file named by its start time; until it succeeds, every write
 * is dropped. All writes share one lock and swallow I/O errors, so logging never throws to
 * callers.
 */
using System;
using System.IO;

namespace IracingTelemetry.Services
{
    /// <summary>
    /// Простой файловый лог — приложение оконное и без консоли, stdout нигде не видно.
    /// Файл: %USERPROFILE%\Documents\IracingTelemetry\logs\session-<дата>.log
    /// Запись синхронна (файл крошечный — пара строк/сек).
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serializes appends from concurrent callers so that lines do not interleave.
        /// </summary>
        private static readonly object Gate = new();
        private static string _file = "";
        public static string Directory { get; private set; } = "";

        /// <summary>
        /// Calling it again starts a new file; if it fails, any previous file stays in use.
        /// </summary>
        public static void Init(string appVersion)
        {
            try
            {
                Directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "IracingTelemetry", "logs");
                System.IO.Directory.CreateDirectory(Directory);
                _file = Path.Combine(Directory, $"session-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                Info("=== iRacing Telemetry v" + appVersion + " ===");
                Info($"OS: {Environment.OSVersion} · x64={Environment.Is64BitOperatingSystem} · .NET {Environment.Version}");
            }
            catch { /* лог не критичен */ }
        }

        public static void Info(string message) => Write("INFO", message);
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Warn(string message) => Write("WARN", message);
        /// <summary>
        /// The exception's full text goes on the lines after the message.
        /// </summary>
        public static void Error(string message, Exception? ex = null) =>
            Write("ERROR", ex == null ? message : $"{message}\n{ex}");

        private static void Write(string level, string message)
        {
            // Empty until Init sets it, so messages logged before Init are lost.
            if (_file.Length == 0) return;
            try
            {
                lock (Gate)
                    File.AppendAllText(_file, $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch { /* лог не критичен */ }
        }
    }
}
