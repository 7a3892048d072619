/*
 * Common model members: an int Id, a CreatedAt, and an UpdatedAt that, unlike CreatedAt, may be
 * null.
 */
namespace LorviRio.MgmtTool.Dal.Models;

public interface IBaseModel
{
    int Id { get; set; }
    DateTime CreatedAt { get; set; }
    DateTime? UpdatedAt { get; set; }
}
