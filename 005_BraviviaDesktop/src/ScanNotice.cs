/*
 * Shows a short-lived warning banner when a scanned barcode cannot be sold, and plays a two-tone
 * beep built in memory. ShowMissing sets the message, restarts a three-second timer, shows the
 * border, plays the sound and announces the text to screen readers. A timer tick or unloading the
 * control collapses it again. WarningSound counts every play request, even when a smoke run skips
 * the audio.
 */
using System;

namespace Bravivia.Desktop;

sealed class ScanNotice:System.Windows.Controls.Border
{
    /// <summary>
    /// True exactly while a shown notice is waiting to be dismissed, because ShowMissing starts the
    /// timer and Dismiss stops it.
    /// </summary>
    internal bool IsPending=>_timer.IsEnabled;
    readonly System.Windows.Threading.DispatcherTimer _timer=new(){Interval=System.TimeSpan.FromSeconds(3)};
    readonly System.Windows.Controls.TextBlock _message=Ui.Text("",14,true);
    internal ScanNotice()
    {
        System.Windows.Automation.AutomationProperties.SetAutomationId(this,"ScanNotice");
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_message,System.Windows.Automation.AutomationLiveSetting.Polite);
        Child=_message;
        Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255,247,237));
        BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251,191,36));
        BorderThickness=new System.Windows.Thickness(1);CornerRadius=new System.Windows.CornerRadius(10);
        Padding=new System.Windows.Thickness(10,8,10,8);
        _message.Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124,45,18));
        _message.Margin=new System.Windows.Thickness(0);Visibility=System.Windows.Visibility.Collapsed;
        // The banner ignores hit testing, so it never takes clicks meant for the controls beneath
        // it.
        IsHitTestVisible=false;
        _timer.Tick+=(_,_)=>Dismiss();Unloaded+=(_,_)=>Dismiss();
    }
    internal void ShowMissing()
    {
        _message.Text="الباركود غير موجود أو الصنف غير ظاهر للبيع. امسح صنفًا آخر.";
        // Stopping before starting restarts the full three seconds, so a repeated missing scan
        // extends the notice instead of being hidden early by the first tick.
        _timer.Stop();Visibility=System.Windows.Visibility.Visible;_timer.Start();
        WarningSound.Play();
        // The peer is fetched and the event raised only when an automation client listens, and the
        // Polite setting lets that client read out the new text.
        if(System.Windows.Automation.Peers.AutomationPeer.ListenerExists(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged))
            System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(_message)?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }
    internal void Dismiss(){_timer.Stop();Visibility=System.Windows.Visibility.Collapsed;}
}

internal static class WarningSound
{
    internal static int RequestCount{get;private set;}
    static readonly System.IO.MemoryStream Source=new(Create());static readonly System.Media.SoundPlayer Player=new(Source);
    internal static byte[] Create()
    {
        using var stream=new System.IO.MemoryStream();using var writer=new System.IO.BinaryWriter(stream);
        // This writes a standard RIFF/WAVE header: the RIFF size 13266 is 36 plus 13230 data
        // bytes, then PCM mono at 22050 Hz, 44100 bytes per second (22050 × 2), block align 2 and
        // 16 bits.
        writer.Write("RIFF"u8);writer.Write(13266);writer.Write("WAVEfmt "u8);writer.Write(16);writer.Write((short)1);
        writer.Write((short)1);writer.Write(22050);writer.Write(44100);writer.Write((short)2);writer.Write((short)16);
        writer.Write("data"u8);writer.Write(13230);
        // The 6615 samples last 0.3 s: 740 Hz until 0.12 s, silence until 0.17 s, then 554 Hz with
        // its time restarted at zero. For example, i=3749 gives t≈0.17 and toneTime≈0.
        for(int i=0;i<6615;i++){double t=i/22050.0;double toneTime=t<.12?t:t-.17;
            double pitch=t<.12?(740.0):(554.0);
            // The peak is 0.25 with a linear attack that reaches full level after 1/150 s (about
            // 6.7 ms), then decays by exp(-14·toneTime), to about 0.19 at 0.12 s.
            double sample=t<.12||t>=.17?Math.Sin(Math.PI*2*pitch*toneTime)*.25*Math.Min(1,toneTime*150)*Math.Exp(-toneTime*14):0;
            writer.Write((short)(sample*short.MaxValue));}
        return stream.ToArray();
    }
    internal static void Play()
    {
        // The request is counted before the smoke check, so a test can assert that a warning was
        // requested without playing sound.
        RequestCount++;if(App.IsSmoke)return;
        // If the in-memory WAV fails to load or play, the error is logged and the system
        // exclamation plays instead.
        try{if(!Player.IsLoadCompleted)
                Player.Load();
            Player.Play();}
        catch(System.Exception error)when(error is System.InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException)
        {App.Log(error);System.Media.SystemSounds.Exclamation.Play();}
    }
}
