/*
 * Tests the shared UpdateSchedulerAndDownloadService against the local server that StandIn runs.
 * The schedule's slots set the broadcasting state and the page's message, and a slot's beginning
 * triggers one download. Forced downloads extract the emulator's files and report progress, while
 * cancelled or failed downloads are logged and leave the folder as it was. Every test writes its
 * own schedule or config first, because the service is a single instance for the whole process and
 * keeps its state between tests.
 */
using Xunit;
using Avalonia.Headless.XUnit;
using SatellaviewPlusX5.Services;
using SatellaviewPlusX5.ViewModels;

namespace SatellaviewPlusX5.Tests;

public class BroadcastAndDownloadTests
{
    private static UpdateSchedulerAndDownloadService Service => UpdateSchedulerAndDownloadService.Instance;

    /// <summary>
    /// Formats minutes since midnight as "HH:mm": 605 gives "10:05", and 1440 gives "24:00", which
    /// TryParseClock reads as the end of the day.
    /// </summary>
    private static string Clock(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";

    private static string Slot(string start, string end) =>
        $"<folder name=\"Live\"><file name=\"Show\" path=\"live/show.bs\" starttime=\"{start}\" endtime=\"{end}\" /></folder>";

    /// <summary>
    /// Points downloads at a new, not yet created folder, so a test can tell whether anything was
    /// extracted or created there.
    /// </summary>
    private static string UseDownloadFolder(string emulator)
    {
        var folder = Path.Combine(TestApp.WorkFolder, "download-" + Guid.NewGuid());
        new ConfigService().SaveConfig(new AppConfig { DownloadLocation = folder, Emulator = emulator });
        return folder;
    }

    [AvaloniaFact]
    public async Task BroadcastingFollowsTodaysSlots()
    {
        var now = await StandIn.EasternNowAsync();
        int minute = (int)now.TimeOfDay.TotalMinutes;
        var page = new DownloadSatDataPageViewModel();

        // The slot is chosen to miss now. Before noon it starts 61 minutes ahead and runs to the
        // end of the day; for example, minute 600 gives "11:01"-"24:00". From noon on, it ran from
        // midnight to an hour ago.
        StandIn.WriteSchedule(now.ToString("MM-dd"), minute < 720 ? Slot(Clock(minute + 61), "24:00") : Slot("00:00", Clock(minute - 60)));
        await Service.CheckScheduleAsync();
        Assert.False(Service.IsBroadcasting);
        Assert.False(page.CanForceDownload);
        Assert.Equal("The broadcast has ended for the day. See you tomorrow!\u2606", page.BroadcastingMessage);

        // The slot now surrounds now with about an hour on each side, clamped to 00:00 and 24:00;
        // for example, minute 10 gives "00:00"-"01:11". The clock moving during the test cannot
        // leave it.
        StandIn.WriteSchedule(now.ToString("MM-dd"), Slot(Clock(Math.Max(0, minute - 60)), Clock(Math.Min(1440, minute + 61))));
        await Service.CheckScheduleAsync();
        Assert.True(Service.IsBroadcasting);
        Assert.True(page.CanForceDownload);
        Assert.StartsWith("We're broadcasting!", page.BroadcastingMessage);
    }

    [AvaloniaFact]
    public async Task SlotBeginningDownloadsOncePerSlot()
    {
        var now = await StandIn.EasternNowAsync();
        var folder = UseDownloadFolder("SNES9X");
        // An all-day slot always contains now, so the first check downloads.
        StandIn.WriteSchedule(now.ToString("MM-dd"), Slot("00:00", "24:00"));

        await Service.CheckScheduleAsync();
        Assert.Equal("Stand-in SatData for SNES9X\n", File.ReadAllText(Path.Combine(folder, "SatData", "news.txt")));

        // The count is taken after the first download. A second check in the same slot must add no
        // request, because its key matches _lastFetchedSlot.
        int downloads = StandIn.RequestCount("GET /client/satdata/SNES9X.zip");
        await Service.CheckScheduleAsync();
        Assert.Equal(downloads, StandIn.RequestCount("GET /client/satdata/SNES9X.zip"));
    }

    [AvaloniaFact]
    public async Task ForcedUpdateExtractsTheEmulatorsFilesWithProgressTo100()
    {
        var folder = UseDownloadFolder("BSNES+");
        var progress = new List<int>();
        var states = new List<bool>();
        Action<int> onProgress = progress.Add;
        EventHandler<bool> onState = (_, downloading) => states.Add(downloading);
        Service.ProgressChanged += onProgress;
        Service.OnDownloadingStateChanged += onState;

        // The download is awaited to completion before unsubscribing, so every progress and state
        // event is captured.
        await Service.ForceMostRecentUpdateAsync();
        Service.ProgressChanged -= onProgress;
        Service.OnDownloadingStateChanged -= onState;

        Assert.Equal("Stand-in SatData for BSNES+\n", File.ReadAllText(Path.Combine(folder, "SatData", "news.txt")));
        Assert.Equal(100, progress[^1]);
        // SetDownloading runs once before the download and once in its finally block, hence
        // exactly true then false.
        Assert.Equal([true, false], states);
        Assert.False(Service.IsDownloading);
    }

    [AvaloniaFact]
    public async Task CancelledDownloadLeavesTheFolderAsItWas()
    {
        var folder = UseDownloadFolder("MESEN");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "old.txt"), "old");

        // Not awaited. The method sets IsDownloading before its first await, so the flag is
        // already true when this call returns.
        var download = Service.ForceMostRecentUpdateAsync();
        Assert.True(Service.IsDownloading);
        var main = new MainViewModel();
        main.CancelDownloadCommand.Execute(null);
        await download;
        main.Dispose();

        // Only old.txt remains, because extraction is skipped once cancellation has been
        // requested.
        Assert.Equal([Path.Combine(folder, "old.txt")], Directory.GetFileSystemEntries(folder));
        Assert.False(Service.IsDownloading);
        Assert.EndsWith("SatData download cancelled.", File.ReadLines(TestApp.LogPath).Last(line => line.Contains("SatData")));
    }

    [AvaloniaFact]
    public async Task UnknownEmulatorIsLoggedNotThrown()
    {
        // The 404 for this name fails before Directory.CreateDirectory, so the folder never
        // appears, and the exception is logged rather than thrown.
        var folder = UseDownloadFolder("NoSuchEmulator");

        await Service.ForceMostRecentUpdateAsync();

        Assert.False(Directory.Exists(folder));
        Assert.False(Service.IsDownloading);
        Assert.Contains("SatData download failed.", File.ReadLines(TestApp.LogPath).Last(line => line.Contains("[!][EXC]")));
        Assert.Contains("404", File.ReadAllText(TestApp.LogPath));
    }
}
