/*
 * Row of FileGroups. Focus is a required integer, and Name may be null.
 */
namespace Model
{
    public class FileGroup
    {
        public int FileGroupId { get; set; }
        public string? Name { get; set; }
        public int Focus { get; set; }
    }
}
