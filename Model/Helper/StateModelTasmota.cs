namespace Model.Helper.Tasmota
{
    /// <summary>
    /// The part of a Tasmota plug's status (command "Status 8") that is read: the energy total in kWh.
    /// </summary>
    public class StateModelTasmota
    {
        public StatusSNSModel? StatusSNS { get; set; }

        public class StatusSNSModel
        {
            public EnergyModel? ENERGY { get; set; }
        }

        public class EnergyModel
        {
            public double Total { get; set; }
        }
    }
}
