namespace Model
{
    public class Printer
    {
        public int PrinterId { get; set; }
        public string? Ip { get; set; }
        public int? CamId { get; set; }
        public Cam? Cam { get; set; }
        public int? PowerId { get; set; }
        public Power? Power { get; set; }
        public int? FilamentScaleId { get; set; }
        public FilamentScale? FilamentScale { get; set; }
        /// <summary>
        /// 1 switches the printer's plug off after a print, once the nozzle is below PowerAutoOffTemp.
        /// </summary>
        public int PowerAutoOff { get; set; }
        public int PowerAutoOffTemp { get; set; }
    }
}
