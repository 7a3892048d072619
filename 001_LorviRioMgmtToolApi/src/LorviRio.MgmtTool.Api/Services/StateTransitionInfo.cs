/*
 * Holds a name together with a UserAction. Both are set by the constructor and remain settable
 * afterwards.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Services;

internal class StateTransitionInfo
{
    public StateTransitionInfo(string name, UserAction action)
    {
        Name = name;
        UserAction = action;
    }

    public string? Name { get; set; }
    public UserAction UserAction { get; set; }
}
