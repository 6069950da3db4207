// Stand-in for a Tasmota smart plug (a device). It answers the commands that
// LocalBackend.Tasmota.TasmotaCommands sends to http://<Ip>/cm?cmnd=...: "Power Off" switches it off,
// "Status 8" gives StatusSNS.ENERGY.Total in kWh, which grows by 1 kWh an hour while the plug is on.
using System.Globalization;
using System.Net;

namespace Stubs
{
    public class TasmotaPlug
    {
        private double _total;
        private DateTime _since = DateTime.UtcNow;

        public bool IsOn { get; private set; } = true;

        public TasmotaPlug(int port)
        {
            HttpStub.Serve(port, Answer);
        }

        private string? Answer(HttpListenerRequest request)
        {
            lock (this)
            {
                if (IsOn)
                {
                    _total += (DateTime.UtcNow - _since).TotalHours;
                }
                _since = DateTime.UtcNow;
                var command = request.Url!.AbsolutePath == "/cm" ? request.QueryString["cmnd"]?.ToLowerInvariant() : null;
                if (command == "power off")
                {
                    IsOn = false;
                    Console.WriteLine("Plug switched off");
                    return "{\"POWER\":\"OFF\"}";
                }
                if (command == "status 8")
                {
                    return "{\"StatusSNS\":{\"ENERGY\":{\"Total\":" + _total.ToString(CultureInfo.InvariantCulture) + "}}}";
                }
                return null;
            }
        }
    }
}
