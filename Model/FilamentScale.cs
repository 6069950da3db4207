namespace Model
{
    public class FilamentScale
    {
        public int FilamentScaleId { get; set; }
        /// <summary>
        /// The scale's name in its MQTT topics (scale/&lt;Description&gt;/...).
        /// </summary>
        public string? Description { get; set; }
        public int? FilamentSpoolId { get; set; }
        public FilamentSpool? FilamentSpool { get; set; }
    }
}
