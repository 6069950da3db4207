/*
 * Pairs a power id with a Tasmota state model.
 */
using Model.Helper.Tasmota;

namespace LocalBackend.Data
{
    public class DataPower
    {
        public int PowerId { get; set; }
        public StateModelTasmota State { get; set; }
    }
}
