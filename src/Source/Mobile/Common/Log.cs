/*
 * Sends each message to Android logcat and, once a main storage path is set, also appends it to a
 * daily log file in that path's "Log" folder. Every Write overload passes its arguments to the
 * three-argument Write, which builds the text from the message and the exception. The file writer
 * and its file name are static state shared by all threads and guarded by one lock. The writer is
 * reopened whenever the date-based file name changes, and dropped after a failed write so the next
 * call opens it again. Shutdown disposes the writer under the same lock, and a later Write reopens
 * it.
 */
using System;
using System.IO;

namespace Alnotor
{
    public static class Log
    {
        public enum LogType { Debug, Info, Warning, Error }

        const string Tag = "MOBILESMARTS";
        static readonly object _lock = new object();
        static StreamWriter _writer;
        static string _fileName;

        public static void Write(string message) => Write(message, null, LogType.Info);

        public static void Write(Exception ex) => Write(null, ex, LogType.Error);

        public static void Write(string message, Exception ex) => Write(message, ex, LogType.Error);

        public static void Write(string message, LogType type) => Write(message, null, type);

        public static void Write(string message, Exception ex, LogType type)
        {
            // Message "Save" with an exception gives "Save: " plus the exception text. An
            // exception alone gives its ToString(), and a message alone is used unchanged.
            var text = ex == null ? message : message == null ? ex.ToString() : message + ": " + ex;
            // Logcat comes before the path check, so messages written before the main path is
            // configured still reach logcat, though not the file.
            LogCat(text, Tag, type);
            var mainPath = Warehouse.PathConfiguration.MainPath;
            if (string.IsNullOrEmpty(mainPath))
            {
                return;
            }
            var now = DateTime.Now;
            lock (_lock)
            {
                try
                {
                    // One file per calendar day, named yyyy-MM-dd.log. The first write after
                    // midnight produces a different name, so the comparison below closes
                    // yesterday's writer and opens a new file.
                    var fileName = Path.Combine(mainPath, "Log", now.ToString("yyyy-MM-dd") + ".log");
                    if (_writer == null || fileName != _fileName)
                    {
                        _writer?.Dispose();
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                        // Append keeps the lines already written that day. ReadWrite sharing lets
                        // other readers open the file while this writer holds it. AutoFlush pushes
                        // each line to the file as soon as it is written.
                        _writer = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                        _fileName = fileName;
                    }
                    // Each line holds the time with milliseconds, the LogType name and the
                    // composed text.
                    _writer.WriteLine($"{now:HH:mm:ss.fff} {type} {text}");
                }
                catch (Exception e)
                {
                    // Disposing may fail again after an I/O error, and that failure is swallowed
                    // so the writer can still be reset below.
                    try
                    {
                        _writer?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    // With the writer cleared, the next Write builds a new one. The failure itself
                    // is reported only to logcat.
                    _writer = null;
                    LogCat("Log file write failed: " + e.Message, Tag, LogType.Error);
                }
            }
        }

        public static void LogCat(string msg, string tag) => LogCat(msg, tag, LogType.Info);

        public static void LogCatDiag(string msg) => LogCat(msg, Tag + "_DIAG", LogType.Debug);

        /// <summary>
        /// Maps LogType to the Android log level. Error, and any value not listed, goes to the
        /// error level.
        /// </summary>
        static void LogCat(string msg, string tag, LogType type)
        {
            if (type == LogType.Debug) global::Android.Util.Log.Debug(tag, msg);
            else if (type == LogType.Info) global::Android.Util.Log.Info(tag, msg);
            else if (type == LogType.Warning) global::Android.Util.Log.Warn(tag, msg);
            else global::Android.Util.Log.Error(tag, msg);
        }

        /// <summary>
        /// Takes the same lock as Write, so the writer is never disposed while a line is being
        /// written.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
