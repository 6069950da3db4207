namespace Model.Helper
{
    /// <summary>
    /// What a printer publishes on printer/...
    /// </summary>
    public class PrinterJobState
    {
        public int PrinterId { get; set; }
        public PrinterState Status { get; set; }
        /// <summary>
        /// Nozzle temperature.
        /// </summary>
        public double Nozzle { get; set; }
    }

    /// <summary>
    /// An unset status (0) is neither.
    /// </summary>
    public enum PrinterState
    {
        Printing = 1,
        Finish = 2
    }
}
