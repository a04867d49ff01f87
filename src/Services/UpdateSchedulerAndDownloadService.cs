using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SatellaviewPlusX5.DataModel;

namespace SatellaviewPlusX5.Services
{
    /// <summary>
    /// Watches today's broadcast schedule and downloads the configured emulator's SatData into the
    /// download location, once automatically when a broadcast slot begins and again on request.
    /// </summary>
    public class UpdateSchedulerAndDownloadService
    {
        private static readonly Lazy<UpdateSchedulerAndDownloadService> _instance = new(() => new UpdateSchedulerAndDownloadService());

        /// <summary>
        /// One per process; the first access starts the scheduler.
        /// </summary>
        public static UpdateSchedulerAndDownloadService Instance => _instance.Value;

        private readonly DispatcherTimer _timer;
        private CancellationTokenSource? _downloadCancellation;
        // The slot (Eastern date, start and end) whose automatic download has already run.
        private string? _lastFetchedSlot;

        public bool IsDownloading { get; private set; }
        public bool IsBroadcasting { get; private set; }

        public event EventHandler<bool>? OnDownloadingStateChanged;
        public event EventHandler<bool>? OnBroadcastingStateChanged;
        public event Action<int>? ProgressChanged;

        private UpdateSchedulerAndDownloadService()
        {
            // DispatcherTimer ticks on the UI thread, so the state events reach bindings there.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _timer.Tick += async (_, _) => await CheckScheduleAsync();
            _timer.Start();
            Dispatcher.UIThread.Post(async () => await CheckScheduleAsync());
        }

        /// <summary>
        /// Sets IsBroadcasting from today's schedule and, the first time the current time falls in
        /// a slot, downloads that slot's SatData. No clock value or no schedule: not broadcasting.
        /// </summary>
        internal async Task CheckScheduleAsync()
        {
            var now = App.TimeService?.CurrentEasternTime;
            // Until the clock has its first value, look again every second rather than every minute.
            _timer.Interval = now.HasValue ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(1);
            FileInfoData? slot = null;
            if (now.HasValue)
            {
                try
                {
                    var schedule = await new BroadcastScheduleParserService().GetScheduleForDateAsync(now.Value.Date);
                    var time = now.Value.TimeOfDay;
                    slot = schedule.Folders.SelectMany(folder => folder.Files).FirstOrDefault(file =>
                        TryParseClock(file.StartTime, out var start) && TryParseClock(file.EndTime, out var end)
                        && start <= time && time < end);
                }
                catch (Exception ex)
                {
                    App.LogUpdate("Could not read today's broadcast schedule.", ex);
                }
            }

            if (IsBroadcasting != (slot != null))
            {
                IsBroadcasting = slot != null;
                OnBroadcastingStateChanged?.Invoke(this, IsBroadcasting);
            }

            if (slot == null)
                return;
            var slotKey = $"{now:yyyy-MM-dd} {slot.StartTime}-{slot.EndTime}";
            if (slotKey != _lastFetchedSlot)
            {
                _lastFetchedSlot = slotKey;
                App.LogUpdate($"Broadcast slot {slot.StartTime}-{slot.EndTime} began; downloading SatData.");
                await ForceMostRecentUpdateAsync();
            }
        }

        /// <summary>
        /// Reads "HH:mm"; "24:00" stands for the end of the day.
        /// </summary>
        private static bool TryParseClock(string? text, out TimeSpan time)
        {
            time = default;
            var parts = text?.Split(':');
            if (parts?.Length != 2 || !int.TryParse(parts[0], out var hours) || !int.TryParse(parts[1], out var minutes))
                return false;
            time = new TimeSpan(hours, minutes, 0);
            return true;
        }

        /// <summary>
        /// Downloads the configured emulator's SatData zip and extracts it into DownloadLocation.
        /// Does nothing while a download runs; a cancelled or failed download is logged, not
        /// thrown, and leaves DownloadLocation as it was.
        /// </summary>
        public async Task ForceMostRecentUpdateAsync()
        {
            if (IsDownloading)
                return;

            SetDownloading(true);
            var cancellation = _downloadCancellation = new CancellationTokenSource();
            var zipPath = Path.GetTempFileName();
            try
            {
                var config = new ConfigService().LoadConfig();
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Authorization = await new BroadcastScheduleParserService().GetBroadcastAuthorizationAsync();
                var url = $"{BroadcastScheduleParserService.BroadcastServer}/client/satdata/{Uri.EscapeDataString(config.Emulator ?? "")}.zip";

                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                ProgressChanged?.Invoke(0);

                await using (var zipFile = File.Create(zipPath))
                await using (var stream = await response.Content.ReadAsStreamAsync(cancellation.Token))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, cancellation.Token)) > 0)
                    {
                        await zipFile.WriteAsync(buffer.AsMemory(0, read), cancellation.Token);
                        received += read;
                        if (total > 0)
                            ProgressChanged?.Invoke((int)(received * 100 / total.Value));
                    }
                }

                // Extracted only once the whole archive is here, so a cancel never leaves half of it.
                cancellation.Token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(config.DownloadLocation!);
                ZipFile.ExtractToDirectory(zipPath, config.DownloadLocation!, overwriteFiles: true);
                ProgressChanged?.Invoke(100);
                App.LogUpdate($"SatData for {config.Emulator} downloaded to {config.DownloadLocation}.");
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                App.LogUpdate("SatData download cancelled.");
            }
            catch (Exception ex)
            {
                App.LogUpdate("SatData download failed.", ex);
            }
            finally
            {
                File.Delete(zipPath);
                _downloadCancellation = null;
                cancellation.Dispose();
                SetDownloading(false);
            }
        }

        /// <summary>
        /// Cancels the running download, if any.
        /// </summary>
        public void CancelDownload()
        {
            _downloadCancellation?.Cancel();
        }

        private void SetDownloading(bool isDownloading)
        {
            IsDownloading = isDownloading;
            OnDownloadingStateChanged?.Invoke(this, isDownloading);
        }
    }
}
