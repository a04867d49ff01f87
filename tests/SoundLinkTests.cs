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

        player.PlayStream(Environment.GetEnvironmentVariable("SATELLAVIEW_RADIO_STREAM")!);
        await StandIn.WaitUntilAsync(() => StandIn.RequestCount("GET /stream") > before);
        Assert.True(StandIn.RequestCount("GET /stream") > before);
        player.Dispose();
    }
}
