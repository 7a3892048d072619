/*
 * Creates command tags, either as bytes or as a uint, for a TagContext that defaults to Default,
 * and reads the context back from a byte tag.
 */
using LorviRio.MgmtTool.Api.Services;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface ICommandTagService
    {
        byte[] CreateTag(TagContext context = TagContext.Default);
        TagContext GetTagContext(byte[] tag);
        uint CreateTagAsNumber(TagContext context = TagContext.Default);
    }
}
