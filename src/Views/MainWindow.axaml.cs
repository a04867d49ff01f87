/*
 * Hides the main window instead of minimizing or closing it, so the app keeps running out of
 * sight; the window is hidden when minimized, when opened already minimized, and on close unless
 * the saved settings allow exiting.
 */
using Avalonia.Controls;
using SatellaviewPlusX5.Services;
using System;

namespace SatellaviewPlusX5.Views;

public partial class MainWindow : Window
{
    private readonly ConfigService _configService = new();

    public MainWindow()
    {
        InitializeComponent();
        
        PropertyChanged += (_, e) => {
            if (e.Property == Window.WindowStateProperty && WindowState == WindowState.Minimized)
            {
                Hide();
            }
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Settings are reloaded on every close, so a changed exit setting applies without a
        // restart.
        var config = _configService.LoadConfig();
        if (!config.ExitOnClose)
        {
            // Cancelling keeps the window alive so it can be shown again.
            e.Cancel = true;
            Hide();
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
    }
}
