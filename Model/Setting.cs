namespace Model
{
    public class Setting
    {
        public int SettingId { get; set; }
        public SettingType Type { get; set; }
        public string? Value { get; set; }
    }

    public enum SettingType
    {
        InfluxUse,
        InfluxToken,
        /// <summary>
        /// Price of a kWh, in invariant culture.
        /// </summary>
        PowerConst
    }
}
