using System.Data.Common;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class ConnectionStringsConfig
{
	private static readonly string[] SqlServerKeys = ["Server", "Initial Catalog", "Database", "Integrated Security", "Trusted_Connection", "User ID"];

	// stored as written ({DataPath} kept in appsettings.json), read with placeholders replaced
	[JsonProperty(nameof(Default))]
	private string _default = "Data Source={DataPath}/LorviRio.db";

	/// <summary>
	/// Storage type in use (set to the migration target in migration mode)
	/// </summary>
	public static StorageType StaticStorageType { get; set; }

	[JsonIgnore]
	public string Default
	{
		get => EnvironmentHelper.ReplacePlaceholders(_default);
		set => _default = value;
	}

	/// <summary>
	/// SQLite connection string to migrate the data from into Default (SQL Server)
	/// </summary>
	public string MigrationSource { get; set; } = "";

	public StorageType StorageType { get; set; } = StorageType.SQLite;

	public StorageType GetStorageType(string connectionString)
	{
		var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
		return SqlServerKeys.Any(builder.ContainsKey) ? StorageType.SqlServer : StorageType.SQLite;
	}
}
