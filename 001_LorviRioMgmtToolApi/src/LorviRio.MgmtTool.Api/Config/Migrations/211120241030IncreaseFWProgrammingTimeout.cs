using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Config.Migrations;

/// <summary>
/// This class is not a real migration because its not related to the database
/// But it is + should be related to the application configuration
/// </summary>
public class IncreaseFWProgrammingTimeout : OneTimeJob
{
    public IncreaseFWProgrammingTimeout(ILogger<OneTimeJob> logger) : base(logger)
    {
    }

    public override Guid JobId => Guid.Parse("3a927898-70c9-47fe-9529-b6082d9f0df9");

    public override DateTime DateOfCoding => new(2024, 11, 21, 10, 30, 0);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        // The new config contains additional fields, which value becomes 0,
        // if no value is present in settings file,
        // the logic must be adapted if this is not tolerated.

        const int newThreshold = 240;
        var settings = ConfigHelper.GetAppSettings();
        var fwMgmtConfig = settings.FirmwareManagement;
        var oldValue = fwMgmtConfig.ProgrammingFWTimeoutInSec;

        // A timeout already above 240 seconds is kept, so the setting is never lowered. A value of
        // exactly 240 is written again. For example, 120 becomes 240 and 300 stays 300.
        if (oldValue > newThreshold)
            return;

        _logger.LogInformation("Increase {setting} from {oldValue} to {newValue}", nameof(fwMgmtConfig.ProgrammingFWTimeoutInSec), oldValue, newThreshold);

        fwMgmtConfig.ProgrammingFWTimeoutInSec = newThreshold;
        // Writes the whole settings object back, not just this field.
        ConfigHelper.SetAppSettings(settings, new SimpleLogger(_logger));
    }
}
