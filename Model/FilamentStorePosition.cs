/*
 * Numbered slot in a store. Deleting the store deletes its positions, and spools point here.
 */
namespace Model
{
    public class FilamentStorePosition
    {
        public int FilamentStorePositionId { get; set; }
        public int FilamentStoreId { get; set; }
        public int Position { get; set; }
        public List<FilamentSpool>? FilamentSpools { get; set; }
    }
}
