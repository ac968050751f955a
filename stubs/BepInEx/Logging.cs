// Stand-in for BepInEx logging: named log sources writing to the console and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging;

/// <summary>A named log source. Each line reads "[Level:Source] text".</summary>
public class ManualLogSource
{
    static readonly object s_lock = new object();
    static string s_openedPath;

    /// <summary>The log file: LogOutput.log under the BepInEx root.</summary>
    public static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

    public string SourceName { get; }

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public void LogInfo(object data) { Write("Info", data); }
    public void LogWarning(object data) { Write("Warning", data); }

    void Write(string level, object data)
    {
        string line = "[" + level + ":" + SourceName + "] " + data;
        lock (s_lock)
        {
            Console.WriteLine(line);
            string path = LogPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Like the loader, each process starts the log file afresh.
                if (s_openedPath != path)
                {
                    File.WriteAllText(path, "");
                    s_openedPath = path;
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
