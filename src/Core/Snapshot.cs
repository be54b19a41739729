/*
 * What AppModel keeps across a restart, and the JSON file that holds it. A new Snapshot carries
 * AppModel's first-run values, so a missing or unreadable file starts the app on its defaults.
 * Times are seconds since the Unix epoch; the per-kind arrays have two slots, Eyes then Stand.
 */
using System.IO;
using System.Text.Json;

namespace PingQi.Core;

public sealed class Snapshot
{
    public bool EyesEnabled { get; set; } = true;
    public int EyesIntervalMinutes { get; set; } = 20;
    public int EyesRestSeconds { get; set; } = 20;
    public bool StandEnabled { get; set; } = true;
    public int StandIntervalMinutes { get; set; } = 45;
    public int StandRestSeconds { get; set; } = 120;
    public bool SoundEnabled { get; set; } = true;
    public bool QuietEnabled { get; set; }
    public int QuietStartMinutes { get; set; } = 22 * 60;
    public int QuietEndMinutes { get; set; } = 8 * 60;
    public bool PenaltyEnabled { get; set; } = true;
    public string? WallpaperKey { get; set; } = "builtin:mist";
    public string? Language { get; set; }
    public string? Theme { get; set; }
    public string? Skin { get; set; }
    public double? PauseUntil { get; set; }
    public int[] Penalty { get; set; } = new int[2];
    public int[] Snoozes { get; set; } = new int[2];
    public bool[] Held { get; set; } = new bool[2];
    public int?[] PromptIndex { get; set; } = new int?[2];
    public double?[] NextFire { get; set; } = new double?[2];
    public double?[] RestEnd { get; set; } = new double?[2];
    public double?[] FrozenCountdown { get; set; } = new double?[2];
    public double?[] FrozenRest { get; set; } = new double?[2];
    public double?[] LockRest { get; set; } = new double?[2];
}

/// <summary>The snapshot file in the user's application-data folder.</summary>
public static class SnapshotStore
{
    /// <summary>Read at every call, so the folder follows the environment the process has now.</summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PingQi", "state.json");

    public static Snapshot Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(FilePath)) ?? new Snapshot();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Snapshot();
        }
    }

    public static void Save(Snapshot snapshot)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(snapshot));
    }
}
