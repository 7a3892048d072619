/*
 * Tracks the client-side state of an item; Unchanged is the zero default.
 */
namespace LorviRio.MgmtTool.Api.Enums
{
    public enum ClientMutationState
    {
        Unchanged = 0,
        Modified = 1,
        Created = 2,
        Deleted = 3
    }
}
