/*
 * Row of the FilamentType table. Its nullable Cost is stored as TEXT.
 */
namespace Model
{
    public class FilamentType
    {
        public int FilamentTypeId { get; set; }
        public string? Color { get; set; }
        public string? Manufacturer { get; set; }
        public string? Description { get; set; }
        public decimal? Cost { get; set; }
    }
}
