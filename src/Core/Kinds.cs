/*
 * The two reminder kinds and their fixed texts. ReminderKind doubles as the slot index in
 * AppModel's two-slot arrays, so Eyes stays 0 and Stand stays 1. Every text is read through
 * Lang.S at call time, so a language switch shows at the next read.
 */
namespace PingQi.Core;

public enum ReminderKind { Eyes, Stand }

/// <summary>Names, prompts and instructions for each reminder kind, in the current language.</summary>
public static class Kinds
{
    /// <summary>Eyes first, then Stand, the same order as the slots.</summary>
    public static ReminderKind[] All { get; } = { ReminderKind.Eyes, ReminderKind.Stand };

    /// <summary>A fixed ASCII key that does not change with the language.</summary>
    public static string Key(ReminderKind kind) => kind == ReminderKind.Eyes ? "eyes" : "stand";

    public static string Title(ReminderKind kind) =>
        kind == ReminderKind.Eyes ? Lang.S("眼睛休息", "Eye rest") : Lang.S("站起来活动", "Stand and move");

    /// <summary>The word before the rest length, as in "Every 20 min · rest 20 sec".</summary>
    public static string RestVerb(ReminderKind kind) =>
        kind == ReminderKind.Eyes ? Lang.S("放松", "rest") : Lang.S("活动", "move");

    /// <summary>The rest titles that one rest after another cycles through.</summary>
    public static string[] Prompts(ReminderKind kind) => kind == ReminderKind.Eyes
        ? new[]
        {
            Lang.S("看向窗外远处", "Look out of the window, far away"),
            Lang.S("找一样 6 米外的东西看", "Find something 6 meters away"),
            Lang.S("让眼睛松一松", "Let your eyes go soft"),
        }
        : new[]
        {
            Lang.S("站起来走一走", "Stand up and walk"),
            Lang.S("去倒一杯水", "Go and get a glass of water"),
            Lang.S("伸展一下肩和背", "Stretch your shoulders and back"),
        };

    /// <summary>The rest title while no prompt has been chosen yet.</summary>
    public static string OverlayTitle(ReminderKind kind) =>
        kind == ReminderKind.Eyes ? Lang.S("看看远处", "Look far away") : Lang.S("离开椅子", "Leave the chair");

    public static string Instruction(ReminderKind kind) => kind == ReminderKind.Eyes
        ? Lang.S("看向约 6 米外，眨眨眼，让眼睛换一个距离。", "Look about 6 meters away and blink, so the eyes change distance.")
        : Lang.S("站起来，走一走，伸展一下再回来。", "Stand up, walk a little and stretch, then come back.");
}
