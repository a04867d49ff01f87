using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

namespace SatellaviewPlusX5.Tests;

/// <summary>
/// Runs the stand-in servers of stubs/ on 127.0.0.1 with a copy of their sample data that has no
/// everyday schedule, so each test writes the schedules it needs, and points the program at it.
/// </summary>
public static class StandIn
{
    private static readonly List<string> _requests = new();

    public static string DataFolder => Path.Combine(TestApp.WorkFolder, "standin-data");

    public static string Url { get; private set; } = "";

    public static int RequestCount(string line)
    {
        lock (_requests)
            return _requests.Count(request => request == line);
    }

    public static void Start()
    {
        string Metadata(string key) => typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        var sampleData = Metadata("StandInData");
        foreach (var file in Directory.GetFiles(sampleData, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(DataFolder, Path.GetRelativePath(sampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.Delete(Path.Combine(DataFolder, "schedule", "default.xml"));

        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Metadata("StandInDll"), "--urls", Url, "--data", DataFolder },
            RedirectStandardOutput = true,
        })!;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                lock (_requests)
                    _requests.Add(e.Data);
        };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();

        using var http = new HttpClient();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(Url + "/api/Time/current/zone?timeZone=UTC").Result.EnsureSuccessStatusCode();
                break;
            }
            catch when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }

        Environment.SetEnvironmentVariable("SATELLAVIEW_TIME_API", Url);
        Environment.SetEnvironmentVariable("SATELLAVIEW_SECRETS_API", Url);
        Environment.SetEnvironmentVariable("SATELLAVIEW_BROADCAST_SERVER", Url);
        Environment.SetEnvironmentVariable("SATELLAVIEW_RADIO_STREAM", Url + "/stream");
    }

    /// <summary>
    /// Writes the schedule the stand-in serves for a file name such as "12-14".
    /// </summary>
    public static void WriteSchedule(string name, string folders) =>
        File.WriteAllText(Path.Combine(DataFolder, "schedule", name + ".xml"), $"<broadcast>{folders}</broadcast>");

    /// <summary>
    /// Waits for the program's clock to have its first value from the stand-in.
    /// </summary>
    public static async Task<DateTime> EasternNowAsync()
    {
        await WaitUntilAsync(() => App.TimeService.CurrentEasternTime != null);
        return App.TimeService.CurrentEasternTime!.Value;
    }

    /// <summary>
    /// Lets the UI thread run until the condition holds, for ten seconds at most.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (int attempt = 0; !condition() && attempt < 200; attempt++)
            await Task.Delay(50);
    }
}
