/*
 * Deletes the local file of every settings template, one template at a time, logging before and
 * after each deletion. A failure on one template is logged and the loop goes on to the next, so
 * one bad path does not stop the rest.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Migrations;
using LorviRio.MgmtTool.Dal.Models;
using System.IO;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class DeleteTemplates : OneTimeJob
{
    public DeleteTemplates(ILogger<DeleteTemplates> logger): base(logger)
    {
    }

    public override Guid JobId          => Guid.Parse("2e4a2043-6964-4061-870e-002eb26de955");
    public override DateTime DateOfCoding => new(2024, 4, 7, 23, 25, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var allTemplates = unitOfWork.GetRepository<SettingsTemplate>().GetAll();
        foreach(var template in allTemplates)
        {
            try
            {
                _logger.LogInformation("Deleting template {templateName} from local storage ... ", template.Name);
                // File.Delete does not throw when the file is already gone. A null or empty
                // FilePath throws instead and lands in the catch below.
                File.Delete(template.FilePath);
                _logger.LogInformation("Deleting template {templateName} from local storage DONE - it's in DB now", template.Name);
            }
            catch (Exception ex)
            {
                // Catching every exception type keeps the job running past locked files, bad paths
                // or missing permissions.
                _logger.LogError(ex, "Unexpected error deleting template at '{template}'", template.FilePath);
            }
        }
    }
}
