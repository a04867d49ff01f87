namespace SatellaviewPlusX5;

/// <summary>
/// Settings read via ConfigService; StartMinimized is used at launch to minimize the main window.
/// </summary>
public class AppConfig
{
	// Where satellaview content will be downloaded to
	public string? DownloadLocation { get; set; }
	// Default Emulator to be used
	public string? Emulator { get; set; }
	// Whether the app should minimize on startup
	public bool StartMinimized { get; set; }
	// Whether to exit (stop) on close
	public bool ExitOnClose { get; set; }
}
