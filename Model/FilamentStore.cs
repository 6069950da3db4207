using System.ComponentModel.DataAnnotations.Schema;

namespace Model
{
    public class FilamentStore
    {
        public int FilamentStoreId { get; set; }
        public string? Description { get; set; }
        public List<FilamentStorePosition>? FilamentStorePositions { get; set; }
        /// <summary>
        /// The number of positions a PUT asks for; not stored.
        /// </summary>
        [NotMapped]
        public int FilamentStorePositionsCount { get; set; }
    }
}
