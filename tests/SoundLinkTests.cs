/*
 * Tests AudioPlayerService. The mute flag must round-trip, playing the radio stream URL must reach
 * the local server, and disposing must release the native VLC player.
 */
using Xunit;
using Avalonia.Headless.XUnit;
using SatellaviewPlusX5.Services;

namespace SatellaviewPlusX5.Tests;

public class SoundLinkTests
{
    [AvaloniaFact]
    public async Task PlaysTheStreamAndFollowsMute()
    {
        int before = StandIn.RequestCount("GET /stream");
        var player = new AudioPlayerService();
        player.IsMuted = true;
        Assert.True(player.IsMuted);
        player.IsMuted = false;
        Assert.False(player.IsMuted);

        // This URL is the local server's "/stream", which StandIn.Start put in the environment.
        player.PlayStream(Environment.GetEnvironmentVariable("SATELLAVIEW_RADIO_STREAM")!);
        await StandIn.WaitUntilAsync(() => StandIn.RequestCount("GET /stream") > before);
        Assert.True(StandIn.RequestCount("GET /stream") > before);
        player.Dispose();

        // Dispose stops and releases the player on the VLC thread.
        var mediaPlayer = (LibVLCSharp.Shared.MediaPlayer)typeof(AudioPlayerService).GetField("_mediaPlayer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(player)!;
        await StandIn.WaitUntilAsync(() => mediaPlayer.NativeReference == IntPtr.Zero);
        Assert.Equal(IntPtr.Zero, mediaPlayer.NativeReference);
    }
}
