/*
 * Lists encryption key targets. RallaRen is an alias that shares MgmtHub's value.
 */
namespace LorviRio.MgmtTool.Shared.Services;

public enum EncryptionTarget
{
	Database,
	Key,
	MgmtHub,
	Settingsfile,
	Settingsfile_Legacy,
	RallaRen = MgmtHub,
	Customer
}
