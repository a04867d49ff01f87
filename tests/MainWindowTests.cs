/*
 * Tests the main window on the headless platform. Each of the four navigation items shows its own
 * page view. Toggling the pane closes it and turns the button panel from horizontal to vertical.
 */
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SatellaviewPlusX5.ViewModels;
using SatellaviewPlusX5.Views;

namespace SatellaviewPlusX5.Tests;

public class MainWindowTests
{
    /// <summary>
    /// RunJobs drains queued UI work, so bindings and layout are applied before the visual tree is
    /// searched.
    /// </summary>
    private static (MainWindow, MainViewModel) OpenMainWindow()
    {
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    [AvaloniaFact]
    public void MainWindowOpensWithFourPagesEachShownByItsView()
    {
        var (window, vm) = OpenMainWindow();
        var expected = new[] { typeof(HomePageView), typeof(DownloadSatDataPageView), typeof(SchedulePageView), typeof(HelpAndFAQPageView) };

        Assert.Equal(["Home", "Download SatData", "Schedule", "Help & FAQ"], vm.Items.Select(item => item.Label));
        for (int i = 0; i < expected.Length; i++)
        {
            // Selecting an item swaps the page inside the window's single
            // TransitioningContentControl.
            vm.SelectedListItem = vm.Items[i];
            Dispatcher.UIThread.RunJobs();
            var content = window.GetVisualDescendants().OfType<TransitioningContentControl>().Single();
            Assert.Contains(content.GetVisualDescendants(), visual => visual.GetType() == expected[i]);
            // No "Not Found" text may appear in place of the page's view.
            Assert.DoesNotContain(content.GetVisualDescendants().OfType<TextBlock>(), text => text.Text?.StartsWith("Not Found") == true);
        }
        vm.Dispose();
    }

    [AvaloniaFact]
    public void PaneToggleCollapsesThePaneAndStacksItsButtons()
    {
        var (window, vm) = OpenMainWindow();
        var buttonPanel = window.GetVisualDescendants().OfType<StackPanel>().Single(panel => panel.Name == "ButtonPanel");
        // The pane starts open, so its buttons lie side by side.
        Assert.Equal(Orientation.Horizontal, buttonPanel.Orientation);

        // The toggle should close the SplitView's pane and stack the buttons vertically.
        vm.TriggerPaneCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.False(window.GetVisualDescendants().OfType<SplitView>().Single().IsPaneOpen);
        Assert.Equal(Orientation.Vertical, buttonPanel.Orientation);
        vm.Dispose();
    }
}
