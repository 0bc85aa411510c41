/*
 * Tests Program's static helpers: quoting paths, building the browser arguments, recognizing the
 * player's own browser by its command line, signalling the named stop event, waiting while the
 * installed exe cannot be deleted, and restarting the log. Several tests use real shared
 * locations, namely the event named Program.StopName, the path Program.Installed and the log under
 * Program.Root, so they act on the same names the player uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void QuoteWrapsPathsAndRefusesQuotesAndLineBreaks()
    {
        Assert.Equal("\"C:\\A B\\chrome.exe\"", Program.Quote(@"C:\A B\chrome.exe"));
        Assert.Throws<ArgumentException>(() => Program.Quote("bad\"path"));
        Assert.Throws<ArgumentException>(() => Program.Quote("bad\npath"));
    }

    [Fact]
    public void BrowserArgsOpenThePlayerPageInKioskModeWithTheOwnProfileAndAutoplay()
    {
        string args = Program.BrowserArgs();
        Assert.StartsWith("--kiosk " + Program.Url + "?desktop=1 ", args);
        Assert.Contains("--user-data-dir=" + Program.Quote(Program.Profile), args);
        Assert.Contains("--autoplay-policy=no-user-gesture-required", args);
    }

    [Fact]
    public void IsOwnedMatchesOnlyThePlayersTopLevelBrowser()
    {
        Assert.True(Program.IsOwned("chrome.exe " + Program.BrowserArgs()));
        Assert.False(Program.IsOwned("chrome.exe --user-data-dir=\"C:\\Other\""));
        // The same arguments plus --type=renderer must not match, so only the top-level browser
        // counts, not its child processes.
        Assert.False(Program.IsOwned("chrome.exe " + Program.BrowserArgs() + " --type=renderer"));
        Assert.False(Program.IsOwned(null));
    }

    [Fact]
    public void StopSignalsTheRunningPlayersEventAndIgnoresAMissingOne()
    {
        // No event exists yet, so this call must simply return without throwing.
        Program.SignalStop();
        // Creating the event under the same name lets SignalStop open this handle; manual reset
        // keeps it set for the WaitOne(0) check.
        using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, Program.StopName))
        {
            Program.SignalStop();
            Assert.True(stop.WaitOne(0));
        }
    }

    [Fact]
    public void RemoveWaitsWhileTheInstalledExeCannotBeDeleted()
    {
        // A folder in its place makes deleting it fail with access denied, as a running exe does on Windows.
        Directory.CreateDirectory(Program.Installed);
        // Deleting the folder after one second stands in for the exe exiting; Remove must keep
        // trying until then.
        var exited = new Thread(() => { Thread.Sleep(1000); Directory.Delete(Program.Installed); });
        exited.Start();
        var closer = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms any open form titled ObvoTra is closed, so a window shown during the wait
        // cannot block the test.
        closer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "ObvoTra").ToList()) box.Close(); };
        closer.Start();
        Program.Remove();
        closer.Dispose();
        exited.Join();
        Assert.False(File.Exists(Program.Installed) || Directory.Exists(Program.Installed));
    }

    [Fact]
    public void LogStartsOverPast128KiB()
    {
        string file = Path.Combine(Program.Root, "player.log");
        Directory.CreateDirectory(Program.Root);
        // 131072 bytes is exactly 128 KiB.
        File.WriteAllText(file, new string('x', 131072));
        // At exactly 128 KiB the entry is still appended, so the file grows past the limit.
        Program.Log("kept");
        Assert.True(new FileInfo(file).Length > 131072);
        // Now over the limit, this entry starts the file over, and its line ends with a
        // timestamp's Z, a space and the text.
        Program.Log("fresh");
        Assert.EndsWith("Z fresh" + Environment.NewLine, File.ReadAllText(file));
        Assert.True(new FileInfo(file).Length < 100);
    }
}
