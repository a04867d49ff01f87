using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SatellaviewPlusX5.ViewModels;
using SatellaviewPlusX5.Views;
using Avalonia.Controls;
using Avalonia.Platform;
using System;
using System.IO;
using System.Linq;
using SatellaviewPlusX5.Services;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Icon = MsBox.Avalonia.Enums.Icon;
using System.Diagnostics;

namespace SatellaviewPlusX5;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted; reading it before then yields null
    /// despite the non-nullable type.
    /// </summary>
    public static TimeApiService TimeService { get; private set; } = null!; // Hold global instance of the timeservice -- it's going to be created only once
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Satellaview+ V5",
        "satellaplus.log"
    );
    /// <summary>
    /// Shared by LogUpdate and TrimLogIfNeeded so an append and a trim never interleave on the same
    /// file.
    /// </summary>
    private static readonly object LogLock = new(); // lock object for thread-safe logging

    /// <summary>
    ///  Initialize XAML
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Run when app is initialized and open MainWindow
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // ✅ Initialize time service
        TimeService = new TimeApiService();
        // Initialize MainWindow and ViewModel when program launches
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The same instance is both the window's DataContext and the timer's target, so the
            // clock updates what the window shows.
            var vm = new MainViewModel();
            var config = new ConfigService().LoadConfig(); // ✅ Load config for startup settings

            desktop.MainWindow = new MainWindow { DataContext = vm };

            // ✅ Start a timer that updates the time every second
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer ticks on the UI thread, so the view model can be updated here
            // without marshalling.
            timer.Tick += (_, _) =>
            {
                var time = TimeService.CurrentEasternTime;

                // Safely update the MainWindow's DataContext
                vm.UpdateTime(time);
            };
            timer.Start();

            // The stream is disposed when this method returns; the WindowIcon is built from it
            // before then.
            using var iconStream =
                AssetLoader.Open(new Uri("avares://SatellaviewPlusX5/Assets/trayicon.ico"));

            // The menu must exist before items are added, because trayIcon.Menu.Items is used
            // directly below.
            var trayIcon = new TrayIcon
            {
                Icon = new WindowIcon(iconStream),
                ToolTipText = "Satellaview+",

                // ✅ REQUIRED: create an empty NativeMenu so TrayIcon renders context menu support
                Menu = new NativeMenu()
            };

            // ✅ Add menu items after the Menu object exists
            var showItem = new NativeMenuItem("Show");
            showItem.Click += (_, _) =>
            {
                desktop.MainWindow?.Show();
            };
            trayIcon.Menu.Items.Add(showItem);

            var hideItem = new NativeMenuItem("Hide");
            hideItem.Click += (_, _) =>
            {
                desktop.MainWindow?.Hide();
            };
            trayIcon.Menu.Items.Add(hideItem);

            var exitItem = new NativeMenuItem("Exit");
            exitItem.Click += (_, _) =>
            {
                // Shutdown raises the lifetime Exit event, so OnExit still logs the exit message.
                desktop.Shutdown();
            };
            trayIcon.Menu.Items.Add(exitItem);

            // ✅ Left-click restores the window (important UX improvement)
            trayIcon.Clicked += (_, _) =>
            {
                desktop.MainWindow?.Show();
                // Restoring Normal state matters when the window was minimized, since Show alone
                // leaves it minimized.
                desktop.MainWindow.WindowState = WindowState.Normal;
                desktop.MainWindow?.Activate();
            };

            // Applied after MainWindow is assigned and before the window is shown, so it opens
            // minimized on Windows. X11 ignores a state set before the first show, so it is set
            // again when the window first opens (Opened is raised on every Show, hence the
            // handler removes itself), and the window's handler then hides it.
            if (config.StartMinimized)
            {
                desktop.MainWindow.WindowState = WindowState.Minimized;
                EventHandler? minimizeOnce = null;
                minimizeOnce = (_, _) =>
                {
                    desktop.MainWindow.Opened -= minimizeOnce;
                    desktop.MainWindow.WindowState = WindowState.Minimized;
                };
                desktop.MainWindow.Opened += minimizeOnce;
            }

        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView
            {
                DataContext = new MainViewModel()
            };
        }

        // ✅ Global exception handlers
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject may not be an Exception; the cast then gives null and only the
            // message is logged.
            LogUpdate("UnhandledException", e.ExceptionObject as Exception);
            ShowErrorPopup("A critical error occurred. Please check the logs for details.");
        };

        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            LogUpdate("UnobservedTaskException", e.Exception);
            // Marking the exception observed stops it from escalating under runtimes configured to
            // terminate on unobserved task exceptions.
            e.SetObserved();
            ShowErrorPopup("An unobserved task exception occurred. Please check the logs.");
        };

        // Launch logging and message popups
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Handlers are attached here, before base.OnFrameworkInitializationCompleted, so the
            // startup log line is written.
            lifetime.Startup += OnStartup;
            lifetime.Exit += OnExit;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Writes one timestamped line, tagged [INF] or, when ex is given, [!][EXC] with the full
    /// exception text. Any failure is shown as a popup rather than thrown.
    /// </summary>
    public static void LogUpdate(string message, Exception? ex = null)
    {
        try
        {
            // Creating the folder each call is harmless when it exists and covers a deleted log
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            string logEntry = ex != null
                ? $"[!][EXC] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}: {ex}"
                : $"[INF] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";

            lock (LogLock) // lock to ensure thread safety
            {
                File.AppendAllText(LogPath, logEntry + Environment.NewLine);
            }

            // Taken as a separate lock after the append's lock is released; C# locks are
            // reentrant, so nesting would also work, but this keeps each hold short.
            TrimLogIfNeeded(); // keep this OUTSIDE the lock to avoid lock-inside-lock
        }
        catch (Exception ex2)
        {
            ShowErrorPopup($"Error writing log file:\n{ex2}");
        }
    }

    /// <summary>
    /// Keeps only the newest 1000 lines; with 1003 lines, the first 3 are dropped. The whole file
    /// is read on every log call.
    /// </summary>
    private static void TrimLogIfNeeded()
    {
        lock (LogLock) // lock to ensure full safety during trim
        {
            var lines = File.ReadLines(LogPath).ToList();
            if (lines.Count > 1000)
            {
                var trimmed = lines.Skip(lines.Count - 1000).ToList();
                File.WriteAllLines(LogPath, trimmed);
            }
        }
    }

    // ✅ Opens OS-native file explorer to show the log file location
    public static void OpenLogFileInExplorer()
    {
        try
        {
            // ✅ Ensure directory and log file exist before opening
            var dir = System.IO.Path.GetDirectoryName(LogPath);
            if (dir == null)
                return; // ✅ Explicitly handle null

            if (!File.Exists(LogPath))
            {
                Directory.CreateDirectory(dir);
                // Creating an empty file lets the platform file manager highlight it with
                // select/reveal.
                File.WriteAllText(LogPath, ""); // create empty file
            }
            // ✅ Cross-platform logic: open folder and highlight log file

            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{LogPath}\"");
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", $"-R \"{LogPath}\"");
            }
            else if (OperatingSystem.IsLinux())
            {
                // ✅ Cascade through common Linux file managers
                string[] linuxOpeners = { "xdg-open", "nautilus", "dolphin", "thunar", "pcmanfm" };

                // Process.Start throws when the program is not found, so each opener is tried in
                // order until one starts.
                foreach (var opener in linuxOpeners)
                {
                    try
                    {
                        // Linux openers receive the folder, not the file, so the log is not
                        // highlighted there.
                        System.Diagnostics.Process.Start(opener, $"\"{dir}\"");
                        return; // success
                    }
                    catch
                    {
                        // try next
                    }
                }

                // ✅ Fallback: try xdg-open directly with just the folder
                System.Diagnostics.Process.Start("xdg-open", $"\"{dir}\"");
            }
        }
        catch (Exception ex)
        {
            ShowErrorPopup($"Failed to open log file location:\n{ex}");
        }
    }

    private void OnStartup(object? sender, ControlledApplicationLifetimeStartupEventArgs e)
    {
        LogUpdate("Satellaview+ started!");
    }

    private void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        LogUpdate("Satellaview+ is exiting; see you next time!");
    }

    /// <summary>
    /// Show an error popup window
    /// </summary>
    /// <param name="message">Message to show</param>
    /// <param name="title">Title of the window, default is error</param>
    public static void ShowErrorPopup(string message, string title = "Error")
    {
        // Posted to the UI thread so callers from any thread, including exception handlers, can
        // use it; it returns without waiting for the dialog.
        Dispatcher.UIThread.Post(() =>
        {
            var messageBox = MsBox.Avalonia.MessageBoxManager
                .GetMessageBoxStandard(title, message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen);

            // Not awaited; the box is shown and this method returns immediately.
            messageBox.ShowWindowAsync();
        });
    }

    /// <summary>
    /// Prompt the user on the UI thread
    /// </summary>
    /// <param name="message">Message in issue</param>
    /// <param name="title">Title of the window, default is information</param>
    /// <returns>MessageBox.Avalonia.Enums.ButtonResult</returns>
    public static async Task<MsBox.Avalonia.Enums.ButtonResult> UserPromptPopup(string message, string title = "Information")
    {
        // ✅ Switch to UI thread and wait for result
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var messageBox = MessageBoxManager
                .GetMessageBoxStandard(title, message, ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen);

            // Awaited on the UI thread, so the caller receives the button the user pressed (Yes or
            // No).
            return await messageBox.ShowWindowAsync();
        });
    }
}
