using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using LorviRio.MgmtTool.Dal.Entities;

namespace LorviRio.MgmtTool.Dal.Migrations.SqlServer
{
    [DbContext(typeof(MgmtToolSqlServerDbContext))]
    [Migration("20210901111217_InitialDbSetup")]
    public partial class InitialDbSetup : Migration
    {
    }
}
