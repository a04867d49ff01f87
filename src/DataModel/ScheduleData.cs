using System.Collections.Generic;

namespace SatellaviewPlusX5.DataModel;

/// <summary>
/// One day's broadcast schedule as read by BroadcastScheduleParserService.
/// </summary>
public class ScheduleData
{
	public List<FolderInfo> Folders { get; set; } = new();
}

public class FolderInfo
{
	public string? FolderName { get; set; }
	public List<FileInfoData> Files { get; set; } = new();
}

/// <summary>
/// One broadcast file; StartTime and EndTime are Eastern "HH:mm".
/// </summary>
public class FileInfoData
{
	public string? FileName { get; set; }
	public string? StartTime { get; set; }
	public string? EndTime { get; set; }
}
