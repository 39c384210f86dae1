// Stand-in for BepInEx 5's logging (ManualLogSource, Logger, LogLevel): one console line per call.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Writes the console line itself and then hands the event to every listener. In
            // BepInEx the source only raises LogEvent, and the console line comes from a console
            // listener when one is attached.
            Console.WriteLine(args.ToString());
            foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners)) listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
