/*
 * A tag, given by its numeric id and its name.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TagDto
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
