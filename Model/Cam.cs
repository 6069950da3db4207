/*
 * Row of the Cams table, referenced by Printers through CamId.
 */
namespace Model
{
    public class Cam
    {
        public int CamId { get; set; }
        public string? Path { get; set; }
    }
}
