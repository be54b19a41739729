/*
 * The allowed ranges of every number the user can set. The reminder ranges hold the defaults
 * (20 min / 20 s and 45 min / 120 s) and every preset's values; AppModel clamps edits and loaded
 * values to them, and RestDuration caps a penalised rest at the rest range's maximum.
 */
namespace PingQi.Core;

/// <summary>A closed range of whole numbers.</summary>
public readonly record struct IntRange(int Min, int Max)
{
    public int Clamp(int value) => Math.Clamp(value, Min, Max);
}

/// <summary>Ranges for the quiet-hours clock, the intervals (minutes) and the rests (seconds).</summary>
public static class Limits
{
    /// <summary>Minutes after midnight, 00:00 to 23:59.</summary>
    public static IntRange DayMinutes { get; } = new(0, 24 * 60 - 1);
    public static IntRange EyesInterval { get; } = new(5, 120);
    public static IntRange EyesRest { get; } = new(10, 120);
    public static IntRange StandInterval { get; } = new(15, 180);
    public static IntRange StandRest { get; } = new(30, 600);

    public static IntRange Interval(ReminderKind kind) => kind == ReminderKind.Eyes ? EyesInterval : StandInterval;
    public static IntRange Rest(ReminderKind kind) => kind == ReminderKind.Eyes ? EyesRest : StandRest;
}
