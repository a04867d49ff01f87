/*
 * Code-behind for the main view that builds the control from its markup and wires two click
 * handlers: one opens the configuration popup and the other asks the app to show its log file.
 */
using Markdown.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SatellaviewPlusX5.ViewModels;
using LibVLCSharp.Shared;
using System.Net.NetworkInformation;
using SatellaviewPlusX5.Services;

namespace SatellaviewPlusX5.Views;

public partial class MainView : UserControl
{
	#region Var's
	
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Reads App.TimeService on each access instead of keeping its own reference.
	/// </summary>
	private TimeApiService TimeService => App.TimeService;

    #endregion

    #region Misc
    public MainView()
	{
		InitializeComponent();
	}
	private void ShowPopup_Click(object sender, RoutedEventArgs e)
	{
		ConfigPopup.IsOpen = true;
	}

	private void OpenLogFile_click(object sender, RoutedEventArgs e)
	{
		App.OpenLogFileInExplorer();
	}

	#endregion
}
