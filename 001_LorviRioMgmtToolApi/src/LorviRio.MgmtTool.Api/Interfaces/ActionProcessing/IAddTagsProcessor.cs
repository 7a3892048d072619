/*
 * Extends IActionProcessor with no members, giving this processor a distinct type.
 */
namespace LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;

public interface IAddTagsProcessor : IActionProcessor
{
}
