using System.IO;
using System.Threading;
using camera.utils;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void the_mac_address_is_one_of_the_machines()
    {
        Assert.Contains(Network.GetMacByNetworkInterface(), Network.GetAllMacByNetworkInterface());
    }

    [Fact]
    public void say_leaves_the_spoken_text_in_speech_wav()
    {
        File.Delete("speech.wav");
        // The second announcement comes while the first is still being spoken, and is spoken too.
        TTS.say("好");
        TTS.say("请站好，准备拍照");
        // Waits up to 100 × 100 ms, about ten seconds, for the file to pass 100000 bytes.
        for (int i = 0; i < 100 && !(File.Exists("speech.wav") && new FileInfo("speech.wav").Length > 100000); i++) Thread.Sleep(100);
        Assert.True(new FileInfo("speech.wav").Length > 100000);
    }

    [Fact]
    public void SetTimeout_runs_once_after_the_delay()
    {
        int count = 0;
        TimerHelp.SetTimeout(300, () => Interlocked.Increment(ref count));
        // At 100 ms the 300 ms timeout has not fired yet; by 1600 ms it must have fired exactly
        // once.
        Thread.Sleep(100);
        Assert.Equal(0, count);
        Thread.Sleep(1500);
        Assert.Equal(1, count);
    }

    [Fact]
    public void SetInterval_runs_again_and_again()
    {
        int count = 0;
        System.Timers.Timer timer = TimerHelp.SetInterval(50, e => Interlocked.Increment(ref count));
        Thread.Sleep(1000);
        timer.Stop();
        // Fifty-millisecond ticks over one second could give about 20 runs; requiring only 3
        // leaves slack for slow timers.
        Assert.True(count >= 3);
    }
}
