/*
 * Copies each settings template's file bytes into a new SettingsTemplateContent attached to that
 * template. When the path is empty or the file does not exist, an error is logged and an empty
 * byte array is stored instead, so every template still gets a Content object.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Migrations;
using LorviRio.MgmtTool.Dal.Models;
using System.IO;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class MigrateTemplatesToDb : OneTimeJob
{
    public MigrateTemplatesToDb(ILogger<MigrateTemplatesToDb> logger): base(logger)
    {
    }

    public override Guid JobId          => Guid.Parse("c9dc423f-1571-4597-abe0-918aa6ffc36b");
    public override DateTime DateOfCoding => new(2024, 4, 7, 23, 11, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var allTemplates = unitOfWork.GetRepository<SettingsTemplate>().GetAll();
        foreach(var template in allTemplates)
        {
            _logger.LogInformation("Migrating template {templateName} to DB", template.Name);
            // Assigns a new content object each run, replacing whatever Content the template held
            // before.
            template.Content = new SettingsTemplateContent(){ Content = GetTempleBytes(template) };
        }
    }

    private byte[] GetTempleBytes(SettingsTemplate template)
    {
        // The IsNullOrEmpty check runs first, so File.Exists is never called with an empty path.
        if (string.IsNullOrEmpty(template.FilePath) || !File.Exists(template.FilePath))
        {
            _logger.LogError($"Couldn't find settings file {template.FilePath} for <{template?.Id}/{template.Name}> in filesystem");
            // Returns an empty array rather than null, so Content always holds a byte array.
            return new byte[0];
        }
        return File.ReadAllBytes(template.FilePath);
    }
}
