/*
 * Tests StartupCountdown, which reports through its callback exactly once whether startup goes
 * ahead, and PlayerHealth, which is fed a process id, window title, responding flag and time in
 * seconds on each call and returns true when the player counts as stalled.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class StartupCountdownTests
{
    [Fact]
    public void ReportsStartExactlyOnceAtFifteenSeconds()
    {
        var reports = new List<bool>();
        using (var countdown = new StartupCountdown(reports.Add))
        {
            // 14.99 s is just under the 15 s threshold, so nothing is reported yet.
            countdown.UpdateCountdown(TimeSpan.FromSeconds(14.99));
            Assert.Empty(reports);
            countdown.UpdateCountdown(TimeSpan.FromSeconds(15));
            // Passing the threshold again must not report a second time.
            countdown.UpdateCountdown(TimeSpan.FromSeconds(16));
            Assert.Equal(new[] { true }, reports);
        }
    }

    [Fact]
    public void CancelReportsNoStartAndLaterTimeNothing()
    {
        var reports = new List<bool>();
        using (var countdown = new StartupCountdown(reports.Add))
        {
            countdown.CancelStartup();
            // After a cancel, even 20 s reports nothing more.
            countdown.UpdateCountdown(TimeSpan.FromSeconds(20));
            Assert.Equal(new[] { false }, reports);
        }
    }

    [Fact]
    public void ClosingTheWindowReportsNoStart()
    {
        var reports = new List<bool>();
        using (var countdown = new StartupCountdown(reports.Add))
        {
            countdown.Show();
            // Closing the shown window counts as a cancel and reports false.
            countdown.Close();
            Assert.Equal(new[] { false }, reports);
        }
    }
}

public class PlayerHealthTests
{
    [Fact]
    public void UnchangedHeartbeatStallsAtExactly120SecondsWithA600SecondCooldownAcrossResetAndProcess()
    {
        var health = new PlayerHealth();
        Assert.False(health.Observe(1, "ObvoTra [AP:1]", true, 0));
        // The title changes at 100, so the unchanged span starts there; 219.9 is 119.9 s and 220
        // is exactly 120 s.
        Assert.False(health.Observe(1, "ObvoTra [AP:2]", true, 100));
        Assert.False(health.Observe(1, "ObvoTra [AP:2]", true, 219.9));
        Assert.True(health.Observe(1, "ObvoTra [AP:2]", true, 220));
        health.Reset();
        Assert.False(health.Observe(2, "ObvoTra [AP:3]", true, 221));
        // At 500 the title has been unchanged for 279 s, yet the cooldown from the stall at 220
        // holds until 820, which is 600 s later, even after Reset and a new process id.
        Assert.False(health.Observe(2, "ObvoTra [AP:3]", true, 500));
        Assert.True(health.Observe(2, "ObvoTra [AP:3]", true, 820));
    }

    [Fact]
    public void OnlyAnUnbroken120SecondsOfNotRespondingStalls()
    {
        var health = new PlayerHealth();
        Assert.False(health.Observe(3, "No marker", false, 0));
        // Responding at 60 breaks the span, so it restarts at 61; 180 is 119 s and 181 is 120 s.
        Assert.False(health.Observe(3, "No marker", true, 60));
        Assert.False(health.Observe(3, "No marker", false, 61));
        Assert.False(health.Observe(3, "No marker", false, 180));
        Assert.True(health.Observe(3, "No marker", false, 181));
    }

    [Fact]
    public void ANewProcessIdStartsOver()
    {
        var health = new PlayerHealth();
        Assert.False(health.Observe(4, "ObvoTra [AP:4]", true, 0));
        // Process 5 restarts the span at 300 despite the same title, so the stall comes at 420,
        // which is 300 plus 120.
        Assert.False(health.Observe(5, "ObvoTra [AP:4]", true, 300));
        Assert.True(health.Observe(5, "ObvoTra [AP:4]", true, 420));
    }
}
