using PingQi.Core;
using static PingQi.Core.ReminderKind;
using static PingQi.Tests.TestModel;

namespace PingQi.Tests;

/// <summary>Rests opening and ending, by the clock and by the card, rest screen and hot key.</summary>
public class RestTests
{
    [Fact]
    public void DueReminderOpensARestByItself()
    {
        var model = Fresh(s => { s.NextFire[0] = At(-1); s.PromptIndex[0] = 0; });
        (string, string)? notice = null;
        var synced = 0;
        model.Notify = (title, body) => notice = (title, body);
        model.SyncPanels = _ => synced++;
        model.Refresh();
        Assert.True(model.IsResting(Eyes));
        Assert.False(model.IsResting(Stand));
        Assert.Equal((Kinds.Prompts(Eyes)[1], Kinds.Instruction(Eyes)), notice);
        Assert.True(synced > 0);
        Assert.Equal("0:20", model.PrimaryLabel(Eyes));
    }

    [Fact]
    public void AReminderMissedByMoreThanAnIntervalStartsOverInsteadOfFiring()
    {
        var model = Fresh(s => s.NextFire[0] = At(-20 * 60 - 10));
        model.Refresh();
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("20:00", model.PrimaryLabel(Eyes));
    }

    [Fact]
    public void AnAutomaticRestEndsByItselfAndClearsThePenalty()
    {
        var model = Fresh(s => { s.RestEnd[0] = At(1); s.Penalty[0] = 2; });
        Assert.True(model.IsResting(Eyes));
        Thread.Sleep(TimeSpan.FromSeconds(model.RestRemaining(Eyes) + 0.05));
        model.Refresh();
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("20:00", model.PrimaryLabel(Eyes));
        Assert.Equal("Every 20 min · rest 20 sec", model.ScheduleLine(Eyes));
    }

    [Fact]
    public void QuickRestIsHeldOpenPastItsEndUntilEnded()
    {
        var model = Fresh();
        var notified = false;
        model.Notify = (_, _) => notified = true;
        model.BeginQuickRest();
        Assert.True(model.IsResting(Eyes));
        Assert.True(SnapshotStore.Load().Held[0]);
        Assert.False(notified);

        model = Fresh(s => { s.RestEnd[0] = At(-30); s.Held[0] = true; s.Penalty[0] = 1; });
        model.Refresh();
        Assert.True(model.IsResting(Eyes));
        Assert.Equal("Time is up. End it yourself.", model.PenaltyNote(Eyes));
        model.FinishRest(Eyes);
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("Every 20 min · rest 20 sec", model.ScheduleLine(Eyes));
    }

    [Fact]
    public void QuickRestTakesStandWhenEyesIsOffAndNothingWhilePaused()
    {
        var model = Fresh(s => s.EyesEnabled = false);
        model.BeginQuickRest();
        Assert.True(model.IsResting(Stand));

        model = Fresh(s => s.PauseUntil = At(600));
        model.BeginQuickRest();
        Assert.DoesNotContain(Kinds.All, model.IsResting);
    }

    [Fact]
    public void EndIsRefusedBeforeHalfwayAndEndingEarlyRaisesThePenalty()
    {
        var model = Fresh();
        model.BeginRest(Eyes, userInitiated: true);
        model.FinishRest(Eyes, completed: false);
        Assert.True(model.IsResting(Eyes));
        Assert.Equal("End it after halfway", model.PenaltyNote(Eyes));

        model = Fresh(s => s.RestEnd[0] = At(5));
        model.FinishRest(Eyes, completed: false);
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("Every 16 min · rest 30 sec · postponed 1", model.ScheduleLine(Eyes));
        Assert.Equal("16:00", model.PrimaryLabel(Eyes));
    }

    [Fact]
    public void ResetDuringARestCountsAsADodge()
    {
        var model = Fresh(s => s.RestEnd[0] = At(15));
        model.Reset(Eyes);
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("16:00", model.PrimaryLabel(Eyes));
        Assert.EndsWith("postponed 1", model.ScheduleLine(Eyes));
    }

    [Fact]
    public void LaterPostponesByItsMinutesAndAThirdIsRefused()
    {
        var model = Fresh(s => s.RestEnd[0] = At(15));
        model.Snooze(Eyes, 10);
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("10:00", model.PrimaryLabel(Eyes));
        Assert.EndsWith("postponed 1", model.ScheduleLine(Eyes));

        model = Fresh(s => { s.RestEnd[0] = At(15); s.Snoozes[0] = 2; });
        model.Snooze(Eyes, 5);
        Assert.True(model.IsResting(Eyes));
    }

    [Fact]
    public void WithPenaltiesOffEndingEarlyAndPostponingCostNothing()
    {
        var model = Fresh(s => { s.PenaltyEnabled = false; s.RestEnd[0] = At(19); s.RestEnd[1] = At(100); s.Snoozes[1] = 2; });
        model.FinishRest(Eyes);
        model.Snooze(Stand, 5);
        Assert.DoesNotContain(Kinds.All, model.IsResting);
        model.PenaltyEnabled = true;
        Assert.Equal("Every 20 min · rest 20 sec", model.ScheduleLine(Eyes));
        Assert.Equal("Every 45 min · move 2 min", model.ScheduleLine(Stand));
    }

    [Fact]
    public void PauseFreezesCountdownsAndRestsUntilResume()
    {
        var model = Fresh(s => { s.NextFire[0] = At(600); s.RestEnd[1] = At(30); });
        model.Pause(15);
        Assert.Equal($"Paused until {DateTime.Now.AddMinutes(15):HH:mm}", model.HeaderSubtitle);
        model.Refresh();
        Assert.True(model.IsPaused);
        Assert.False(model.IsResting(Stand));
        Assert.Equal("10:00", model.PrimaryLabel(Eyes));
        Assert.Equal("0:30", model.PrimaryLabel(Stand));

        model.Resume();
        Assert.False(model.IsPaused);
        Assert.Equal("10:00", model.PrimaryLabel(Eyes));
        Assert.True(model.IsResting(Stand));
        Assert.Equal("0:30", model.PrimaryLabel(Stand));
    }

    [Fact]
    public void ScreenLockFreezesRestsAndHoldsRemindersUntilUnlock()
    {
        var model = Fresh(s => { s.RestEnd[0] = At(15); s.NextFire[1] = At(-1); });
        model.SetScreenLocked(true);
        Assert.False(model.IsResting(Eyes));
        model.Refresh();
        Assert.False(model.IsResting(Stand));
        Assert.Equal("After unlock", model.PhaseLabel(Stand));

        model.SetScreenLocked(false);
        Assert.Equal("0:15", model.PrimaryLabel(Eyes));
        Assert.True(model.IsResting(Stand));
    }

    [Fact]
    public void DoNotDisturbHoldsAutomaticRestsAcrossMidnightButNotUserStartedOnes()
    {
        var clock = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
        AppModel Quiet(int start, int end) => Fresh(s =>
        {
            s.NextFire[0] = At(-1);
            s.QuietEnabled = true;
            s.QuietStartMinutes = (clock + start) % 1440;
            s.QuietEndMinutes = (clock + end) % 1440;
        });

        // From half an hour ahead, round through midnight, to twenty minutes ahead: now is inside.
        var model = Quiet(30, 20);
        model.Refresh();
        Assert.False(model.IsResting(Eyes));
        Assert.Equal("Do Not Disturb. Nothing pops up", model.HeaderSubtitle);
        model.BeginRest(Eyes, userInitiated: true);
        Assert.True(model.IsResting(Eyes));

        foreach (var (start, end) in new[] { (10, 20), (0, 0) })
        {
            model = Quiet(start, end);
            model.Refresh();
            Assert.True(model.IsResting(Eyes));
        }
    }
}
