/*
 * Turns seconds into the texts the cards, the rest ring and the tray show. Countdowns round up, so
 * a fresh 20 s rest reads 0:20 and the clock reaches 0:00 only at the end.
 */
namespace PingQi.Core;

public static class ClockFormat
{
    /// <summary>m:ss, or h:mm:ss from an hour up.</summary>
    public static string Short(double seconds)
    {
        var total = (int)Math.Ceiling(Math.Max(0, seconds));
        return total >= 3600
            ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
            : $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// The tray tooltip's time: a rest's countdown, or the whole minutes until the next reminder.
    /// </summary>
    public static string Menu(double seconds, bool resting)
    {
        if (resting) return Short(seconds);
        var minutes = Math.Max(1, (int)Math.Ceiling(seconds / 60));
        if (minutes < 60) return Lang.S($"{minutes} 分钟", $"{minutes} min");
        var (hours, rest) = (minutes / 60, minutes % 60);
        return rest == 0 ? Lang.S($"{hours} 小时", $"{hours} h") : Lang.S($"{hours} 小时 {rest} 分钟", $"{hours} h {rest} min");
    }

    /// <summary>A length in words, such as "2 min" or "1 min 30 sec".</summary>
    public static string Words(int seconds)
    {
        var (minutes, rest) = (seconds / 60, seconds % 60);
        if (minutes == 0) return Lang.S($"{rest} 秒", $"{rest} sec");
        return rest == 0 ? Lang.S($"{minutes} 分钟", $"{minutes} min") : Lang.S($"{minutes} 分 {rest} 秒", $"{minutes} min {rest} sec");
    }
}
