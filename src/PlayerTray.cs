using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Setup : Form
{
    readonly Button install = new Button();
    readonly CheckBox startup = new CheckBox();
    public Setup()
    {
        Text = "ObvoTra Player Setup"; ClientSize = new System.Drawing.Size(520, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; Font = new System.Drawing.Font("Segoe UI", 10); BackColor = System.Drawing.Color.White;
        Controls.Add(new Label { Text="obvotra.", Font=new System.Drawing.Font("Segoe UI",26,System.Drawing.FontStyle.Bold), ForeColor=System.Drawing.Color.FromArgb(8,127,117), Location=new System.Drawing.Point(28,20), AutoSize=true });
        Controls.Add(new Label { Text="Turn this computer into an ObvoTra screen", Font=new System.Drawing.Font("Segoe UI",13,System.Drawing.FontStyle.Bold), Location=new System.Drawing.Point(28,84), Size=new System.Drawing.Size(464,40) });
        Controls.Add(new Label { Text="Uses Chrome fullscreen in its own player profile.\nInstall, then pair with the code on screen.\nConnect first to save playback for offline use.\nPress Ctrl+Alt+Q to stop the player.", Location=new System.Drawing.Point(28,130), Size=new System.Drawing.Size(464,86) });
        startup.Text="Start automatically when I sign in to Windows"; startup.Checked=true; startup.Location=new System.Drawing.Point(28,225); startup.Size=new System.Drawing.Size(460,30); Controls.Add(startup);
        install.Text="Install and start player"; install.Location=new System.Drawing.Point(250,286); install.Size=new System.Drawing.Size(240,44); install.Click+=InstallClick; Controls.Add(install);
    }
    /// <summary>
    /// Runs on the UI thread as async void, so every failure is caught inside. If no browser is
    /// found, it offers the download page and returns without installing; otherwise the button
    /// stays disabled for the whole install and is re-enabled only on failure, so a second click
    /// cannot start a parallel install. The checkbox is read before Task.Run because controls
    /// belong to the UI thread.
    /// </summary>
    async void InstallClick(object sender, EventArgs e)
    {
        if (Program.Chrome() == null) {
            if (MessageBox.Show("Google Chrome is required. Open its official download page, install Chrome, then return here and click Install again?", "Install Chrome", MessageBoxButtons.YesNo) == DialogResult.Yes) Program.Web("https://www.google.com/chrome/");
            return;
        }
        install.Enabled=false;
        try { bool run=startup.Checked; await Task.Run(()=>Program.Install(run)); Program.Launch(Program.Installed,"/run"); Close(); } catch(Exception ex){ MessageBox.Show("Setup did not complete: "+ex.Message); install.Enabled=true; }
    }
}

/// <summary>
/// Tray-resident context that waits for a startup countdown, keeps the display awake, and then
/// polls on a timer to relaunch the browser when it is missing, frozen or restarted from the menu.
/// </summary>
internal sealed class Runner : ApplicationContext
{
    /// <summary>
    /// With the continuous flag, the system and display flags keep the machine and screen awake
    /// until the flag is passed alone, which shutdown does.
    /// </summary>
    const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;
    /// <summary>
    /// A named manual-reset event lets another process request a stop by name, and it stays
    /// signalled once set. The constructor resets it so a state left set under the same name does
    /// not stop this run at once.
    /// </summary>
    readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, Program.StopName);
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly NotifyIcon tray = new NotifyIcon();
    readonly Hotkey hotkey;
    /// <summary>
    /// Serializes the check-and-launch pass with the browser close at exit, so the browser is not
    /// reopened while shutdown closes it.
    /// </summary>
    readonly object browserLock = new object();
    readonly PlayerHealth health = new PlayerHealth();
    readonly Stopwatch uptime = Stopwatch.StartNew();
    bool restartRequested;
    StartupCountdown countdown;
    bool ready;
    bool busy;
    bool ending;
    public Runner()
    {
        stop.Reset();
        hotkey = new Hotkey(()=>ExitThread());
        tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Text = "ObvoTra Player"; tray.Visible = true;
        var m = new ContextMenuStrip();
        m.Items.Add("Open dashboard", null, (s,e)=>Program.Web("https://obvotra.example/screens"));
        // If a check is already running or startup is unfinished, Tick skips, but the flag stays
        // set and is honoured on a later tick.
        m.Items.Add("Restart player", null, (s,e)=>{ restartRequested=true; Tick(null,EventArgs.Empty);});
        m.Items.Add("Stop player", null, (s,e)=>ExitThread());
        m.Items.Add("Uninstall", null, (s,e)=>Program.StartUninstall());
        tray.ContextMenuStrip=m;
        // Polls every 250 ms before startup, mainly to notice the stop event early; the countdown
        // callback then slows it to 5000 ms.
        timer.Interval = 250; timer.Tick += Tick; timer.Start();
        countdown = new StartupCountdown(start =>
        {
            if (ending) return;
            // A false result means startup was declined, which ends the player.
            if (!start) { ExitThread(); return; }
            ready = true;
            if (Program.SetThreadExecutionState(EsContinuous|EsSystemRequired|EsDisplayRequired)==0) Program.Log("Could not request display wake lock");
            timer.Interval=5000;
            Program.Log("Startup countdown completed");
            Tick(null,EventArgs.Empty);
        });
        countdown.Show();
    }
    async void Tick(object sender, EventArgs args){
        if(stop.WaitOne(0)){ExitThread();return;}
        // CheckPlayer runs on the thread pool and can outlast the interval, so busy stops checks
        // from overlapping.
        if(busy||ending||!ready)return;
        busy=true;try{await Task.Run(CheckPlayer);}catch(Exception e){Program.Log("Watchdog: "+e.GetType().Name);}finally{busy=false;}
    }
    protected override void ExitThreadCore(){
        // The ending guard makes shutdown run once even when the hotkey, menu and stop event all
        // trigger it. Setting stop first makes an in-flight check bail before launching.
        if(ending)return;ending=true;stop.Set();timer.Stop();Program.SetThreadExecutionState(EsContinuous);if(countdown!=null){countdown.CancelStartup();countdown.Dispose();}
        lock(browserLock){try{Program.CloseBrowser();}catch{}}
        tray.Visible=false;tray.Dispose();hotkey.Dispose();timer.Dispose();Program.Log("Player stopped");base.ExitThreadCore();
    }
    void CheckPlayer(){
        if(stop.WaitOne(0))return;
        var chrome=Program.Chrome();if(chrome==null){Program.Log("Chrome not found; waiting");return;}
        lock(browserLock){
        // Checked again after taking the lock because shutdown may have set stop while this pass
        // waited for it.
        if(stop.WaitOne(0))return;
        var browsers=Program.BrowserPids();
        bool frozen=false;
        // GetProcessById throws ArgumentException when a process exits between listing and lookup;
        // that entry is skipped. A stall in any one process marks the player frozen.
        foreach(int browser in browsers){try{using(var p=Process.GetProcessById(browser))frozen|=health.Observe(browser,p.MainWindowTitle,p.Responding,uptime.Elapsed.TotalSeconds);}catch(ArgumentException){}}
        // Re-listing after the close leaves the list empty, so the next step reopens the browser
        // in this same pass.
        if(restartRequested||frozen){restartRequested=false;Program.CloseBrowser();health.Reset();Program.Log(frozen?"Player heartbeat stalled; reopening":"Manual player restart");browsers=Program.BrowserPids();}
        if(browsers.Length==0&&!stop.WaitOne(0)){Program.Launch(chrome,Program.BrowserArgs());Program.Log("Player opened");}
        }
    }
}
