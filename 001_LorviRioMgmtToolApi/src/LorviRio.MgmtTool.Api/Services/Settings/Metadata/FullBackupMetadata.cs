/*
 * Metadata holder for a full backup, carrying only its feature pack.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Services.Settings.Metadata;

public class FullBackupMetadata
{
    public CBFeaturePack FeaturePack { get; set; }
}
