/*
 * Backs the schedule page. It lists the last ten dates as MM/dd strings and, when one is selected,
 * parses it and loads that day's folders from BroadcastScheduleParserService into Folders. The
 * constructor fills the dates and selects the newest, which starts the first load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SatellaviewPlusX5.DataModel;
using SatellaviewPlusX5.Services;

namespace SatellaviewPlusX5.ViewModels
{
    public class SchedulePageViewModel : ViewModelBase
    {
        private string _selectedDate;
        // Counts the loads started, so only the newest one fills Folders.
        private int _loadCount;
        public ObservableCollection<string> RecentDates { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Choosing a date starts loading the schedule without awaiting it; after a fast second
        /// choice, an earlier load that finishes last is dropped rather than overwriting Folders.
        /// </summary>
        public string SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (_selectedDate != value)
                {
                    _selectedDate = value;
                    OnPropertyChanged(nameof(SelectedDate));
                    // A value that does not parse starts no load, so Folders keeps the previous
                    // day's entries.
                    if (value != null && DateTime.TryParseExact(value, "MM/dd", null, System.Globalization.DateTimeStyles.None, out var selectedDateTime))
                    {
                        _ = LoadScheduleAsync(selectedDateTime);
                    }
                }
            }
        }

        /// <summary>
        /// Returns today in Eastern time first, then the nine days before it. The list is empty
        /// when the time is unknown, which leaves RecentDates empty.
        /// </summary>
        public List<DateTime> GetLast10Days()
        {
            var nowNullable = App.TimeService.CurrentEasternTime;
            if (nowNullable == null)
            {
                return new List<DateTime>();
            }
            DateTime today = nowNullable.Value.Date;
            return Enumerable.Range(0, 10).Select(i => today.AddDays(-i)).ToList();
        }

        private ObservableCollection<FolderInfo> _folders = new ObservableCollection<FolderInfo>();

        public ObservableCollection<FolderInfo> Folders
        {
            get => _folders;
            set => SetProperty(ref _folders, value);
        }

        public SchedulePageViewModel()
        {
            PopulateRecentDates();
            // With no dates, FirstOrDefault gives null, which equals the unset field, so no load
            // starts and Folders stays empty.
            SelectedDate = RecentDates.FirstOrDefault();
        }

        public void PopulateRecentDates()
        {
            RecentDates.Clear();
            foreach (var date in GetLast10Days())
            {
                RecentDates.Add(date.ToString("MM/dd"));
            }
        }

        public async Task LoadScheduleAsync(DateTime date)
        {
            // For example, choosing 03/10 and then 03/09 starts loads 1 and 2. If load 1 finishes
            // last, 1 no longer equals _loadCount, so its result is dropped.
            int load = ++_loadCount;
            var scheduleData = await new BroadcastScheduleParserService().GetScheduleForDateAsync(date);
            if (load != _loadCount)
                return;

            // The same collection is cleared and refilled rather than replaced, so the view keeps
            // its binding to it.
            Folders.Clear();
            foreach (var folder in scheduleData.Folders)
            {
                Folders.Add(folder);
            }
        }
    }
}
