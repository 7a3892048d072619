/*
 * Lists the database backends. Sqlite is an alias of SQLite, so both names mean value 0, the
 * default.
 */
namespace LorviRio.MgmtTool.Dal.Shared.Enums;

public enum StorageType
{
    SQLite,
    SqlServer,
    Postgres,
    Sqlite = SQLite
}
