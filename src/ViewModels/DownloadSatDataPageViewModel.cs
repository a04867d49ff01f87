/*
 * Backs the page that lets the user force a download of the latest satellite data. It reads the
 * download service singleton's downloading and broadcasting flags, turns them into a message and
 * an enable rule, and forwards the button to the service. The constructor subscribes to the
 * service's two state events, so Dispose must run to detach them.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatellaviewPlusX5.Services;

namespace SatellaviewPlusX5.ViewModels
{
    public partial class DownloadSatDataPageViewModel : ViewModelBase, IDisposable
    {
        [ObservableProperty]
        private string _broadcastingMessage;

        /// <summary>
        /// This is computed from the service on each read and has no backing field, so the view
        /// only refreshes it when a handler raises its change. It is true only while a broadcast is
        /// on and no download is running.
        /// </summary>
        public bool CanForceDownload
        {
            get
            {
                return !SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance.IsDownloading
                    && SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance.IsBroadcasting;
            }
        }

        [ObservableProperty]
        private bool _buttonEnabled = true;

        public DownloadSatDataPageViewModel()
        {
            LoadAndDownloadSatDataCommand = new AsyncRelayCommand(LoadAndDownloadSatDataAsync);
            var service = SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance;
            // These handlers stay subscribed to the singleton until Dispose, which MainViewModel
            // calls when navigation replaces this page.
            service.OnDownloadingStateChanged += HandleDownloadingStateChanged;
            service.OnBroadcastingStateChanged += HandleBroadcastingStateChanged;
            // Sets the message from the current state, because the event handlers only cover later
            // changes.
            UpdateBroadcastingMessage();
        }

        private void HandleDownloadingStateChanged(object? sender, bool e) => OnPropertyChanged(nameof(CanForceDownload));

        /// <summary>
        /// A broadcast change affects both the enable rule and the message.
        /// </summary>
        private void HandleBroadcastingStateChanged(object? sender, bool e)
        {
            OnPropertyChanged(nameof(CanForceDownload));
            UpdateBroadcastingMessage();
        }

        public void Dispose()
        {
            var service = SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance;
            service.OnDownloadingStateChanged -= HandleDownloadingStateChanged;
            service.OnBroadcastingStateChanged -= HandleBroadcastingStateChanged;
        }

        private void UpdateBroadcastingMessage()
        {
            if (SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance.IsBroadcasting)
                BroadcastingMessage = "We're broadcasting! Click the button below if you did not receive an automatic update!";
            else
                BroadcastingMessage = "The broadcast has ended for the day. See you tomorrow!\u2606";
        }

        public AsyncRelayCommand LoadAndDownloadSatDataCommand { get; }

        private async Task LoadAndDownloadSatDataAsync()
        {
            await SatellaviewPlusX5.Services.UpdateSchedulerAndDownloadService.Instance.ForceMostRecentUpdateAsync();
        }
    }
}
