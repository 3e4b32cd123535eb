using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Valdaren.Shared;

/// <summary>Logging that suits a game mod: one ManualLogSource, and [Warning] messages kept
/// meaning something is actually broken.</summary>
internal static class SharedLog
{
    private static ManualLogSource _source;

    public static ManualLogSource Source
    {
        // Created lazily under this assembly's name unless a caller has set one first.
        get => _source ?? (_source = BepInEx.Logging.Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name));
        set => _source = value;
    }

    private static readonly HashSet<string> Logged = new HashSet<string>();

    /// <summary>True the first time a key is seen since the game started. The key groups
    /// related messages.</summary>
    public static bool First(string key)
    {
        // Null keys share the empty-string slot. The set only grows, so a key fires once per
        // process.
        return Logged.Add(key ?? string.Empty);
    }

    /// <summary>Logs once per key: a recurring problem stays visible without drowning the log.</summary>
    public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
    {
        if (!First(key)) return;
        // A logging failure is swallowed, and the key stays used, so it is not retried.
        try { Source.Log(level, message); } catch { }
    }

    /// <summary>The key for a warning that should appear once. Finer keys per exception type
    /// when there's one, so a new kind of failure is still heard about.</summary>
    public static string KeyFor(string key, Exception e)
    {
        // For example, key "Fog" with an InvalidOperationException thrown in Apply gives
        // "Fog:System.InvalidOperationException:Apply".
        return e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;
    }
}
