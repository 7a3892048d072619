/*
 * Export setting: the CSV field delimiter, a semicolon by default.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public class DataExportConfig
{
	public string CSVDelimiter { get; set; } = ";";
}
