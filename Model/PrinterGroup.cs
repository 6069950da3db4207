/*
 * Printer group whose JobFile rows are deleted together with it.
 */
namespace Model
{
    public class PrinterGroup
    {
        public int PrinterGroupId { get; set; }
        public List<JobFile>? JobFiles { get; set; }
    }
}
