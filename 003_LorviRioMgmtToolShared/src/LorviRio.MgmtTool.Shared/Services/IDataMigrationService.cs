/*
 * Defines a data migration contract with one parameterless, synchronous Migrate method.
 */
namespace LorviRio.MgmtTool.Shared.Services;

public interface IDataMigrationService
{
	void Migrate();
}
