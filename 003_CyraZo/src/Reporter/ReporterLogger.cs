using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using CyraZo.Extensions;
using CyraZo.IO;

namespace CyraZo.Reporter
{
    /// <summary>
    /// Writes each record to this run's file under ConfigIO.Folder\Logs as it is logged, so the
    /// file holds everything up to a crash. Records that come after Exit are dropped.
    /// </summary>
    public static class ReporterLogger
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;
        private static string _logFile;
        private static bool _exited;

        public static void Info(string message, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "")
        {
            Write("INFO", message, file, member);
        }

        public static void Error(Exception e, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "")
        {
            Write("ERROR", e?.ToString(), file, member);
        }

        public static void Exit()
        {
            lock (_lock)
            {
                _exited = true;
                _writer?.Dispose();
                _writer = null;
            }
        }

        /// <summary>
        /// Copies this run's records into the folder. Returns the file written, or null when there
        /// is nothing to copy or it could not be written.
        /// </summary>
        public static string SaveReportsTo(string folder)
        {
            lock (_lock)
            {
                try
                {
                    _writer?.Flush();
                    if (_logFile == null || !File.Exists(_logFile))
                        return null;
                    var target = new FileInfo(Path.Combine(folder, "CyraZo-" + Path.GetFileName(_logFile)))
                        .GetUniqueFileInDir();
                    File.Copy(_logFile, target.FullName);
                    return target.FullName;
                }
                catch
                {
                    return null;
                }
            }
        }

        private static void Write(string level, string message, string file, string member)
        {
            lock (_lock)
            {
                if (_exited)
                    return;
                try
                {
                    if (_writer == null)
                    {
                        var folder = Directory.CreateDirectory(Path.Combine(ConfigIO.Folder, "Logs"));
                        _logFile = new FileInfo(Path.Combine(folder.FullName,
                            DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log")).GetUniqueFileInDir().FullName;
                        _writer = new StreamWriter(_logFile, false, Encoding.UTF8) { AutoFlush = true };
                    }

                    _writer.WriteLine(
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Path.GetFileNameWithoutExtension(file)}.{member}: {message}");
                }
                catch
                {
                    // A record that cannot be written is dropped; logging never stops the program.
                }
            }
        }
    }
}
