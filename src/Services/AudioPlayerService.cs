/*
 * Plays a network audio stream through LibVLC, with every VLC call made on one dedicated
 * background thread. The constructor starts that thread and blocks until VLC is set up. Public
 * members then hand work to the thread as actions in a queue, which it runs one at a time in
 * order. Player events for errors, end of stream and stops feed back into RestartStream, which
 * replays the last URL given to PlayStream. Dispose queues the final cleanup behind any pending
 * actions and blocks new ones.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using LibVLCSharp.Shared;
using SatellaviewPlusX5;
using Avalonia.Threading;

namespace SatellaviewPlusX5.Services
{
    public class AudioPlayerService : IDisposable
    {
        // VLC state
        private LibVLC? _libVlc;
        private MediaPlayer? _mediaPlayer;

        // Dedicated VLC thread
        private readonly Thread _vlcThread;
        /// <summary>
        /// Signalled once the VLC thread has created its objects, or once setup has thrown, so the
        /// constructor does not wait forever in either case.
        /// </summary>
        private readonly AutoResetEvent _vlcInitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set after each enqueue. As an auto-reset event it holds one signal, so an action queued
        /// between a failed dequeue and the wait still wakes the loop at once.
        /// </summary>
        private readonly AutoResetEvent _vlcWakeEvent = new AutoResetEvent(false);
        private readonly ConcurrentQueue<Action> _vlcActions = new ConcurrentQueue<Action>();

        // Playback state
        private string? _currentUrl;
        /// <summary>
        /// True from the moment a restart is queued until that action finishes, so several player
        /// events in a row queue only one restart.
        /// </summary>
        private bool _isRestarting;
        private bool _disposed;

        public AudioPlayerService()
        {
            _vlcThread = new Thread(VlcThreadStart)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
                Name = "VLC-Audio-Thread"
            };
            _vlcThread.Start();

            // Wait until VLC is initialized
            _vlcInitEvent.WaitOne();
        }

        public void PlayStream(string streamUrl)
        {
            if (string.IsNullOrWhiteSpace(streamUrl))
                throw new ArgumentException("Invalid stream URL.", nameof(streamUrl));

            // Stored on the calling thread before queuing so RestartStream has a URL to replay.
            // The action plays the captured streamUrl, so a later call does not change what this
            // one plays.
            _currentUrl = streamUrl;

            EnqueueVlcAction(() =>
            {
                if (_libVlc == null || _mediaPlayer == null)
                    return;

                try
                {
                    using var media = new Media(_libVlc, streamUrl, FromType.FromLocation);
                    _mediaPlayer.Play(media);
                    App.LogUpdate($"Started audio stream: {streamUrl}");
                }
                catch (Exception ex)
                {
                    App.LogUpdate("Failed to start audio stream.", ex);
                }
            });
        }

        public void RestartStream()
        {
            // No restart happens before the first PlayStream, and none while one is already
            // pending.
            if (_currentUrl == null || _isRestarting)
                return;

            _isRestarting = true;

            EnqueueVlcAction(() =>
            {
                if (_libVlc == null || _mediaPlayer == null || _currentUrl == null)
                {
                    // The flag is cleared on this early exit too; otherwise every later restart
                    // would be refused.
                    _isRestarting = false;
                    return;
                }

                try
                {
                    App.LogUpdate("Restarting audio stream...");
                    _mediaPlayer.Stop();

                    using var media = new Media(_libVlc, _currentUrl, FromType.FromLocation);
                    _mediaPlayer.Play(media);
                }
                catch (Exception ex)
                {
                    App.LogUpdate("Failed to restart audio stream.", ex);
                }
                finally
                {
                    _isRestarting = false;
                }
            });
        }

        public bool IsMuted
        {
            get
            {
                bool muted = false;
                // Already on the VLC thread, so the value is read directly: queuing and waiting
                // here would block the only thread that can run the action.
                if (Thread.CurrentThread == _vlcThread)
                    return _mediaPlayer?.Mute ?? false;
                var done = new ManualResetEventSlim(false);
                EnqueueVlcAction(() =>
                {
                    if (_mediaPlayer != null)
                        muted = _mediaPlayer.Mute;
                    done.Set();
                });
                // Waits at most one second. If the action has not run by then, or there is no
                // player, the getter returns false.
                done.Wait(TimeSpan.FromSeconds(1));
                return muted;
            }
            set
            {
                // The setter does not wait; the change applies when the VLC thread reaches it.
                EnqueueVlcAction(() =>
                {
                    if (_mediaPlayer != null)
                        _mediaPlayer.Mute = value;
                });
            }
        }

        private void EnqueueVlcAction(Action action)
        {
            // After Dispose, new actions are dropped silently, including mute changes and restarts
            // from player events.
            if (_disposed)
                return;

            _vlcActions.Enqueue(action);
            _vlcWakeEvent.Set();
        }

        private void VlcThreadStart()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Core.Initialize(null);
                    // For example, with the app in /opt/app this passes
                    // --plugin-path=/opt/app/libvlc/plugins.
                    var pluginPath = Path.Combine(Path.Combine(AppContext.BaseDirectory, "libvlc"), "plugins");
                    _libVlc = new LibVLC(new[] { $"--plugin-path={pluginPath}" });
                }
                else // Windows, Mac, etc.
                {
                    Core.Initialize(null);
                    _libVlc = new LibVLC();
                }

                _mediaPlayer = new MediaPlayer(_libVlc);

                HookEvents();

                _vlcInitEvent.Set();

                // VLC message loop
                while (true)
                {
                    // Runs queued actions until the queue is empty, then sleeps on the wake event.
                    // An action that throws is logged and the loop goes on.
                    if (_vlcActions.TryDequeue(out var action))
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            App.LogUpdate("Error in VLC action.", ex);
                        }
                    }
                    else
                    {
                        _vlcWakeEvent.WaitOne();
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogUpdate("Fatal error in VLC thread.", ex);
                // Releases the waiting constructor. No loop runs after this, so queued actions are
                // not executed.
                _vlcInitEvent.Set();
            }
        }

        private void HookEvents()
        {
            if (_mediaPlayer == null)
                return;

            // All three handlers lead to the same RestartStream call, which replays _currentUrl.
            _mediaPlayer.EncounteredError += (_, _) =>
            {
                App.LogUpdate("VLC encountered an error. Scheduling restart...");
                RestartStream();
            };

            _mediaPlayer.EndReached += (_, _) =>
            {
                App.LogUpdate("VLC reached end of stream. Scheduling restart...");
                RestartStream();
            };

            _mediaPlayer.Stopped += (_, _) =>
            {
                // A Stop during cleanup must not schedule a restart; after Dispose,
                // EnqueueVlcAction would drop one anyway.
                if (!_disposed)
                {
                    App.LogUpdate("VLC stopped unexpectedly. Scheduling restart...");
                    RestartStream();
                }
            };
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // Cleanup runs on the VLC thread, after any actions already queued; it is queued
            // directly, since EnqueueVlcAction drops actions once disposed.
            _vlcActions.Enqueue(() =>
            {
                try
                {
                    _mediaPlayer?.Stop();
                    _mediaPlayer?.Dispose();
                    _libVlc?.Dispose();
                }
                catch (Exception ex)
                {
                    App.LogUpdate("Error disposing VLC objects.", ex);
                }
            });

            // Wakes the loop if it is idle, so the cleanup runs.
            _vlcWakeEvent.Set();
        }
    }
}
