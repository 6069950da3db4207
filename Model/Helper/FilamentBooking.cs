namespace Model.Helper
{
    /// <summary>
    /// Where a spool is booked to; an empty object (id 0) names no place.
    /// </summary>
    public class FilamentBooking
    {
        public required FilamentScale FilamentScale { get; set; }
        public required FilamentSpool FilamentSpool { get; set; }
        public required FilamentStorePosition FilamentStorePosition { get; set; }
        public required Printer Printer { get; set; }
    }
}
