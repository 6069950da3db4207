namespace Model.Helper
{
    /// <summary>
    /// One buffered reading of a scale (payload of scale/&lt;name&gt;/measure).
    /// </summary>
    public class ScaleDataPuffer
    {
        public DateTime TimeStamp { get; set; }
        public int Value { get; set; }
    }
}
