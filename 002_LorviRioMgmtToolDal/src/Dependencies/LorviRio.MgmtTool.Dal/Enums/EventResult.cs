namespace LorviRio.MgmtTool.Dal.Enums;

public enum EventResult
{
    Succeeded,
    PartiallySucceeded,
    Failed
}
