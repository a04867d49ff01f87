/*
 * Keeps an estimate of the current New York time: a time fetched from a web time API, plus the
 * time elapsed since that fetch as measured by a Stopwatch. The constructor posts the first fetch
 * to the UI thread, then starts a timer that fetches again every minute. Each successful fetch
 * resets the base time, restarts the stopwatch and raises TimeUpdated.
 */
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SatellaviewPlusX5.Services
{
    public class TimeApiService
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly TimeSpan _refreshInterval = TimeSpan.FromMinutes(1);

        private DateTime? _lastFetchedEasternTime;
        private Stopwatch _sinceLastFetch = new Stopwatch();
        private Timer? _minuteTimer;

        /// <summary>
        /// For example, a fetch of 12:00:00 followed by 90 seconds elapsed reads as 12:01:30. The
        /// value is null until the first successful fetch, and a failed refresh leaves the old base
        /// time running.
        /// </summary>
        public DateTime? CurrentEasternTime =>
            _lastFetchedEasternTime.HasValue
                ? _lastFetchedEasternTime.Value + _sinceLastFetch.Elapsed
                : null;

        public event Action<DateTime>? TimeUpdated;

        public TimeApiService()
        {
            Dispatcher.UIThread.Post(async () =>
            {
                await RefreshAsync();

                // The first tick comes one interval after the first fetch completes. Callbacks run
                // on thread-pool threads, so TimeUpdated can be raised off the UI thread.
                _minuteTimer = new Timer(async _ =>
                {
                    await RefreshAsync();
                }, null, _refreshInterval, _refreshInterval);
            });
        }

        private async Task RefreshAsync()
        {
            var time = await FetchEasternTimeAsync();
            if (time.HasValue)
            {
                _lastFetchedEasternTime = time;
                _sinceLastFetch.Restart();
                TimeUpdated?.Invoke(time.Value);
            }
        }

        private async Task<DateTime?> FetchEasternTimeAsync()
        {
            try
            {
                string url = (Environment.GetEnvironmentVariable("SATELLAVIEW_TIME_API") ?? "https://timeapi.io") + "/api/Time/current/zone?timeZone=America/New_York";
                using var doc = JsonDocument.Parse(await _http.GetStringAsync(url));
                // A reply without dateTime gives null with no log entry, unlike a blank value.
                if (!doc.RootElement.TryGetProperty("dateTime", out var dt))
                    return null;

                string? value = dt.GetString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    App.LogUpdate("Date/Time Failed to load.");
                    return null;
                }

                return DateTime.Parse(value);
            }
            catch (Exception ex)
            {
                App.LogUpdate($"Something went wrong retrieving the current time. Message: {ex.Message}", ex);
                return null;
            }
        }
    }
}
