// Stand-in for BepInEx's ManualLogSource: lines go to stderr and to BepInEx/LogOutput.log, as the loader's listeners do.
using System;
using System.IO;

namespace BepInEx.Logging;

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
}

public class ManualLogSource
{
    private static readonly object FileLock = new object();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string line = $"[{level,-7}:{SourceName,10}] {data}";
        Console.Error.WriteLine(line);
        // One lock for every source, so lines from threads never interleave in the file.
        lock (FileLock)
        {
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // a locked or read-only log must not break the caller; the console still has the line
            }
        }
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
