// Stand-in for the mod loader's logging (BepInEx.Logging): log sources whose lines go to the console and to listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    /// <summary>
    /// Lines go straight to Logger.Lines and the console here; in BepInEx a source raises a log
    /// event that the registered listeners receive.
    /// </summary>
    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    private static readonly object s_lock = new object();

    // Stand-in only: every full line logged so far (thread-safe), so tests can read the log.
    public static LogLines Lines { get; } = new LogLines();

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        // This stub only constructs the source, while BepInEx also adds it to Logger.Sources.
        var source = new ManualLogSource(sourceName);
        return source;
    }

    internal static void Write(LogLevel level, string source, object data)
    {
        string line = $"[{LevelName(level),-7}:{source}] {data}";
        lock (s_lock)
        {
            Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }

    private static string LevelName(LogLevel level)
    {
        foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
            if ((level & l) != 0) return l.ToString();
        return level.ToString();
    }
}

// Stand-in only: the list behind Logger.Lines; enumerating it walks a snapshot.
public sealed class LogLines : IReadOnlyList<string>
{
    private readonly List<string> m_lines = new List<string>();

    public int Count { get { lock (m_lines) return m_lines.Count; } }
    public string this[int index] { get { lock (m_lines) return m_lines[index]; } }
    public string[] ToArray() { lock (m_lines) return m_lines.ToArray(); }
    internal void Add(string line) { lock (m_lines) m_lines.Add(line); }

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)ToArray()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
