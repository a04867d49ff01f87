/*
 * Drives the main window: a navigation list whose selection creates a fresh page view model, a
 * radio stream that starts muted, download progress mirrored from the shared download service, and
 * settings stored through ConfigService. Each setting command loads the config file, changes one
 * field and saves it back. A file watcher copies outside changes to the download location into
 * SelectedEmulatorFolder. The constructor subscribes to the service singleton and starts the
 * watcher and audio, so Dispose must run to detach and release them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatellaviewPlusX5.Services;

namespace SatellaviewPlusX5.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        private readonly AudioPlayerService _audioPlayerService;
        private readonly UpdateSchedulerAndDownloadService _service;
        private readonly ConfigService _configService;
        private readonly System.IO.FileSystemWatcher _configWatcher;

        /// <summary>
        /// The order here sets the navigation list order. Each entry's label comes from its type
        /// name and its icon from an application resource key.
        /// </summary>
        public ObservableCollection<ListItemTemplate> Items { get; } =
        [
            new ListItemTemplate(typeof(HomePageViewModel), "HomeIconUri"),
            new ListItemTemplate(typeof(DownloadSatDataPageViewModel), "DownloadIconUri"),
            new ListItemTemplate(typeof(SchedulePageViewModel), "ScheduleIconUri"),
            new ListItemTemplate(typeof(HelpAndFAQPageViewModel), "FaqIconUri"),
        ];

        [ObservableProperty]
        private bool _isDownloading;

        [ObservableProperty]
        private bool _isMuted;

        [ObservableProperty]
        private int _progressValue;

        [ObservableProperty]
        private string _selectedEmulatorFolder;

        [ObservableProperty]
        private string _selectedEmulator;

        [ObservableProperty]
        private bool _startMinimizedBool;

        [ObservableProperty]
        private bool _exitOnCloseBool;

        [ObservableProperty]
        private string _timeText = "NaN:NaN:NaN";

        [ObservableProperty]
        private bool _isPaneOpen = true;

        /// <summary>
        /// This instance is replaced during construction, because selecting the Home item below
        /// creates a new HomePageViewModel.
        /// </summary>
        [ObservableProperty]
        private ViewModelBase _currentPage = new HomePageViewModel();

        [ObservableProperty]
        private ListItemTemplate _selectedListItem;

        public ICommand UpdateEmulatorCommand { get; }
        public ICommand UpdateExitOnCloseCommand { get; }
        public ICommand UpdateStartMinimizedCommand { get; }

        public MainViewModel()
        {
            // The audio service is created before IsMuted is set, because the generated IsMuted
            // setter calls OnIsMutedChanged, which uses it.
            _audioPlayerService = new AudioPlayerService();
            _audioPlayerService.PlayStream(Environment.GetEnvironmentVariable("SATELLAVIEW_RADIO_STREAM") ?? "https://radio-stream.example/stream");
            IsMuted = true; // default muted
            _audioPlayerService.IsMuted = IsMuted;

            _service = UpdateSchedulerAndDownloadService.Instance;
            _service.OnDownloadingStateChanged += HandleDownloadingStateChanged;
            _service.ProgressChanged += OnProgressChanged;

            _configService = new ConfigService();
            _configService.LoadConfig();

            var config = _configService.LoadConfig();
            // Writing the backing fields directly sets the start values without raising
            // PropertyChanged or any generated change hook.
            _selectedEmulatorFolder = config.DownloadLocation;
            _selectedEmulator = config.Emulator;
            _startMinimizedBool = config.StartMinimized;
            _exitOnCloseBool = config.ExitOnClose;

            UpdateEmulatorCommand = new RelayCommand<string>(UpdateEmulator);
            UpdateExitOnCloseCommand = new RelayCommand<bool>(UpdateExitOnClose);
            UpdateStartMinimizedCommand = new RelayCommand<bool>(UpdateStartMinimized);

            _configWatcher = new System.IO.FileSystemWatcher(Path.GetDirectoryName(ConfigService.ConfigFilePath))
            {
                Filter = Path.GetFileName(ConfigService.ConfigFilePath),
                EnableRaisingEvents = true
            };
            // FileSystemWatcher raises Changed on a thread-pool thread, and one save can raise it
            // more than once. SaveConfig empties the file before writing, so a read can catch it
            // empty or half written; that read is skipped (the same write raises Changed again once
            // the file is whole), since an exception thrown here would stop the watcher for good.
            _configWatcher.Changed += (_, _) =>
            {
                try
                {
                    var updatedConfig = _configService.LoadConfig();
                    // Only the download location is refreshed from outside changes; the emulator
                    // and the two flags keep their in-memory values.
                    SelectedEmulatorFolder = updatedConfig.DownloadLocation;
                }
                catch (System.Text.Json.JsonException)
                {
                }
            };

            SelectedListItem = Items.First(item => item.ModelType == typeof(HomePageViewModel));
        }

        partial void OnIsMutedChanged(bool value)
        {
            _audioPlayerService.IsMuted = value;
        }

        /// <summary>
        /// Each selection builds a new page through its parameterless constructor, so a page's
        /// state is lost when the user navigates away and back. For example, returning to Schedule
        /// reloads its dates and its schedule.
        /// </summary>
        partial void OnSelectedListItemChanged(ListItemTemplate value)
        {
            if (value is null)
                return;
            var instance = Activator.CreateInstance(value.ModelType);
            if (instance is null)
                return;
            // The replaced page releases its subscriptions to the download service.
            (CurrentPage as IDisposable)?.Dispose();
            CurrentPage = (ViewModelBase)instance;
        }

        public void UpdateTime(DateTime? time)
        {
            // A null time shows the same placeholder the field starts with; otherwise the text is
            // 24-hour time, such as 14:05:09.
            TimeText = time?.ToString("HH:mm:ss") ?? "NaN:NaN:NaN";
        }

        [RelayCommand]
        private async Task SelectEmulatorFolder()
        {
            // Only a classic desktop lifetime provides a main window and its storage provider;
            // otherwise the else branch logs and nothing changes.
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            try
            {
                if (mainWindow?.StorageProvider != null)
                {
                    var storageProvider = mainWindow.StorageProvider;
                    var folderOptions = new Avalonia.Platform.Storage.FolderPickerOpenOptions
                    {
                        Title = "Select your Emulator's root folder (contains Executable)...",
                        AllowMultiple = false
                    };

                    var result = await storageProvider.OpenFolderPickerAsync(folderOptions);
                    if (result.Count > 0)
                    {
                        var folderPath = result[0].Path.LocalPath;
                        App.LogUpdate($"Selected Emulator's root folder: {folderPath}");
                        var config = _configService.LoadConfig();
                        config.DownloadLocation = folderPath;
                        // SelectedEmulatorFolder is not set here. The save changes the watched
                        // file, and the watcher's Changed handler reads the new location back into
                        // the property.
                        _configService.SaveConfig(config);
                        App.LogUpdate("Download location successfully updated in config.json.");
                    }
                    else
                    {
                        App.LogUpdate("No emulation folder was selected. Current download location: " + _configService.LoadConfig().DownloadLocation);
                    }
                }
                else
                {
                    App.LogUpdate("StorageProvider is not available.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the picker or the config calls is logged rather than thrown
                // out of the command.
                App.LogUpdate($"An error occurred: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Each setting command reads the whole config first, so saving one field keeps the others,
        /// including a location written by SelectEmulatorFolder.
        /// </summary>
        private void UpdateEmulator(string emulator)
        {
            SelectedEmulator = emulator;
            var config = _configService.LoadConfig();
            config.Emulator = emulator;
            _configService.SaveConfig(config);
            App.LogUpdate($"Emulator updated to: {emulator}");
        }

        private void UpdateExitOnClose(bool exitOnClose)
        {
            ExitOnCloseBool = exitOnClose;
            var config = _configService.LoadConfig();
            config.ExitOnClose = exitOnClose;
            _configService.SaveConfig(config);
            App.LogUpdate($"Exit on Close set to: {exitOnClose}");
        }

        private void UpdateStartMinimized(bool startMinimized)
        {
            StartMinimizedBool = startMinimized;
            var config = _configService.LoadConfig();
            config.StartMinimized = startMinimized;
            _configService.SaveConfig(config);
            App.LogUpdate($"Start Minimized set to: {startMinimized}");
        }

        private void OnProgressChanged(int progress)
        {
            ProgressValue = progress;
        }

        private void HandleDownloadingStateChanged(object sender, bool isDownloading)
        {
            IsDownloading = isDownloading;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        [RelayCommand]
        private void TriggerPane() => IsPaneOpen = !IsPaneOpen;

        [RelayCommand]
        private void ToggleMute()
        {
            // Setting IsMuted runs OnIsMutedChanged, which passes the new state to the audio
            // service.
            IsMuted = !IsMuted;
            App.LogUpdate($"SoundLink+ muted: {IsMuted}");
        }

        /// <summary>
        /// This only asks the service to cancel; IsDownloading and ProgressValue change only when
        /// the service raises its events.
        /// </summary>
        [RelayCommand]
        private void CancelDownload() => UpdateSchedulerAndDownloadService.Instance.CancelDownload();

        /// <summary>
        /// Detaching the handlers stops the singleton from holding a reference to this view model;
        /// the watcher and the audio service are released here too.
        /// </summary>
        public void Dispose()
        {
            _audioPlayerService.Dispose();
            _service.OnDownloadingStateChanged -= HandleDownloadingStateChanged;
            _service.ProgressChanged -= OnProgressChanged;
            _configWatcher.Dispose();
        }
    }

    /// <summary>
    /// A navigation entry: the page type to create, a label derived from the type name and an icon
    /// path read from application resources.
    /// </summary>
    public class ListItemTemplate
    {
        public ListItemTemplate(Type type, string iconPath)
        {
            ModelType = type;
            Label = ConvertToReadableLabel(type.Name);
            Avalonia.Application.Current.TryFindResource(iconPath, out var resourceUri);
            ListItemIconPath = (string)resourceUri;
        }

        /// <summary>
        /// Turns a type name into a menu label. For example, DownloadSatDataPageViewModel becomes
        /// DownloadSatData, then Download&lt;&lt;&lt;SATDATA&gt;&gt;&gt;. The placeholder has no
        /// lowercase-to-uppercase pair, so the camel-case split leaves it whole, and restoring it
        /// with a leading space gives Download SatData. HelpAndFAQPageViewModel becomes Help &amp;
        /// FAQ.
        /// </summary>
        private string ConvertToReadableLabel(string typeName)
        {
            var readable = typeName.Replace("PageViewModel", "").Replace("PageView", "");
            // SoundLink and SatData are swapped for placeholders so the later steps do not split
            // them into two words; only one of them is handled per name.
            if (readable.Contains("SoundLink"))
                readable = readable.Replace("SoundLink", "<<<SOUNDLINK>>>");
            else if (readable.Contains("SatData"))
                readable = readable.Replace("SatData", "<<<SATDATA>>>");
            readable = readable.Replace("Plus", "+");
            readable = readable.Replace("And", " & ");
            readable = System.Text.RegularExpressions.Regex.Replace(readable, "([a-z])([A-Z])", "$1 $2");
            // Puts a space after a plus sign that is not already followed by whitespace, so
            // Satellaview+X5 becomes Satellaview+ X5.
            readable = System.Text.RegularExpressions.Regex.Replace(readable, @"\+([^\s])", "+ $1");
            if (readable.Contains("<<<SOUNDLINK>>>"))
                readable = readable.Replace("<<<SOUNDLINK>>>", "SoundLink");
            else if (readable.Contains("<<<SATDATA>>>"))
                readable = readable.Replace("<<<SATDATA>>>", " SatData");
            // Trim removes spaces added at the ends, such as the one before SatData when it starts
            // the name.
            return readable.Trim();
        }

        public string Label { get; }
        public Type ModelType { get; }
        public string ListItemIconPath { get; set; }
    }
}
