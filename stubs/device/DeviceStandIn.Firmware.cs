// Stand-in for a RallaRen device: firmware update and log file. See DeviceStandIn.cs.
// - CB push: start 0xCB2F (size), data 0xCB30, stop 0xCB31, state 0xCB2E [CBFWUpdateState, progress];
//   VZ2 push: 16392-16394, state 0x401D [VZ2FWUpdateState], progress 0x401E.
// - VZ1 push: start 177 (size), data 178, stop 179; downgrade 180 (allows an older image); erase flash 176: a SET programs the
//   image, a GET answers the time left in percent (above 0 from the SET until the programming is done).
// - CB download: 0xCD56 with a URL; the device fetches the file over HTTP in ranges; state 0xCD67
//   [source status, version length, version, CBRaucFWUpdateState, progress].
// An image is checked as the device would: a .wgz by its header (magic "WGZ1", FWType, FWGroup, then version and build as
// 1-byte length + text), a .raucb by the manifest in the CMS before its last 8 bytes ([update] version, build). Then it
// "programs" (progress in steps), reports finished, reboots and comes back with that version; anything else fails.
// - Log file: generate 0xCC96 (SET starts, GET/0xCC97 tell the CBGenerateLogfileStatus), download 0xCD4D start
//   [file type, 0, size (4)], 0xCD4E chunk [offset (4), length (2)], 0xCD4F stop; VZ2 0x444D/0x444E, 0x444A-0x444C.
//   The file is made from the device's state and log when generated.
// - Web UI (a CB's, downloaded by the program over the hub): 0xCD59 start, 0xCD5A chunk, 0xCD5B stop as the log file; a zip
//   with an index.html made from the device's state.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography.Pkcs;
using System.Text;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceState
{
	/// <summary>
	/// State of a pushed update: CBFWUpdateState (VZ2FWUpdateState has the same numbers)
	/// </summary>
	public byte FWUpdateState { get; set; }

	/// <summary>
	/// State of a downloaded update (CBRaucFWUpdateState)
	/// </summary>
	public byte RaucUpdateState { get; set; }
	public byte FWUpdateProgress { get; set; }
	public byte LogfileStatus { get; set; }
	public byte[] Logfile { get; set; }
}

public partial class DeviceStandIn
{
	private MemoryStream _upload;
	private uint _uploadSize;
	private byte[] _image;
	private bool _downgrade;

	[Feature]
	private void RegisterFirmware()
	{
		On(Cmd.CB_FWUpdateStart, (_, cmd) => StartUpload(cmd));
		On(Cmd.CB_FWUpdateData, (_, cmd) => AddUploadData(cmd));
		On(Cmd.CB_FWUpdateStop, (_, cmd) => StopUpload(cmd));
		Value(Cmd.CB_FWUpdateStatus, () => [State.FWUpdateState, State.FWUpdateProgress]);
		On(Cmd.CB_FirmwareDownload, (session, cmd) =>
		{
			var url = Encoding.UTF8.GetString(cmd.Param);
			session.AfterReply = () => DownloadAsync(url);
			return Ack(cmd);
		});
		Value(Cmd.CB_RaucUpdateStatus, () => [(byte)(State.RaucUpdateState == 0 ? CBRaucFWSourceStatus.NotFound : CBRaucFWSourceStatus.Found),
			(byte)State.FirmwareVersion.Length, .. Ascii(State.FirmwareVersion), State.RaucUpdateState, State.FWUpdateProgress]);

		On(Cmd.VZ2_FWUpdateStart, (_, cmd) => StartUpload(cmd));
		On(Cmd.VZ2_FWUpdateData, (_, cmd) => AddUploadData(cmd));
		On(Cmd.VZ2_FWUpdateEnd, (_, cmd) => StopUpload(cmd));
		Value(Cmd.VZ2_FWUpdateStatus, () => [State.FWUpdateState]);
		Value(Cmd.VZ2_FWUpdateProgress, () => [State.FWUpdateProgress]);

		On(Cmd.VZ_FWUploadDataStart, (_, cmd) => StartUpload(cmd));
		On(Cmd.VZ_FWUploadData, (_, cmd) => AddUploadData(cmd));
		On(Cmd.VZ_FWUploadDataStop, (_, cmd) => StopUpload(cmd, false));
		Value(Cmd.VZ_FWDowngrade, null, _ => _downgrade = true);
		On(Cmd.VZ_FWUploadEraseFlash, (_, cmd) => cmd.IsSetCommand ? EraseFlash(cmd)
			: Reply(cmd, [(byte)(State.FWUpdateState == (byte)CBFWUpdateState.Updating ? 100 - State.FWUpdateProgress : 0)]));

		foreach (var (generate, status, start, chunk, stop) in new[]
		{
			(Cmd.CB_GenerateLogfile, Cmd.CB_GenerateLogfileStatus, Cmd.CB_LogfileDownloadStart, Cmd.CB_LogfileDownloadChunk, Cmd.CB_LogfileDownloadStop),
			(Cmd.VZ2_GenerateLogfile, Cmd.VZ2_GenerateLogfileStatus, Cmd.VZ2_LogfileDownloadStart, Cmd.VZ2_LogfileDownloadChunk, Cmd.VZ2_LogfileDownloadStop)
		})
		{
			Value(generate, () => [State.LogfileStatus], _ => GenerateLogfile());
			Value(status, () => [State.LogfileStatus]);
			Download(start, chunk, stop, () => State.Logfile);
		}
		Download(Cmd.CB_WebUIDownloadStart, Cmd.CB_WebUIDownloadChunk, Cmd.CB_WebUIDownloadStop, WebUi);
	}

	/// <summary>
	/// A file handed out in chunks: start [file type] -> [file type, 0, size (4)], chunk [offset (4), length (2)], stop
	/// </summary>
	private void Download(Cmd start, Cmd chunk, Cmd stop, Func<byte[]> file)
	{
		byte[] data = null;
		On(start, (_, cmd) => (data = file()) == null ? Error(cmd, RallaRenErrors.WPE_NOT_EXECUTED)
			: Reply(cmd, [cmd.Param?[0] ?? 0, 0, .. BinaryHelper.Int2Be(data.Length)]));
		On(chunk, (_, cmd) =>
		{
			var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(cmd.Param);
			var length = BinaryPrimitives.ReadUInt16BigEndian(cmd.Param.AsSpan(4));
			return Reply(cmd, data.AsSpan(offset, Math.Min(length, data.Length - offset)).ToArray());
		});
		On(stop, (_, cmd) => Ack(cmd));
	}

	private byte[] WebUi()
	{
		using var zip = new MemoryStream();
		using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
		using (var page = new StreamWriter(archive.CreateEntry("index.html").Open()))
			page.Write($"<!DOCTYPE html><html><head><title>{State.Name}</title></head><body><h1>{State.Name}</h1>" +
				$"<p>{State.Model} {State.Serial}, firmware {State.FirmwareVersion} ({State.BuildNumber})</p></body></html>");
		return zip.ToArray();
	}

	private RallaRenCommand StartUpload(RallaRenCommand cmd)
	{
		_uploadSize = cmd.GetParam<uint>();
		_upload = new MemoryStream();
		(State.FWUpdateState, State.FWUpdateProgress) = ((byte)CBFWUpdateState.Uploading, 0);
		AddLog($"firmware upload of {_uploadSize} bytes");
		return Ack(cmd);
	}

	private RallaRenCommand AddUploadData(RallaRenCommand cmd)
	{
		if (_upload == null)
			return Error(cmd, RallaRenErrors.WPE_NOT_EXECUTED);
		_upload.Write(cmd.Param ?? []);
		State.FWUpdateProgress = (byte)(_upload.Length * 100 / Math.Max(1, _uploadSize));
		return Ack(cmd);
	}

	/// <summary>
	/// The upload's end: the image is programmed now or (install false, VZ1) kept for the erase flash command
	/// </summary>
	private RallaRenCommand StopUpload(RallaRenCommand cmd, bool install = true)
	{
		if (_upload == null)
			return Error(cmd, RallaRenErrors.WPE_NOT_EXECUTED);
		var image = _upload.ToArray();
		_upload = null;
		if (image.Length != _uploadSize)
		{
			State.FWUpdateState = (byte)CBFWUpdateState.Failed;
			AddLog($"firmware upload incomplete ({image.Length} of {_uploadSize} bytes)");
		}
		else if (install)
			_ = Task.Run(() => InstallAsync(image, false));
		else
			_image = image;
		return Ack(cmd);
	}

	/// <summary>
	/// VZ1: programs the uploaded image, an older version only after the downgrade command; refused without a valid image
	/// </summary>
	private RallaRenCommand EraseFlash(RallaRenCommand cmd)
	{
		var (image, downgrade) = (_image, _downgrade);
		(_image, _downgrade) = (null, false);
		if (image == null || ReadImageVersion(image) is not { } version || string.CompareOrdinal(version.Version, State.FirmwareVersion) < 0 && !downgrade)
			return Error(cmd, RallaRenErrors.WPE_NOT_EXECUTED);
		// runs here up to its first wait: the time left is above 0 when the SET is answered
		_ = InstallAsync(image, false);
		return Ack(cmd);
	}

	/// <summary>
	/// Fetches the file of the URL in ranges, as the device's download does
	/// </summary>
	private async Task DownloadAsync(string url)
	{
		var raucb = new Uri(url).AbsolutePath.EndsWith(".raucb");
		SetUpdateState(raucb, CBFWUpdateState.Uploading, CBRaucFWUpdateState.Uploading);
		State.FWUpdateProgress = 0;
		AddLog($"firmware download from {url}");
		try
		{
			using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
			// the size first (from the end, where the bundle keeps its CMS), then the file in ranges within it
			using var last = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(null, 8) } };
			using var tail = await client.SendAsync(last);
			var total = tail.EnsureSuccessStatusCode().Content.Headers.ContentRange?.Length ?? tail.Content.Headers.ContentLength ?? 0;
			using var image = new MemoryStream();
			while (image.Length < total)
			{
				using var request = new HttpRequestMessage(HttpMethod.Get, url);
				request.Headers.Range = new RangeHeaderValue(image.Length, Math.Min(image.Length + 64 * 1024, total) - 1);
				using var response = await client.SendAsync(request);
				await response.EnsureSuccessStatusCode().Content.CopyToAsync(image);
				State.FWUpdateProgress = (byte)(image.Length * 100 / total);
			}
			await InstallAsync(image.ToArray(), raucb);
		}
		catch (Exception e)
		{
			SetUpdateState(raucb, CBFWUpdateState.Failed, CBRaucFWUpdateState.Failed);
			AddLog($"firmware download failed: {e.Message}");
		}
	}

	/// <summary>
	/// Checks the image, programs it in steps, reports finished and reboots with its version (raucb: in the raucb state)
	/// </summary>
	private async Task InstallAsync(byte[] image, bool raucb)
	{
		var version = ReadImageVersion(image);
		if (version == null)
		{
			SetUpdateState(raucb, CBFWUpdateState.Failed, CBRaucFWUpdateState.Failed);
			AddLog("firmware image invalid");
			return;
		}

		AddLog($"programming firmware {version.Value.Version} ({version.Value.Build})");
		SetUpdateState(raucb, CBFWUpdateState.Updating, CBRaucFWUpdateState.Updating);
		for (var progress = 0; progress < 100; progress += 10)
		{
			State.FWUpdateProgress = (byte)progress;
			await Task.Delay(300);
		}
		State.FWUpdateProgress = 100;
		SetUpdateState(raucb, CBFWUpdateState.Finished, CBRaucFWUpdateState.Finished);
		(State.FirmwareVersion, State.BuildNumber) = version.Value;
		AddLog($"firmware {State.FirmwareVersion} installed");
		await Task.Delay(1500);
		(State.FWUpdateState, State.RaucUpdateState, State.FWUpdateProgress) = (0, 0, 0);
		await RebootAsync();
	}

	/// <summary>
	/// A downloaded .raucb reports its state with 0xCD67, a .wgz or a pushed image with 0xCB2E (VZ2: 0x401D)
	/// </summary>
	private void SetUpdateState(bool raucb, CBFWUpdateState wgzState, CBRaucFWUpdateState raucbState)
	{
		if (raucb)
			State.RaucUpdateState = (byte)raucbState;
		else
			State.FWUpdateState = (byte)wgzState;
	}

	private static (string Version, string Build)? ReadImageVersion(byte[] image)
	{
		try
		{
			if (image.AsSpan().StartsWith("WGZ1"u8))
			{
				var versionLength = image[8];
				return (Encoding.UTF8.GetString(image, 9, versionLength), Encoding.UTF8.GetString(image, 10 + versionLength, image[9 + versionLength]));
			}

			var cmsSize = (int)BinaryPrimitives.ReadUInt64BigEndian(image.AsSpan(image.Length - 8));
			var cms = new SignedCms();
			cms.Decode(image.AsSpan(image.Length - 8 - cmsSize, cmsSize));
			var manifest = Encoding.UTF8.GetString(cms.ContentInfo.Content).Split('\n')
				.Select(line => line.Split('=', 2)).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
			return (manifest["version"].TrimStart('v', 'V'), manifest.GetValueOrDefault("build", ""));
		}
		catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or System.Security.Cryptography.CryptographicException
			or KeyNotFoundException or OverflowException)
		{
			return null;
		}
	}

	private void GenerateLogfile()
	{
		string[] lines;
		lock (State.Log)
			lines = [$"serial {State.Serial}, model {State.Model}, name {State.Name}", $"firmware {State.FirmwareVersion} ({State.BuildNumber})", .. State.Log];
		State.Logfile = Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n");
		State.LogfileStatus = (byte)CBGenerateLogfileStatus.Ok;
		AddLog($"log file of {State.Logfile.Length} bytes generated");
	}
}
