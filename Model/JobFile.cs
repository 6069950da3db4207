/*
 * Row linking a file group to a printer group. Deleting the printer group deletes it.
 */
namespace Model
{
    public class JobFile
    {
        public int JobFileId { get; set; }
        public int FileGroupId { get; set; }
        public int PrinterGroupId { get; set; }
    }
}
