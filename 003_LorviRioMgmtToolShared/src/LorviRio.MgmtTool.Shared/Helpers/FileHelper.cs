using System.IO.Compression;

namespace LorviRio.MgmtTool.Shared.Helpers;

public static class FileHelper
{
	/// <summary>
	/// Writes a zip archive of the given files (by their file names) to the stream; files in use (log files) are read shared
	/// </summary>
	public static async Task CreateZipArchive(IEnumerable<string> filePaths, Stream stream)
	{
		using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
		foreach (var path in filePaths)
		{
			var entry = archive.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
			await using var entryStream = entry.Open();
			await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			await fileStream.CopyToAsync(entryStream);
		}
	}
}
