/*
 * Ready-made rhythms for both reminders. Standard equals AppModel's first-run values, so it shows
 * as chosen on a first run. Intervals are minutes and rests are seconds, inside Limits.
 */
namespace PingQi.Core;

public enum BreakPreset { Standard, Focus, Frequent }

public static class Presets
{
    public static BreakPreset[] All { get; } = { BreakPreset.Standard, BreakPreset.Focus, BreakPreset.Frequent };

    public static int Interval(BreakPreset preset, ReminderKind kind) => Rhythm(preset, kind).Minutes;

    public static int Rest(BreakPreset preset, ReminderKind kind) => Rhythm(preset, kind).Seconds;

    public static string Title(BreakPreset preset) => preset switch
    {
        BreakPreset.Focus => Lang.S("专注", "Focus"),
        BreakPreset.Frequent => Lang.S("多歇", "Frequent"),
        _ => Lang.S("标准", "Standard"),
    };

    /// <summary>Both rhythms in one line, such as "Eyes every 20 min for 20 sec, stand every 45 min for 2 min".</summary>
    public static string Detail(BreakPreset preset)
    {
        var (eyes, stand) = (Rhythm(preset, ReminderKind.Eyes), Rhythm(preset, ReminderKind.Stand));
        var (eyesRest, standRest) = (ClockFormat.Words(eyes.Seconds), ClockFormat.Words(stand.Seconds));
        return Lang.Chinese
            ? $"眼睛每 {eyes.Minutes} 分钟放松 {eyesRest}，每 {stand.Minutes} 分钟站起来 {standRest}"
            : $"Eyes every {eyes.Minutes} min for {eyesRest}, stand every {stand.Minutes} min for {standRest}";
    }

    /// <summary>The interval in minutes and the rest in seconds of one reminder in one preset.</summary>
    private static (int Minutes, int Seconds) Rhythm(BreakPreset preset, ReminderKind kind) => (preset, kind) switch
    {
        (BreakPreset.Focus, ReminderKind.Eyes) => (30, 30),
        (BreakPreset.Focus, _) => (60, 180),
        (BreakPreset.Frequent, ReminderKind.Eyes) => (15, 20),
        (BreakPreset.Frequent, _) => (30, 60),
        (_, ReminderKind.Eyes) => (20, 20),
        _ => (45, 120),
    };
}
