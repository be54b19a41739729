/*
 * Checks how AppModel handles settings edits and presets, what it saves, and what it reports after
 * a restart: it clamps out-of-range values, mends stale saved times, and falls back to defaults
 * when the store is damaged or missing. Each test saves a snapshot through Fresh, or rebuilds from
 * the store through Reopen, so every assertion reads a model that was just loaded from disk. The
 * last test follows the tray and menu texts through language switches, a rest, a pause and both
 * reminders being turned off.
 */
using PingQi.Core;
using static PingQi.Core.ReminderKind;
using static PingQi.Tests.TestModel;

namespace PingQi.Tests;

/// <summary>Settings edits, presets, the saved state across a restart, and the tray and menu texts.</summary>
public class SettingsTests
{
    [Fact]
    public void IntervalAndRestEditsAreClampedAndAShorterIntervalPullsInThePendingTime()
    {
        // Eyes is due in 19 minutes and Stand in 10. A 10-minute Eyes interval pulls 19:00 in to
        // 10:00, while Stand's 10:00 is already inside 30 minutes and stays.
        var model = Fresh(s => { s.NextFire[0] = At(19 * 60); s.NextFire[1] = At(10 * 60); });
        model.SetIntervalMinutes(Eyes, 10);
        model.SetIntervalMinutes(Stand, 30);
        model.Refresh();
        Assert.Equal("10:00", model.PrimaryLabel(Eyes));
        Assert.Equal("10:00", model.PrimaryLabel(Stand));

        // Out-of-range edits are clamped: 999 minutes becomes 180 and a 1-second rest becomes 10.
        model.SetIntervalMinutes(Stand, 999);
        model.SetRestSeconds(Eyes, 1);
        Assert.Equal(180, model.IntervalMinutes(Stand));
        Assert.Equal(10, model.RestSeconds(Eyes));
    }

    [Fact]
    public void TurningAReminderOffDropsItsRestAndTurningItOnArmsAFullInterval()
    {
        // A rest end 15 seconds ahead means Eyes starts out resting.
        var model = Fresh(s => s.RestEnd[0] = At(15));
        model.SetEnabled(Eyes, false);
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("Off", model.PrimaryLabel(Eyes));

        model.SetEnabled(Eyes, true);
        model.Refresh();
        Assert.Equal("20:00", model.PrimaryLabel(Eyes));
    }

    [Fact]
    public void APresetIsAppliedAndShownAsChosen()
    {
        Assert.True(Fresh().Matches(BreakPreset.Standard));
        // Either change, Stand turned off or a rest in progress, could stop the model matching
        // Standard.
        var model = Fresh(s => { s.StandEnabled = false; s.RestEnd[0] = At(15); });
        Assert.False(model.Matches(BreakPreset.Standard));

        // Applying a preset also ends the running rest and re-arms Eyes at the preset's 30
        // minutes.
        model.Apply(BreakPreset.Focus);
        Assert.True(model.Matches(BreakPreset.Focus));
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("30:00", model.PrimaryLabel(Eyes));
        Assert.Equal("Every 60 min · move 3 min", model.ScheduleLine(Stand));
    }

    [Fact]
    public void WhatOneModelSavedAModelBuiltAfreshHolds()
    {
        var model = Fresh(s => s.NextFire[0] = At(600));
        model.SetIntervalMinutes(Stand, 50);
        model.QuietEnabled = true;
        model.QuietStartMinutes = 23 * 60;
        model.Theme = ThemeChoice.Dark;
        model.Skin = AppSkin.Ink;
        model.WallpaperKey = "builtin:river";
        model.LanguageChoice = LanguageChoice.Zh;
        model.Pause(30);
        // The shared language is reset here, so the Zh seen after Reopen can only have come from
        // the store.
        Lang.Choice = LanguageChoice.En;

        var again = Reopen();
        Assert.Equal((50, true, 23 * 60), (again.IntervalMinutes(Stand), again.QuietEnabled, again.QuietStartMinutes));
        Assert.Equal((ThemeChoice.Dark, AppSkin.Ink, "builtin:river"), (again.Theme, again.Skin, again.WallpaperKey));
        Assert.Equal(LanguageChoice.Zh, again.LanguageChoice);
        Assert.True(again.IsPaused);
        Assert.Equal("10:00", again.PrimaryLabel(Eyes));
    }

    [Fact]
    public void LoadMendsStaleTimesAndOutOfRangeValues()
    {
        // Each field is stale or out of range. The pause and Stand's rest end in the past, the
        // rest length and penalty are too large, the quiet start is negative, the wallpaper is
        // unknown, and the prompt index is negative.
        var model = Fresh(s =>
        {
            s.PauseUntil = At(-10);
            s.FrozenCountdown[0] = 100;
            s.RestEnd[1] = At(-60);
            s.EyesRestSeconds = 99999;
            s.Penalty[0] = 9;
            s.QuietStartMinutes = -5;
            s.WallpaperKey = "nowhere";
            s.PromptIndex[0] = -1;
        });
        Assert.False(model.IsPaused);
        // The frozen 100 seconds reads as 1:40.
        Assert.Equal("1:40", model.PrimaryLabel(Eyes));
        Assert.False(model.IsResting(Stand));
        Assert.Equal("44:00", model.PrimaryLabel(Stand));
        Assert.Equal("Every 4 min · rest 2 min · postponed 4", model.ScheduleLine(Eyes));
        Assert.Equal((0, "builtin:mist"), (model.QuietStartMinutes, model.WallpaperKey));
        // A negative prompt index loads as the prompt at index 2.
        Assert.Equal(Kinds.Prompts(Eyes)[2], model.RestLine(Eyes));

        // A pause 13 hours ahead and a due time 10 days ahead are both dropped, which leaves Eyes
        // on a fresh 20:00.
        model = Fresh(s => { s.PauseUntil = At(13 * 3600); s.NextFire[0] = At(10 * 86400); });
        Assert.False(model.IsPaused);
        Assert.Equal("20:00", model.PrimaryLabel(Eyes));
    }

    [Fact]
    public void AMissingOrDamagedStoreStartsOnTheDefaults()
    {
        Fresh(s => s.EyesIntervalMinutes = 30);
        // A truncated JSON document must load as the Standard defaults, just as a deleted file
        // does.
        File.WriteAllText(StoreFile, "{ \"EyesIntervalMinutes\": ");
        Assert.True(Reopen().Matches(BreakPreset.Standard));

        Fresh(s => s.EyesIntervalMinutes = 30);
        File.Delete(StoreFile);
        Assert.True(Reopen().Matches(BreakPreset.Standard));
    }

    [Fact]
    public void TrayAndMenuTextsInBothLanguages()
    {
        // At 90 minutes the countdown gains an hours field, so it reads 1:30:00.
        var model = Fresh(s => { s.StandIntervalMinutes = 90; s.NextFire[1] = At(90 * 60); });
        Assert.Equal("PingQi · Eye rest in 20 min", model.TrayText);
        Assert.Equal("A rest card appears when it’s time", model.HeaderSubtitle);
        Assert.Equal(("Until next", "1:30:00"), (model.PhaseLabel(Stand), model.PrimaryLabel(Stand)));

        model.LanguageChoice = LanguageChoice.Zh;
        Assert.Equal("屏憩 · 距离眼睛休息 20 分钟", model.TrayText);
        Assert.Equal("到点会弹出休息卡片", model.HeaderSubtitle);
        model.BeginRest(Stand, userInitiated: true);
        Assert.Equal("屏憩 · 站起来活动还剩 2:00", model.TrayText);
        Assert.Equal(("正在休息", "2:00"), (model.PhaseLabel(Stand), model.PrimaryLabel(Stand)));

        // Switching back to English retranslates the rest that is already running.
        model.LanguageChoice = LanguageChoice.En;
        Assert.Equal("PingQi · 2:00 left in Stand and move", model.TrayText);
        model.Pause(15);
        Assert.Equal(("PingQi · paused", "Paused"), (model.TrayText, model.PhaseLabel(Eyes)));
        // Both reminders are turned off after resuming, so the tray shows the off text rather than
        // the paused text.
        model.Resume();
        model.SetEnabled(Eyes, false);
        model.SetEnabled(Stand, false);
        Assert.Equal(("PingQi · reminders off", "Both reminders are off"), (model.TrayText, model.HeaderSubtitle));
    }
}
