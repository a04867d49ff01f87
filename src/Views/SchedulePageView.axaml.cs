using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SatellaviewPlusX5.ViewModels;
using System;
using System.Threading.Tasks;

namespace SatellaviewPlusX5.Views;

public partial class SchedulePageView : UserControl
{
    public SchedulePageView()
    {
        InitializeComponent();
        DataContext = new SchedulePageViewModel();
        // Not awaited: the constructor returns before the schedule is loaded.
        LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        if (DataContext is SchedulePageViewModel vm && EstTime is DateTime estTime)
        {
            await vm.LoadScheduleAsync(estTime);
        }
    }
    
    /// <summary>
    /// Read on each access, so the load uses Eastern time at the moment it runs; null, and no
    /// load, while the clock has no value yet.
    /// </summary>
    private DateTime? EstTime => App.TimeService.CurrentEasternTime;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
