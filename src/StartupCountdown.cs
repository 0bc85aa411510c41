/*
 * Shows a topmost 15-second countdown before the player starts and reports once through its
 * callback: true when time runs out, false on cancel or close. A 100 ms timer feeds the
 * stopwatch's elapsed time to UpdateCountdown, and Finish lets only the first outcome through.
 * Hotkey registers Ctrl+Alt+Q on its own native window and runs its action when the hotkey message
 * arrives.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class StartupCountdown:Form
{
    readonly Action<bool> completed;readonly Label seconds=new Label();
    readonly Stopwatch elapsed=new Stopwatch();readonly System.Windows.Forms.Timer clock=new System.Windows.Forms.Timer();
    bool finished;
    public StartupCountdown(Action<bool> onComplete)
    {
        completed=onComplete;
        Text="ObvoTra Player";ClientSize=new Size(540,280);StartPosition=FormStartPosition.CenterScreen;
        FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;TopMost=true;
        Font=new Font("Segoe UI",11F);BackColor=Color.FromArgb(18,44,57);ForeColor=Color.White;AutoScaleMode=AutoScaleMode.Dpi;
        Controls.Add(new Label{Text="obvotra.",Font=new Font("Segoe UI",24,FontStyle.Bold),ForeColor=Color.FromArgb(73,211,185),Location=new Point(26,18),AutoSize=true});
        seconds.Text="Player is starting in 15 seconds";seconds.Font=new Font("Segoe UI",17,FontStyle.Bold);
        seconds.Location=new Point(26,82);seconds.Size=new Size(490,48);Controls.Add(seconds);
        Controls.Add(new Label{Text="Press Ctrl + Alt + Q to cancel",Location=new Point(26,140),Size=new Size(490,30)});
        var cancel=new Button{Text="Cancel startup",Location=new Point(26,202),Size=new Size(170,42),BackColor=Color.White,ForeColor=Color.FromArgb(18,44,57)};
        cancel.Click+=(sender,args)=>CancelStartup();Controls.Add(cancel);CancelButton=cancel;
        // Remaining time comes from the stopwatch, not from counting ticks, so late ticks do not
        // stretch the countdown.
        clock.Interval=100;clock.Tick+=(sender,args)=>UpdateCountdown(elapsed.Elapsed);
        // Timing begins only once the form is visible; the self-test never shows it and passes
        // times in directly.
        Shown+=(sender,args)=>{elapsed.Start();clock.Start();};
        // Closing by the user reports false, and closeWindow is false because the form is already
        // closing.
        FormClosing+=(sender,args)=>Finish(false,false);
    }
    internal void UpdateCountdown(TimeSpan time)
    {
        if(finished)return;
        // At 14.2 s elapsed this gives ceiling(0.8) = 1; past 15 s it is clamped to 0.
        int remaining=Math.Max(0,(int)Math.Ceiling(15-time.TotalSeconds));
        seconds.Text="Player is starting in "+remaining+" second"+(remaining==1?"":"s");
        if(remaining==0)Finish(true);
    }
    internal void CancelStartup(){Finish(false);}
    void Finish(bool start,bool closeWindow=true)
    {
        // finished is set before Close, so the FormClosing handler finds it set and the callback
        // does not run a second time.
        if(finished)return;finished=true;clock.Stop();elapsed.Stop();Hide();
        if(closeWindow)Close();
        completed(start);
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing)clock.Dispose();base.Dispose(disposing);
    }
}

internal sealed class Hotkey:NativeWindow,IDisposable
{
    readonly Action stop;
    [DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint modifiers,uint key);
    [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
    public Hotkey(Action action)
    {
        // The modifiers 0x2|0x1 are Ctrl and Alt, giving Ctrl+Alt+Q under hotkey id 1, the same id
        // used to unregister. The empty caption is there because Mono measures the caption as text
        // and throws on null.
        stop=action;CreateHandle(new CreateParams{Caption=""});RegisterHotKey(Handle,1,0x2|0x1,(uint)Keys.Q);
    }
    /// <summary>
    /// 0x312 is WM_HOTKEY; only id 1 is registered on this window, so any hotkey message runs the
    /// action and is not passed on.
    /// </summary>
    protected override void WndProc(ref Message m){if(m.Msg==0x312){stop();return;}base.WndProc(ref m);}
    public void Dispose(){UnregisterHotKey(Handle,1);DestroyHandle();}
}
