namespace Model
{
    /// <summary>
    /// A Tasmota plug; Ip is the address of its HTTP command interface (host or host:port).
    /// </summary>
    public class Power
    {
        public int PowerId { get; set; }
        public string? Ip { get; set; }
    }
}
