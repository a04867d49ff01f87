/*
 * Tests the clock and the schedule page. The time fetched from the local server must match Eastern
 * time and show as "HH:mm:ss". SchedulePageViewModel must list the last ten dates, load a chosen
 * date's folders and fall back to the unpadded file name. It must also let the latest date choice
 * win over a slower earlier one.
 */
using Xunit;
using Avalonia.Headless.XUnit;
using SatellaviewPlusX5.ViewModels;

namespace SatellaviewPlusX5.Tests;

public class ClockAndScheduleTests
{
    [AvaloniaFact]
    public async Task ServerClockGivesEasternTimeShownAsHoursMinutesSeconds()
    {
        var shown = await StandIn.EasternNowAsync();
        // The server converts this machine's own clock to the zone, so the two times differ only
        // by the moments between the fetch and this line.
        var eastern = TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
        Assert.InRange((eastern - shown).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(5));

        var vm = new MainViewModel();
        vm.UpdateTime(shown);
        Assert.Equal(shown.ToString("HH:mm:ss"), vm.TimeText);
        vm.UpdateTime(null);
        // With no time value, the clock shows "NaN:NaN:NaN".
        Assert.Equal("NaN:NaN:NaN", vm.TimeText);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task SchedulePageLoadsTheFoldersAndFilesOfADate()
    {
        var today = (await StandIn.EasternNowAsync()).Date;
        StandIn.WriteSchedule(today.ToString("MM-dd"), "<folder name=\"Today\"><file name=\"Rerun\" path=\"r.bs\" starttime=\"00:00\" endtime=\"00:00\" /></folder>");
        var vm = new SchedulePageViewModel();
        // RecentDates is today and the nine days before, newest first, as "MM/dd".
        Assert.Equal(Enumerable.Range(0, 10).Select(i => today.AddDays(-i).ToString("MM/dd")), vm.RecentDates);
        await FoldersShownAsync(vm, "Today");

        StandIn.WriteSchedule(today.AddDays(-3).ToString("MM-dd"),
            "<folder name=\"News\"><file name=\"Flash\" path=\"news/flash.bs\" starttime=\"09:00\" endtime=\"10:00\" />" +
            "<file name=\"Unaired\" path=\" \" starttime=\"10:00\" endtime=\"11:00\" /></folder>" +
            "<folder name=\"Coming Soon\"><file name=\"Later\" path=\"\" starttime=\"12:00\" endtime=\"13:00\" /></folder>");
        vm.SelectedDate = vm.RecentDates[3];
        await FoldersShownAsync(vm, "News");

        // Expected: the "Unaired" file with a blank path and the "Coming Soon" folder, whose only
        // file has an empty path, are not listed.
        var folder = Assert.Single(vm.Folders);
        var file = Assert.Single(folder.Files);
        Assert.Equal(("Flash", "09:00", "10:00"), (file.FileName, file.StartTime, file.EndTime));

        // "MM-dd" is asked for first, then "M-d".
        StandIn.WriteSchedule("3-5", "<folder name=\"Spring\"><file name=\"Bloom\" path=\"b.bs\" starttime=\"08:00\" endtime=\"09:00\" /></folder>");
        await vm.LoadScheduleAsync(new DateTime(2026, 3, 5));
        Assert.Equal("Spring", Assert.Single(vm.Folders).FolderName);

        // March 6 has neither file name, and no default.xml exists, so the folders come back empty
        // rather than failing.
        await vm.LoadScheduleAsync(new DateTime(2026, 3, 6));
        Assert.Empty(vm.Folders);

        // A later choice wins over an earlier one whose load, two fetches for "03/05", ends last.
        int fallbacks = StandIn.RequestCount("GET /client/schedule/broadcast/3-5.xml");
        vm.SelectedDate = "03/05";
        vm.SelectedDate = vm.RecentDates[0];
        // Once "3-5" is fetched again, the earlier "03/05" load has reached its fallback request;
        // the pause gives it time to finish.
        await StandIn.WaitUntilAsync(() => StandIn.RequestCount("GET /client/schedule/broadcast/3-5.xml") > fallbacks);
        await Task.Delay(500);
        // Today's folders must still be shown after the stale load completes.
        Assert.Equal("Today", Assert.Single(vm.Folders).FolderName);
    }

    private static async Task FoldersShownAsync(SchedulePageViewModel vm, string folderName)
    {
        await StandIn.WaitUntilAsync(() => vm.Folders.FirstOrDefault()?.FolderName == folderName);
        Assert.Equal(folderName, vm.Folders.FirstOrDefault()?.FolderName);
    }
}
