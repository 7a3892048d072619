/*
 * Lists the stages a firmware update can report, from Idle to Failed or Finished.
 */
using MimeKit;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;

public enum FWUpdateState
{
    Idle,
    Uploading,
    Updating,
    UpdatingSubComponents,
    Failed,
    Verify,
    Finished
}
