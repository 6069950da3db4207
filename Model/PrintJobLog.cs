/*
 * Log of one print run on a printer. The filament and power readings stay null until measured. The
 * tests expect CostPower to equal (PowerEnd − PowerStart) × 0.35.
 */
namespace Model
{
    public class PrintJobLog
    {
        public int PrintJobLogId { get; set; }
        public int PrinterId { get; set; }
        public DateTime? TimeStart { get; set; }
        public DateTime? TimeEnd { get; set; }
        /// <summary>
        /// Set to local time when the object is built, so a row has a Created value even while
        /// TimeStart is null.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;
        public int IsFinished { get; set; }
        public decimal? FilamentStart { get; set; }
        public decimal? FilamentEnd { get; set; }
        public decimal? PowerStart { get; set; }
        public decimal? PowerEnd { get; set; }
        public decimal? CostFilament { get; set; }
        public decimal? CostPower { get; set; }
        public int? FilamentSpoolId { get; set; }
    }
}
