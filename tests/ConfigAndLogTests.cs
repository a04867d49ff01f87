/*
 * Tests that MainViewModel's config commands write config.json and that a missing file yields
 * defaults. A config saved by another ConfigService must reach the view model. The log must keep
 * only its newest 1000 lines.
 */
using Xunit;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using SatellaviewPlusX5.Services;
using SatellaviewPlusX5.ViewModels;

namespace SatellaviewPlusX5.Tests;

public class ConfigAndLogTests
{
    [AvaloniaFact]
    public void ConfigPopupCommandsWriteConfigAndMissingFileGetsDefaults()
    {
        // With no config file, the view model starts from the defaults BSNES+ and
        // "./SatelliteData".
        File.Delete(ConfigService.ConfigFilePath);
        var vm = new MainViewModel();
        Assert.Equal("BSNES+", vm.SelectedEmulator);
        Assert.Equal("./SatelliteData", vm.SelectedEmulatorFolder);

        vm.UpdateEmulatorCommand.Execute("RetroArch");
        vm.UpdateStartMinimizedCommand.Execute(true);
        vm.UpdateExitOnCloseCommand.Execute(true);

        var saved = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigService.ConfigFilePath))!;
        Assert.Equal("RetroArch", saved.Emulator);
        Assert.True(saved.StartMinimized);
        Assert.True(saved.ExitOnClose);
        Assert.Equal("./SatelliteData", saved.DownloadLocation);
        Assert.True(vm.StartMinimizedBool && vm.ExitOnCloseBool);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task FolderWrittenAfterSavesReachesThePopup()
    {
        var vm = new MainViewModel();
        // Twenty quick saves toggle ExitOnClose; the pause lets them finish before the outside
        // save is written.
        for (int i = 0; i < 20; i++)
            vm.UpdateExitOnCloseCommand.Execute(i % 2 == 0);
        await Task.Delay(500);

        var configService = new ConfigService();
        var config = configService.LoadConfig();
        config.DownloadLocation = Path.Combine(TestApp.WorkFolder, "picked-emulator");
        configService.SaveConfig(config);

        // Waits up to ten seconds for the view model to pick up the folder saved by a separate
        // ConfigService.
        await StandIn.WaitUntilAsync(() => vm.SelectedEmulatorFolder == config.DownloadLocation);
        Assert.Equal(config.DownloadLocation, vm.SelectedEmulatorFolder);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void LogKeepsItsNewest1000Lines()
    {
        for (int i = 0; i < 1005; i++)
            App.LogUpdate($"line {i}");

        var lines = File.ReadAllLines(TestApp.LogPath);
        Assert.Equal(1000, lines.Length);
        Assert.Contains(lines, line => line.EndsWith(" - line 1004"));
        Assert.DoesNotContain(lines, line => line.EndsWith(" - line 4"));
    }
}
