using Xunit;
using Avalonia;
using Avalonia.Headless;
using SatellaviewPlusX5;
using SatellaviewPlusX5.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SatellaviewPlusX5.Tests;

/// <summary>
/// Starts the real App headless, with the log, config.json and downloads kept in a folder of
/// the test run's own, and every outside server pointed at the stand-in.
/// </summary>
public static class TestApp
{
    public static readonly string WorkFolder = Directory.CreateTempSubdirectory("satellaview-tests").FullName;

    public static string LogPath => Path.Combine(WorkFolder, "Satellaview+ V5", "satellaplus.log");

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", WorkFolder);
        Directory.SetCurrentDirectory(WorkFolder);
        StandIn.Start();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
