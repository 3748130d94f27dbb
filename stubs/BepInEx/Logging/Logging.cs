// Stand-in of BepInEx.Logging (BepInEx 5, assembly BepInEx), written from the mod's callers in src/.
// ManualLogSource prints "[Level  :    Source] message" to Console.Out and, once Paths points into a folder,
// appends the same line to <BepInExRootPath>/LogOutput.log like BepInEx's disk log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }

        event EventHandler<LogEventArgs> LogEvent;
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }

        public LogLevel Level { get; protected set; }

        public ILogSource Source { get; protected set; }

        public override string ToString()
        {
            return $"[{Level,-7}:{Source.SourceName,10}] {Data}";
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // BepInEx's own Log only raises LogEvent, and the listeners in Logger.Listeners print
            // and save it under their level filters; this stub writes every level straight to the
            // console and disk file.
            Logger.Write(args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    public static class Logger
    {
        private static readonly object Gate = new object();
        private static StreamWriter _disk;
        private static string _diskPath;

        /// <summary>
        /// A plain list in this stub; in BepInEx, adding a source to Sources also subscribes to its
        /// LogEvent.
        /// </summary>
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Gate)
            {
                Sources.Add(source);
            }
            return source;
        }

        internal static void Write(LogEventArgs args)
        {
            string line = args.ToString();
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                WriteDisk(line);
            }
        }

        // LogOutput.log under the BepInEx folder, opened anew when Paths moves to another folder.
        private static void WriteDisk(string line)
        {
            string root = Paths.BepInExRootPath;
            if (!Paths.RootSet || string.IsNullOrEmpty(root))
            {
                return;
            }
            try
            {
                string path = Path.Combine(root, "LogOutput.log");
                if (_disk == null || _diskPath != path)
                {
                    _disk?.Dispose();
                    Directory.CreateDirectory(root);
                    var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    _disk = new StreamWriter(stream) { AutoFlush = true };
                    _diskPath = path;
                }
                _disk.WriteLine(line);
            }
            catch (IOException)
            {
                _disk = null;
                _diskPath = null;
            }
        }
    }
}
