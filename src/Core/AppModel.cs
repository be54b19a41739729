/*
 * Keeps the state and timing of two reminders, Eyes and Stand, in two-slot arrays indexed by
 * (int)kind, and drives them from a one-second DispatcherTimer that calls Refresh. At any moment
 * each reminder is counting toward nextFire, resting until restEnds, or holding seconds frozen by
 * a pause or a screen lock. Pause, Resume, SetScreenLocked and ApplyFrozen move those seconds
 * between the slots. Postponing or ending a rest early raises a per-kind penalty level, which
 * shortens the next interval and lengthens the next rest. Each mutator saves a snapshot through
 * SnapshotStore, then raises Changed and SyncPanels so the UI reads the display strings again. The
 * timer is bound to the dispatcher of whichever thread calls Start.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PingQi.Core;

/// <summary>
/// Two reminders on a one-second clock that survives lock and sleep, with their state saved across restarts.
/// </summary>
public sealed class AppModel
{
    /// <summary>
    /// The single instance is built on first access, and its constructor already loads and saves
    /// state.
    /// </summary>
    public static AppModel Shared { get; } = new();

    /// <summary>
    /// Slot 0 is saved and loaded as the Eyes fields and slot 1 as the Stand fields, so (int)kind
    /// must match that order.
    /// </summary>
    private readonly bool[]      enabled         = { true, true };
    private readonly int[]       intervalMinutes = { 20, 45 };
    private readonly int[]       restSeconds     = { 20, 120 };
    /// <summary>
    /// Number of dodges, from 0 to 4, capped by RecordDodge and clamped on load; it scales both
    /// EffectiveInterval and RestDuration.
    /// </summary>
    private readonly int[]       penaltyLevel    = new int[2];
    /// <summary>
    /// Postponements in the current round; CanSnooze refuses a third while penalties are on, and a
    /// finish or reset sets it back to zero.
    /// </summary>
    private readonly int[]       snoozeCount     = new int[2];
    /// <summary>
    /// A held rest stays open after its end time until the user ends it: IsResting treats it as
    /// resting, and Refresh never auto-finishes it.
    /// </summary>
    private readonly bool[]      heldRest        = new bool[2];
    private readonly int?[]      promptIndex     = new int?[2];
    /// <summary>
    /// Absolute UTC times; null means not armed. BeginRest clears nextFire and every frozen slot,
    /// so a kind is either counting or resting, not both.
    /// </summary>
    private readonly DateTime?[] nextFire        = new DateTime?[2];
    private readonly DateTime?[] restEnds        = new DateTime?[2];
    /// <summary>
    /// Seconds left, stored while a pause is active instead of an absolute time, so a pause does
    /// not use up the countdown.
    /// </summary>
    private readonly double?[]   frozenCountdown = new double?[2];
    private readonly double?[]   frozenRest      = new double?[2];
    /// <summary>
    /// Rest seconds left, frozen by a screen lock; kept apart from frozenRest so unlocking and
    /// ending a pause each thaw only their own seconds.
    /// </summary>
    private readonly double?[]   lockFrozenRest  = new double?[2];

    private bool      soundEnabled = true;
    private bool      quietEnabled;
    private int       quietStartMinutes = 22 * 60;
    private int       quietEndMinutes   = 8 * 60;
    private bool      penaltyEnabled    = true;
    private string    wallpaperKey      = "builtin:mist";
    private ThemeChoice theme;
    private AppSkin   skin;

    /// <summary>
    /// The one instant every display read compares against, so one render never mixes two clock
    /// readings; Refresh and each mutator move it forward.
    /// </summary>
    public DateTime   Tick { get; private set; } = DateTime.UtcNow;

    private DateTime? pauseUntil;
    private bool      screenLocked;
    private bool      started;
    private DispatcherTimer? timer;
    /// <summary>
    /// Starts true so the setters and Load/Normalize inside the constructor write nothing before
    /// the state has been clamped.
    /// </summary>
    private bool      suppressPersist = true;

    /// <summary>
    /// Order matters: load raw values, then clamp them and repair stale times, and only then allow
    /// and perform the first save of the cleaned state.
    /// </summary>
    private AppModel()
    {
        Load();
        Normalize();
        suppressPersist = false;
        Persist();
    }

    /// <summary>Fired on every change; the UI layer subscribes and re-renders.</summary>
    public event Action? Changed;

    /// <summary>Asks the UI layer to re-sync the panel.</summary>
    public Action<AppModel>? SyncPanels { get; set; }

    /// <summary>Opening a rest: the presenter subscribes and puts up the card (title plus instruction).</summary>
    public Action<string, string>? Notify { get; set; }

    // MARK: - Settings writable from the UI (each persists and notifies)

    public bool SoundEnabled
    {
        get => soundEnabled;
        set { if (soundEnabled == value) return; soundEnabled = value; Persist(); Changed?.Invoke(); }
    }

    public bool QuietEnabled
    {
        get => quietEnabled;
        set { if (quietEnabled == value) return; quietEnabled = value; Persist(); Changed?.Invoke(); }
    }

    /// <summary>
    /// The value is clamped before the comparison, so an out-of-range input that clamps to the
    /// current value neither saves nor notifies.
    /// </summary>
    public int QuietStartMinutes
    {
        get => quietStartMinutes;
        set { var v = Limits.DayMinutes.Clamp(value); if (v == quietStartMinutes) return; quietStartMinutes = v; Persist(); Changed?.Invoke(); }
    }

    public int QuietEndMinutes
    {
        get => quietEndMinutes;
        set { var v = Limits.DayMinutes.Clamp(value); if (v == quietEndMinutes) return; quietEndMinutes = v; Persist(); Changed?.Invoke(); }
    }

    public bool PenaltyEnabled
    {
        get => penaltyEnabled;
        set { if (penaltyEnabled == value) return; penaltyEnabled = value; Persist(); Changed?.Invoke(); }
    }

    public string WallpaperKey
    {
        get => wallpaperKey;
        set { if (wallpaperKey == value) return; wallpaperKey = value; Persist(); Changed?.Invoke(); }
    }

    public ThemeChoice Theme
    {
        get => theme;
        set { if (theme == value) return; theme = value; Persist(); Changed?.Invoke(); }
    }

    public AppSkin Skin
    {
        get => skin;
        set { if (skin == value) return; skin = value; Persist(); Changed?.Invoke(); }
    }

    /// <summary>
    /// The language is held by Lang.Choice rather than a field here; it is still saved with the
    /// snapshot through Lang.Key.
    /// </summary>
    public LanguageChoice LanguageChoice
    {
        get => Lang.Choice;
        set { if (Lang.Choice == value) return; Lang.Choice = value; Persist(); Changed?.Invoke(); }
    }

    // MARK: - Reads by kind

    public bool IsEnabled(ReminderKind kind) => enabled[(int)kind];
    public int IntervalMinutes(ReminderKind kind) => intervalMinutes[(int)kind];
    public int RestSeconds(ReminderKind kind) => restSeconds[(int)kind];

    public void SetEnabled(ReminderKind kind, bool isOn)
    {
        var i = (int)kind;
        if (enabled[i] == isOn) return;
        enabled[i] = isOn;
        // Enabling while paused leaves every slot null; after the pause ends, Refresh's
        // else-branch arms nextFire because nothing is pending or frozen.
        if (isOn)
        {
            // Arm a freshly enabled reminder unless we're paused or already counting
            if (nextFire[i] is null && restEnds[i] is null && !IsPaused)
                nextFire[i] = DateTime.UtcNow.AddSeconds(Interval(kind));
        }
        else
        {
            ClearRest(kind);
            nextFire[i] = null;
            frozenCountdown[i] = null;
            SyncPanel();
        }
        Persist(); Changed?.Invoke();
    }

    public void SetIntervalMinutes(ReminderKind kind, int value)
    {
        var i = (int)kind;
        var v = Limits.Interval(kind).Clamp(value);
        // Example: going from 45 to 30 minutes with the next reminder 40 minutes away moves it to
        // 30 minutes from now, but one 10 minutes away is left alone.
        if (v == intervalMinutes[i]) return;
        intervalMinutes[i] = v;
        // Tick down sooner right away if the pending next is beyond the new interval
        if (nextFire[i] is { } n && (n - DateTime.UtcNow).TotalSeconds > Interval(kind))
            nextFire[i] = DateTime.UtcNow.AddSeconds(Interval(kind));
        // Paused and holding a countdown: shrink the countdown too so it doesn't look stuck
        if (frozenCountdown[i] is { } fc && fc > Interval(kind)) frozenCountdown[i] = Interval(kind);
        Persist(); Changed?.Invoke();
    }

    public void SetRestSeconds(ReminderKind kind, int value)
    {
        var i = (int)kind;
        var v = Limits.Rest(kind).Clamp(value);
        // The check below compares against RestDuration, which includes the penalty, so a
        // penalized rest may stay longer than the new base length.
        if (v == restSeconds[i]) return;
        restSeconds[i] = v;
        // Currently resting beyond the new length: shorten it from now
        if (restEnds[i] is { } e && (e - DateTime.UtcNow).TotalSeconds > RestDuration(kind))
            restEnds[i] = DateTime.UtcNow.AddSeconds(RestDuration(kind));
        Persist(); Changed?.Invoke();
    }

    // MARK: - Clock and power

    public void Start()
    {
        // The guard keeps the system-event handlers from being attached twice; the immediate
        // Refresh updates state without waiting for the first tick.
        if (started) return;
        started = true;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            (_, _) => Refresh(), Dispatcher.CurrentDispatcher);
        timer.Start();
        Refresh();
    }

    /// <summary>
    /// Detaches the handlers, stops the clock and saves the current state.
    /// </summary>
    public void Stop()
    {
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        timer?.Stop();
        Persist();
    }

    /// <summary>
    /// Lock and disconnect reasons mean locked, and unlock and connect reasons mean unlocked; all
    /// other reasons map to null and are ignored.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Events arrive off the UI thread; UI state hops back to the main thread (WPF Dispatcher)
        var locked = e.Reason switch
        {
            SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect => true,
            SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect => false as bool?,
            _ => null
        };
        if (locked is { } value) OnUi(() => SetScreenLocked(value));
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // The two checks are independent; each marshals its work to the UI thread so the model is
        // only touched there.
        if (e.Mode == PowerModes.Suspend) OnUi(Persist);       // save just before sleep
        if (e.Mode == PowerModes.Resume) OnUi(Refresh);        // back from sleep: refresh at once
    }

    /// <summary>
    /// With no running WPF application the null-conditional drops the action and nothing runs.
    /// </summary>
    private static void OnUi(Action action) =>
        Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>Lets the UI layer re-sync the panel.</summary>
    private void SyncPanel() => SyncPanels?.Invoke(this);

    // MARK: - Optional sound cue

    private void PlayChime()
    {
        // The chime plays only from BeginRest's automatic path, and only while sound is on.
        if (!soundEnabled) return;
        System.Media.SystemSounds.Asterisk.Play();
    }

    // MARK: - Display strings

    /// <summary>One-line status under the title: pause, all off, lock, Do Not Disturb, or the normal hint.</summary>
    public string HeaderSubtitle
    {
        get
        {
            // Checks run in priority order: an active pause wins over both-off, lock and quiet
            // hours, so only the first matching line shows.
            if (IsPaused && pauseUntil is { } until)
            {
                // pauseUntil is UTC and is shown in local time as hours and minutes.
                var t = until.ToLocalTime().ToString("HH:mm");
                return Lang.Chinese ? $"暂停到 {t}" : $"Paused until {t}";
            }
            if (!IsEnabled(ReminderKind.Eyes) && !IsEnabled(ReminderKind.Stand))
                return Lang.S("两个提醒都关着", "Both reminders are off");
            if (screenLocked) return Lang.S("锁屏时先不弹出", "Waiting while the screen is locked");
            if (IsQuiet(DateTime.Now)) return Lang.S("免打扰中，到点不弹出", "Do Not Disturb. Nothing pops up");
            return Lang.S("到点会弹出休息卡片", "A rest card appears when it’s time");
        }
    }

    /// <summary>The tray tooltip: the resting countdown first, otherwise whichever is soonest.</summary>
    public string TrayText
    {
        get
        {
            // Order of checks: all off, then paused, then the rest ending soonest, then the
            // reminder due soonest, else just the name.
            var name = Lang.S("屏憩", "PingQi");
            if (!IsEnabled(ReminderKind.Eyes) && !IsEnabled(ReminderKind.Stand))
                return Lang.S($"{name} · 提醒已关闭", $"{name} · reminders off");
            if (IsPaused) return Lang.S($"{name} · 已暂停", $"{name} · paused");
            if (RestingPriority is { } resting)
            {
                var time = ClockFormat.Menu(RestRemaining(resting), true);
                return Lang.Chinese ? $"{name} · {Kinds.Title(resting)}还剩 {time}" : $"{name} · {time} left in {Kinds.Title(resting)}";
            }
            if (UpcomingPriority is { } soon)
            {
                var time = ClockFormat.Menu(TimeUntil(soon), false);
                return Lang.Chinese ? $"{name} · 距离{Kinds.Title(soon)} {time}" : $"{name} · {Kinds.Title(soon)} in {time}";
            }
            return name;
        }
    }

    /// <summary>Per-card status word (resting / paused / lock / DND adjust the label).</summary>
    public string PhaseLabel(ReminderKind kind)
    {
        // The first match wins, so a disabled card reads Off even while paused, and a resting card
        // reads Resting even during quiet hours.
        if (!IsEnabled(kind)) return Lang.S("未开启", "Off");
        if (IsPaused) return Lang.S("已暂停", "Paused");
        if (IsResting(kind)) return Lang.S("正在休息", "Resting");
        if (screenLocked) return Lang.S("锁屏后继续", "After unlock");
        if (IsQuiet(DateTime.Now)) return Lang.S("免打扰中", "Do Not Disturb");
        return Lang.S("距离下次", "Until next");
    }

    public string PrimaryLabel(ReminderKind kind)
    {
        var i = (int)kind;
        if (!IsEnabled(kind)) return Lang.S("已关闭", "Off");
        if (IsResting(kind)) return ClockFormat.Short(RestRemaining(kind));
        // While paused the live times are null, so the label shows the frozen seconds, preferring
        // a frozen rest over a frozen countdown.
        if (IsPaused)
        {
            if (frozenRest[i] is { } fr) return ClockFormat.Short(fr);
            if (frozenCountdown[i] is { } fc) return ClockFormat.Short(fc);
            return Lang.S("暂停", "Paused");
        }
        // --:-- shows when nothing is armed, for example just after enabling during a pause.
        return nextFire[i] is null ? "--:--" : ClockFormat.Short(TimeUntil(kind));
    }

    public string ScheduleLine(ReminderKind kind)
    {
        // Example: a 20-minute interval at penalty level 2 gives 1200 × 0.6 = 720 s, shown as
        // every 12 min, and a 20 s rest grows to 40 s.
        var every = Math.Max(1, (int)Math.Round(EffectiveInterval(kind) / 60));
        var length = ClockFormat.Words((int)Math.Round(RestDuration(kind)));
        var line = Lang.Chinese ? $"每 {every} 分钟 · {Kinds.RestVerb(kind)} {length}" : $"Every {every} min · {Kinds.RestVerb(kind)} {length}";
        var level = penaltyLevel[(int)kind];
        return penaltyEnabled && level > 0 ? Lang.Chinese ? $"{line} · 拖延 {level}" : $"{line} · postponed {level}" : line;
    }

    /// <summary>The page line under the progress bar: what you can still do, or the consequence you already created.</summary>
    public string? PenaltyNote(ReminderKind kind)
    {
        // A held rest past its end always gets its own line, even with penalties off; the
        // remaining checks apply only with penalties on.
        if (!IsResting(kind)) return null;
        if (heldRest[(int)kind] && RestRemaining(kind) <= 0) return Lang.S("时间到了，自己结束", "Time is up. End it yourself.");
        if (!penaltyEnabled) return null;
        if (!CanFinishRest(kind)) return Lang.S("过半才能结束", "End it after halfway");
        if (!CanSnooze(kind)) return Lang.S("这轮不能再稍后", "This round can’t be postponed again");
        var level = penaltyLevel[(int)kind];
        if (level > 0) return Lang.Chinese ? $"拖延 {level} 次，下次更早、休息更长" : $"Postponed {level} time{(level == 1 ? "" : "s")}. The next one comes sooner and lasts longer.";
        return Lang.S("稍后或提前结束会让下次更早、休息更长", "Postponing or ending early makes the next one sooner and longer.");
    }

    public string RestLine(ReminderKind kind)
    {
        var prompts = Kinds.Prompts(kind);
        // The stored index is bounds-checked against the prompt list, and the overlay title is the
        // fallback.
        return promptIndex[(int)kind] is { } idx && idx >= 0 && idx < prompts.Length ? prompts[idx] : Kinds.OverlayTitle(kind);
    }

    /// <summary>The resting reminder that ends soonest.</summary>
    private ReminderKind? RestingPriority =>
        Kinds.All.Where(IsResting).OrderBy(RestRemaining).Cast<ReminderKind?>().FirstOrDefault();

    /// <summary>Reminder due soonest among those counting down.</summary>
    private ReminderKind? UpcomingPriority =>
        Kinds.All.Where(k => IsEnabled(k) && !IsResting(k) && (nextFire[(int)k] is not null || (IsPaused && frozenCountdown[(int)k] is not null)))
            .OrderBy(TimeUntil).Cast<ReminderKind?>().FirstOrDefault();

    /// <summary>
    /// A paused kind reports its frozen seconds; otherwise it reports the seconds to nextFire,
    /// floored at 0, or 0 when nothing is armed.
    /// </summary>
    private double TimeUntil(ReminderKind kind)
    {
        var i = (int)kind;
        if (IsPaused && frozenCountdown[i] is { } frozen) return frozen;
        return nextFire[i] is { } next ? Math.Max(0, (next - Tick).TotalSeconds) : 0;
    }

    // MARK: - Persist

    private static double? ToUnix(DateTime? value) => value is { } d ? (d - DateTime.UnixEpoch).TotalSeconds : null;

    /// <summary>
    /// Times are saved as seconds since the Unix epoch, and ToUnix and FromUnix turn them back into
    /// UTC DateTimes.
    /// </summary>
    private static DateTime? FromUnix(double? value) => value is { } d ? DateTime.UnixEpoch.AddSeconds(d) : null;

    public void Persist()
    {
        // Skipped while the constructor is still loading, so half-normalized values are never
        // written.
        if (suppressPersist) return;
        var snapshot = new Snapshot
        {
            EyesEnabled = enabled[0], EyesIntervalMinutes = intervalMinutes[0], EyesRestSeconds = restSeconds[0],
            StandEnabled = enabled[1], StandIntervalMinutes = intervalMinutes[1], StandRestSeconds = restSeconds[1],
            SoundEnabled = soundEnabled, QuietEnabled = quietEnabled, QuietStartMinutes = quietStartMinutes, QuietEndMinutes = quietEndMinutes,
            PenaltyEnabled = penaltyEnabled, WallpaperKey = wallpaperKey, Language = Lang.Key(Lang.Choice),
            Theme = Themes.Key(theme), Skin = Skins.Key(skin), PauseUntil = ToUnix(pauseUntil)
        };
        // Per-kind slots go into parallel arrays in the snapshot, index for index with the fields
        // here.
        for (var i = 0; i < 2; i++)
        {
            snapshot.Penalty[i] = penaltyLevel[i]; snapshot.Snoozes[i] = snoozeCount[i];
            snapshot.Held[i] = heldRest[i]; snapshot.PromptIndex[i] = promptIndex[i];
            snapshot.NextFire[i] = ToUnix(nextFire[i]); snapshot.RestEnd[i] = ToUnix(restEnds[i]);
            snapshot.FrozenCountdown[i] = frozenCountdown[i]; snapshot.FrozenRest[i] = frozenRest[i];
            snapshot.LockRest[i] = lockFrozenRest[i];
        }
        SnapshotStore.Save(snapshot);
    }

    private void Load()
    {
        // Raw values are taken as stored; Normalize clamps intervals, rest lengths and quiet times
        // right after.
        var s = SnapshotStore.Load();
        enabled[0] = s.EyesEnabled; enabled[1] = s.StandEnabled;
        intervalMinutes[0] = s.EyesIntervalMinutes; intervalMinutes[1] = s.StandIntervalMinutes;
        restSeconds[0] = s.EyesRestSeconds; restSeconds[1] = s.StandRestSeconds;
        soundEnabled = s.SoundEnabled; quietEnabled = s.QuietEnabled;
        quietStartMinutes = s.QuietStartMinutes; quietEndMinutes = s.QuietEndMinutes;
        penaltyEnabled = s.PenaltyEnabled; wallpaperKey = Wallpapers.Normalized(s.WallpaperKey);
        Lang.Choice = Lang.Parse(s.Language); theme = Themes.Parse(s.Theme); skin = Skins.Parse(s.Skin);
        pauseUntil = FromUnix(s.PauseUntil);
        for (var i = 0; i < 2; i++)
        {
            var kind = (ReminderKind)i;
            // Penalty and snooze counts are clamped to the same ranges RecordDodge and CanSnooze
            // keep.
            penaltyLevel[i] = Math.Clamp(s.Penalty[i], 0, 4);
            snoozeCount[i] = Math.Clamp(s.Snoozes[i], 0, 2);
            heldRest[i] = s.Held[i];
            // Wraps a saved index into range even when it is negative or the prompt list has
            // changed size; with 5 prompts, -1 becomes ((-1 % 5) + 5) % 5 = 4.
            if (s.PromptIndex[i] is { } raw) { var count = Kinds.Prompts(kind).Length; promptIndex[i] = ((raw % count) + count) % count; }
            nextFire[i] = FromUnix(s.NextFire[i]);
            restEnds[i] = FromUnix(s.RestEnd[i]);
            frozenCountdown[i] = s.FrozenCountdown[i];
            frozenRest[i] = s.FrozenRest[i];
            lockFrozenRest[i] = s.LockRest[i];
        }
    }

    /// <summary>
    /// Repairs loaded state against the current time so a restart never opens with stale or
    /// contradictory timers.
    /// </summary>
    private void Normalize()
    {
        var now = DateTime.UtcNow;
        for (var i = 0; i < 2; i++)
        {
            var kind = (ReminderKind)i;
            intervalMinutes[i] = Limits.Interval(kind).Clamp(intervalMinutes[i]);
            restSeconds[i] = Limits.Rest(kind).Clamp(restSeconds[i]);
        }
        quietStartMinutes = Limits.DayMinutes.Clamp(quietStartMinutes);
        quietEndMinutes = Limits.DayMinutes.Clamp(quietEndMinutes);
        // Ended already, or anchored more than twelve hours out: back to running
        if (pauseUntil is { } pu && (pu <= now || (pu - now).TotalHours > 12))
        {
            pauseUntil = null;
            ApplyFrozen(now);
        }
        // Tick is set before the loop below because IsEnabled is the only check there that does
        // not read it.
        Tick = now;
        foreach (var kind in Kinds.All)
        {
            var i = (int)kind;
            // The last session ended in the middle of a lock: the rest carries on its remainder
            if (lockFrozenRest[i] is { } lf) { restEnds[i] = now.AddSeconds(lf); lockFrozenRest[i] = null; }
            // A rest that ended while the app was closed counts as finished unless it is held, and
            // the next reminder is anchored one interval after that end.
            if (restEnds[i] is { } end && end <= now && !heldRest[i]) { restEnds[i] = null; nextFire[i] ??= end.AddSeconds(Interval(kind)); }
            // A nextFire more than one interval plus 5 s away cannot come from normal scheduling,
            // for example after a clock change, so it is pulled back to one interval from now.
            if (nextFire[i] is { } next && (next - now).TotalSeconds > Interval(kind) + 5) nextFire[i] = now.AddSeconds(Interval(kind));
            // An enabled kind with no state at all is armed, but only when not paused.
            if (IsEnabled(kind) && nextFire[i] is null && restEnds[i] is null && frozenCountdown[i] is null && frozenRest[i] is null && pauseUntil is null)
                nextFire[i] = now.AddSeconds(Interval(kind));
            // While paused, an enabled kind with nothing pending gets a full interval frozen, so
            // it resumes counting when the pause ends.
            if (pauseUntil is not null && IsEnabled(kind) && frozenCountdown[i] is null && frozenRest[i] is null && nextFire[i] is null)
                frozenCountdown[i] = Interval(kind);
        }
    }

    // MARK: - Rest state

    public bool IsPaused => pauseUntil is { } until && until > Tick;
    /// <summary>
    /// A held rest stays resting after its end time; an unheld one stops counting as resting once
    /// Tick passes its end.
    /// </summary>
    public bool IsResting(ReminderKind kind) => restEnds[(int)kind] is { } end && (heldRest[(int)kind] || end > Tick);
    /// <summary>
    /// Remaining time is measured against Tick and floored at 0, so an overdue held rest shows 0.
    /// </summary>
    public double RestRemaining(ReminderKind kind) => restEnds[(int)kind] is { } end ? Math.Max(0, (end - Tick).TotalSeconds) : 0;

    /// <summary>
    /// Example: a 20 s base at level 2 gives 20 × (1 + 0.5 × 2) = 40 s; level 4 triples the base,
    /// and the result is capped at the kind's rest maximum.
    /// </summary>
    public double RestDuration(ReminderKind kind)
    {
        double baseSeconds = restSeconds[(int)kind];
        if (!penaltyEnabled) return baseSeconds;
        var level = Math.Min(4, penaltyLevel[(int)kind]);
        return Math.Min(Limits.Rest(kind).Max, baseSeconds * (1 + 0.5 * level));
    }

    /// <summary>
    /// Example: for a 40 s rest with 21 s left, 19 + 0.2 = 19.2 &lt; 20, so it is refused; at 20 s
    /// left, 20.2 &gt;= 20, so it is allowed. The 0.2 s absorbs tick jitter.
    /// </summary>
    public bool CanFinishRest(ReminderKind kind)
    {
        if (!IsResting(kind) || !penaltyEnabled) return true;
        var duration = RestDuration(kind);
        if (duration <= 0) return true;
        return duration - RestRemaining(kind) + 0.2 >= duration * 0.5;
    }

    /// <summary>
    /// With penalties off, snoozing is never limited here.
    /// </summary>
    public bool CanSnooze(ReminderKind kind) => !penaltyEnabled || snoozeCount[(int)kind] < 2;

    /// <summary>
    /// A preset counts as matching only if both reminders are enabled and both intervals and rest
    /// lengths equal the preset's.
    /// </summary>
    public bool Matches(BreakPreset preset)
    {
        foreach (var kind in Kinds.All)
            if (!IsEnabled(kind) || IntervalMinutes(kind) != Presets.Interval(preset, kind) || RestSeconds(kind) != Presets.Rest(preset, kind))
                return false;
        return true;
    }

    /// <summary>Switch to a preset rhythm: every reminder is enabled, any rest is dropped and the countdowns restart.</summary>
    public void Apply(BreakPreset preset)
    {
        // Every kind loses any rest, held or frozen, and gets a full fresh interval, frozen if a
        // pause is active.
        var now = DateTime.UtcNow;
        foreach (var kind in Kinds.All)
        {
            var i = (int)kind;
            enabled[i] = true;
            intervalMinutes[i] = Presets.Interval(preset, kind);
            restSeconds[i] = Presets.Rest(preset, kind);
            restEnds[i] = null;
            heldRest[i] = false;
            frozenRest[i] = null;
            lockFrozenRest[i] = null;
            // Inside a pause the interval goes into frozenCountdown so it starts counting only
            // once the pause ends.
            if (IsPaused)
            {
                frozenCountdown[i] = Interval(kind);
                nextFire[i] = null;
            }
            else
            {
                frozenCountdown[i] = null;
                nextFire[i] = now.AddSeconds(Interval(kind));
            }
        }
        Tick = now;
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    /// <summary>Freeze the countdowns (a missed reminder is not made up later); rest under way is frozen with what's left.</summary>
    public void Pause(int minutes)
    {
        // A zero or negative length does nothing, so a pause always lasts at least one minute.
        if (minutes <= 0) return;
        var now = DateTime.UtcNow;
        foreach (var kind in Kinds.All)
        {
            var i = (int)kind;
            if (restEnds[i] is { } end)
            {
                // The rest's remainder is frozen, so after the pause the same rest continues with
                // the same time left.
                frozenRest[i] = FrozenRemain(end, now, kind);
                restEnds[i] = null;
            }
            else if (lockFrozenRest[i] is { } lf)
            {
                // A rest frozen by the lock moves over to the pause
                frozenRest[i] = lf;
                lockFrozenRest[i] = null;
            }
            else if (nextFire[i] is { } next)
            {
                frozenCountdown[i] = Math.Max(0, (next - now).TotalSeconds);
                nextFire[i] = null;
            }
        }
        // Tick is set to the same now, so IsPaused is true for the save and notifications that
        // follow.
        pauseUntil = now.AddMinutes(minutes);
        Tick = now;
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    /// <summary>
    /// Clears the pause and thaws the frozen seconds from now; Refresh then fires anything already
    /// due, and the resumed state is saved.
    /// </summary>
    public void Resume()
    {
        pauseUntil = null;
        ApplyFrozen(DateTime.UtcNow);
        Refresh();
        Persist();
        SyncPanel();
    }

    /// <summary>
    /// Reset during a rest counts as dodging it, so the next interval starts already shortened by
    /// the raised level.
    /// </summary>
    public void Reset(ReminderKind kind)
    {
        var i = (int)kind;
        var interrupted = IsResting(kind);
        ClearRest(kind);
        snoozeCount[i] = 0;
        if (penaltyEnabled && interrupted) RecordDodge(kind);
        ScheduleNext(kind, EffectiveInterval(kind));
        Tick = DateTime.UtcNow;
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    // MARK: - The rest itself

    public void BeginQuickRest()
    {
        // Prefers Eyes and falls back to Stand only when Eyes is disabled; the rest is held open
        // until the user ends it.
        var kind = IsEnabled(ReminderKind.Eyes) ? ReminderKind.Eyes : ReminderKind.Stand;
        if (!IsEnabled(kind) || IsResting(kind)) return;
        BeginRest(kind, userInitiated: true, holdsOpen: true);
    }

    /// <summary>
    /// A pause blocks even a user-started rest.
    /// </summary>
    public void BeginRest(ReminderKind kind, bool userInitiated, bool holdsOpen = false)
    {
        var i = (int)kind;
        if (!IsEnabled(kind) || IsPaused) return;
        // The automated path obeys the screen lock, Do Not Disturb, and a card already open; a user-started rest always begins.
        if (!userInitiated && (screenLocked || IsQuiet(DateTime.Now))) return;
        // An automatic trigger never replaces a rest that is already running for this kind.
        if (!userInitiated && restEnds[i] is not null) return;
        RotatePrompt(kind);
        var now = DateTime.UtcNow;
        // The length is taken from RestDuration at this moment, so the current penalty level is
        // locked in for this rest.
        restEnds[i] = now.AddSeconds(RestDuration(kind));
        nextFire[i] = null; frozenCountdown[i] = null; frozenRest[i] = null; lockFrozenRest[i] = null;
        // All other slots are cleared so the kind is only resting; holdsOpen decides whether
        // Refresh may end it automatically.
        heldRest[i] = holdsOpen;
        Tick = now;
        // Only the automatic path puts up a card and chimes; a user-started rest relies on the
        // caller's own UI.
        if (!userInitiated)
        {
            Notify?.Invoke(RestLine(kind), Kinds.Instruction(kind));
            PlayChime();
        }
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    /// <summary>
    /// Ending also schedules the next reminder from EffectiveInterval, which already reflects any
    /// dodge recorded here.
    /// </summary>
    public void FinishRest(ReminderKind kind, bool completed = false)
    {
        var i = (int)kind;
        // A rest within 0.2 s of its end counts as completed, matching the tolerance in
        // CanFinishRest.
        var naturalEnd = completed || (restEnds[i] is not null && RestRemaining(kind) <= 0.2);
        if (penaltyEnabled)
        {
            // A full rest clears the penalty; an early end is refused before the halfway mark and
            // otherwise raises the level by one.
            if (naturalEnd) penaltyLevel[i] = 0; else { if (!CanFinishRest(kind)) return; RecordDodge(kind); }
            snoozeCount[i] = 0;
        }
        ClearRest(kind);
        ScheduleNext(kind, EffectiveInterval(kind));
        Tick = DateTime.UtcNow;
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    /// <summary>
    /// Postponing counts as a dodge and a snooze; the caller's delay replaces the normal interval
    /// for this one round.
    /// </summary>
    public void Snooze(ReminderKind kind, int minutes)
    {
        var i = (int)kind;
        if (!IsResting(kind)) return;
        if (penaltyEnabled)
        {
            if (!CanSnooze(kind)) return;
            snoozeCount[i]++;
            RecordDodge(kind);
        }
        ClearRest(kind);
        // The delay is at least one minute, so zero or negative minutes still give a 60 s wait.
        ScheduleNext(kind, Math.Max(1, minutes) * 60);
        Tick = DateTime.UtcNow;
        Persist(); SyncPanel(); Changed?.Invoke();
    }

    /// <summary>
    /// The base interval in seconds, with no penalty applied.
    /// </summary>
    private double Interval(ReminderKind kind) => intervalMinutes[(int)kind] * 60.0;

    /// <summary>
    /// Example: 1200 s at level 2 gives 1200 × (1 − 0.4) = 720 s; level 4 gives 240 s; the result
    /// never drops below 60 s.
    /// </summary>
    private double EffectiveInterval(ReminderKind kind)
    {
        double baseSeconds = Interval(kind);
        if (!penaltyEnabled) return baseSeconds;
        var level = Math.Min(4, penaltyLevel[(int)kind]);
        return Math.Max(60, baseSeconds * (1 - 0.2 * level));
    }

    /// <summary>
    /// Capped at 4, the highest level the duration and interval formulas use.
    /// </summary>
    private void RecordDodge(ReminderKind kind) => penaltyLevel[(int)kind] = Math.Min(4, penaltyLevel[(int)kind] + 1);

    /// <summary>Arm the next countdown, unless paused in which case it goes to frozenCountdown and is unpaused later.</summary>
    private void ScheduleNext(ReminderKind kind, double delay)
    {
        // In a pause the delay is kept as frozen seconds so it does not count down until
        // ApplyFrozen.
        var i = (int)kind;
        if (IsPaused)
        {
            frozenCountdown[i] = delay;
            nextFire[i] = null;
            return;
        }
        frozenCountdown[i] = null;
        nextFire[i] = DateTime.UtcNow.AddSeconds(delay);
    }

    /// <summary>
    /// Clears every form of rest but leaves nextFire and frozenCountdown alone; callers schedule
    /// the next countdown themselves.
    /// </summary>
    private void ClearRest(ReminderKind kind)
    {
        var i = (int)kind;
        restEnds[i] = null; heldRest[i] = false; frozenRest[i] = null; lockFrozenRest[i] = null;
    }

    /// <summary>
    /// Steps to the next prompt in a cycle, starting at 0 the first time.
    /// </summary>
    private void RotatePrompt(ReminderKind kind)
    {
        var count = Kinds.Prompts(kind).Length;
        var i = (int)kind;
        promptIndex[i] = promptIndex[i] is { } current ? (current + 1) % count : 0;
    }

    private double FrozenRemain(DateTime end, DateTime now, ReminderKind kind)
    {
        var remaining = (end - now).TotalSeconds;
        // An unheld rest keeps at least 1 s so it is still running when thawed and does not end at
        // that instant; a held rest may freeze at 0 because it stays open anyway.
        return heldRest[(int)kind] ? Math.Max(0, remaining) : Math.Max(1, remaining);
    }

    /// <summary>
    /// A frozen rest takes priority over a frozen countdown; each thawed value becomes an absolute
    /// time counted from now.
    /// </summary>
    private void ApplyFrozen(DateTime now)
    {
        foreach (var kind in Kinds.All)
        {
            var i = (int)kind;
            if (frozenRest[i] is { } fr) { restEnds[i] = now.AddSeconds(fr); frozenRest[i] = null; }
            else if (frozenCountdown[i] is { } fc) { nextFire[i] = now.AddSeconds(fc); frozenCountdown[i] = null; }
        }
    }

    /// <summary>Only the which-is-resting state counts, so ordinary ticks don't jitter the layout.</summary>
    private string RestSignature => string.Join("|", Array.ConvertAll(Kinds.All, k => restEnds[(int)k] is null ? $"{Kinds.Key(k)}:-" : $"{Kinds.Key(k)}:rest"));

    /// <summary>
    /// Takes local time, unlike the UTC timers elsewhere, because quiet hours are wall-clock
    /// minutes.
    /// </summary>
    private bool IsQuiet(DateTime local)
    {
        // Equal start and end mean no quiet window, not a full day.
        if (!quietEnabled || quietStartMinutes == quietEndMinutes) return false;
        var clock = local.Hour * 60 + local.Minute;
        // Example: 22:00–08:00 is 1320 to 480 and wraps midnight, so 23:30 (1410) and 07:59 (479)
        // are quiet but 08:00 (480) is not.
        return quietStartMinutes < quietEndMinutes
            ? clock >= quietStartMinutes && clock < quietEndMinutes
            : clock >= quietStartMinutes || clock < quietEndMinutes;
    }

    // MARK: - The clock tick and what it fires

    public void Refresh()
    {
        // Called every second and on resume: it thaws an expired pause, freezes rests under a
        // lock, and otherwise finishes due rests and fires due reminders.
        var now = DateTime.UtcNow;
        // The signature is taken before Tick moves so the panel can be re-synced only when the set
        // of resting kinds changes.
        var before = RestSignature;
        Tick = now;
        var changed = false;
        // Expired pause: unfreeze and run on
        if (pauseUntil is { } until && now >= until) { pauseUntil = null; ApplyFrozen(now); changed = true; }
        // While paused nothing fires, but the UI still refreshes so countdown labels update.
        if (IsPaused)
        {
            if (changed) Persist();
            // Re-sync the panel when the resting set changed
            if (RestSignature != before) SyncPanel();
            Changed?.Invoke();
            return;
        }
        // Refreshing while locked freezes any rest started or thawed since the lock, and no
        // reminder fires until unlock.
        if (screenLocked)
        {
            // Lock freezes every running rest with what's left
            foreach (var kind in Kinds.All)
            {
                var i = (int)kind;
                if (restEnds[i] is { } end) { lockFrozenRest[i] = FrozenRemain(end, now, kind); restEnds[i] = null; changed = true; }
            }
            if (changed) Persist();
            SyncPanel();
            Changed?.Invoke();
            return;
        }
        foreach (var kind in Kinds.All)
        {
            if (!IsEnabled(kind)) continue;
            var i = (int)kind;
            // Only unheld rests end on their own here; a held rest waits for the user.
            if (restEnds[i] is { } end) { if (now >= end && !heldRest[i]) FinishRest(kind, completed: true); }
            else if (!IsQuiet(DateTime.Now))
            {
                if (nextFire[i] is { } fire)
                {
                    if (now < fire) continue;
                    // Opening after the machine has been asleep: the timer doesn't tick during sleep, and dumping several days' pent-up rests at once would be a nuisance; drop and restart
                    if ((now - fire).TotalSeconds > Interval(kind)) { nextFire[i] = now.AddSeconds(Interval(kind)); changed = true; continue; }
                    // A rest begins only while nextFire is due and less than one interval late.
                    BeginRest(kind, userInitiated: false);
                }
                else if (frozenCountdown[i] is null && frozenRest[i] is null && lockFrozenRest[i] is null)
                {
                    // Arms a kind with no pending or frozen state, for example one enabled during
                    // a pause that has since ended.
                    nextFire[i] = now.AddSeconds(Interval(kind));
                    changed = true;
                }
            }
        }
        // Saves only when timing state changed here; BeginRest and FinishRest save on their own.
        if (changed) Persist();
        // The card area changes while resting and when a rest clears; re-sync the panel
        if (Kinds.All.Any(IsResting) || RestSignature != before) SyncPanel();
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlocking while paused leaves the lock-frozen rest running again from now while the pause
    /// still holds its other slots.
    /// </summary>
    public void SetScreenLocked(bool locked)
    {
        // A repeated event with the same state is ignored, so a rest is never frozen or thawed
        // twice.
        if (locked == screenLocked) return;
        screenLocked = locked;
        var now = DateTime.UtcNow;
        Tick = now;
        // Freeze or restore each rest first, then refresh
        foreach (var kind in Kinds.All)
        {
            var i = (int)kind;
            if (locked)
            {
                // Freeze with what's left: the same time comes back when you unlock
                if (restEnds[i] is { } end) { lockFrozenRest[i] = FrozenRemain(end, now, kind); restEnds[i] = null; }
            }
            else
            {
                if (lockFrozenRest[i] is { } rest) { restEnds[i] = now.AddSeconds(rest); lockFrozenRest[i] = null; }
            }
        }
        // Saved before Refresh so the frozen or thawed state is kept even if nothing else changes.
        Persist();
        // Unlocked: fire at once whatever is due
        if (!locked) Refresh();
        SyncPanel();
        Changed?.Invoke();
    }
}
