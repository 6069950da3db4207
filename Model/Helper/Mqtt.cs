/*
 * Payload shapes for MQTT: incoming scale events and settings requests are deserialized, print
 * jobs are serialized for printers, and printer events carry start and finish notifications.
 */
namespace Model.Helper.Mqtt
{
    public class MQTTPrinterEvent
    {
        public int PrinterId { get; set; }
        public PrinterState PrinterState { get; set; }
    }

    public class MqttScaleEvent
    {
        public ScaleEvent ScaleEvent { get; set; }
        /// <summary>
        /// The scale's Description.
        /// </summary>
        public string? ScaleId { get; set; }
        public string? Nfc { get; set; }
    }

    /// <summary>
    /// RemoveSpool is received but changes nothing.
    /// </summary>
    public enum ScaleEvent
    {
        RemoveSpool,
        DetectSpool,
        PutSpool
    }

    public class MqttPrintjob
    {
        public string? Print { get; set; }
        public string? Gcode { get; set; }
    }

    public class MqttPrinterSettings
    {
        public int PrinterId { get; set; }
    }
}
