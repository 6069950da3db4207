/*
 * Holds process-wide DataPower entries in a static dictionary keyed by integer id.
 */
using Model.Helper.Mqtt;
using System.Collections.Generic;

namespace LocalBackend.Data
{
    public static class DataCenter
    {
        public static Dictionary<int, DataPower> Power { get; set; } = new Dictionary<int, DataPower>();
    }
}
