/*
 * Row of FilamentSpools. WeightNew and LengthTotal are required, while Weight, WeightOffset and
 * both link ids may be null.
 */
namespace Model
{
    public class FilamentSpool
    {
        public int FilamentSpoolId { get; set; }
        public string? Nfc { get; set; }
        public string? Identifier { get; set; }
        public int WeightNew { get; set; }
        public int LengthTotal { get; set; }
        public int? Weight { get; set; }
        public int? WeightOffset { get; set; }
        public int? FilamentTypeId { get; set; }
        /// <summary>
        /// Filled only when loaded with it. FilamentTypeId alone is what the table stores.
        /// </summary>
        public FilamentType? FilamentType { get; set; }
        public int? FilamentStorePositionId { get; set; }
    }
}
