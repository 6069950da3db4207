using Model;
using RestSharp;

namespace LocalBackend.Tasmota
{
    /// <summary>
    /// Commands to a Tasmota plug over its HTTP command interface (http://&lt;Ip&gt;/cm?cmnd=...).
    /// </summary>
    public class TasmotaCommands
    {
        private readonly RestClient _client;

        public TasmotaCommands(Power power)
        {
            _client = new RestClient("http://" + power.Ip + "/");
        }

        public async Task SwitchOff()
        {
            await Send("Power Off");
        }

        /// <summary>
        /// The plug's sensor status as JSON, with StatusSNS.ENERGY.Total in kWh.
        /// </summary>
        public async Task<string> GetState()
        {
            return await Send("Status 8");
        }

        private async Task<string> Send(string command)
        {
            var request = new RestRequest("cm").AddQueryParameter("cmnd", command);
            var response = await _client.GetAsync(request);
            return response.Content ?? "";
        }
    }
}
