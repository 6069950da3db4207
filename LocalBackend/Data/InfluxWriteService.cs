/*
 * Reads the InfluxDB settings from the database and opens a client to an InfluxDB server on
 * localhost port 8086, authenticated with the stored token. The constructor does nothing;
 * LoadSettings does the lookup on a background task and calls ConnectAsync only when the InfluxUse
 * setting equals "1" and an InfluxToken setting exists. Exceptions raised while creating the
 * client are caught and ignored, so Client and WriteApi can remain unset.
 */
using Entity;
using Microsoft.EntityFrameworkCore;
using Model;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using InfluxDB.Client;

namespace LocalBackend.Data
{
    public class InfluxWriteService
    {
        private InfluxDBClient Client { get; set; }
        private WriteApiAsync WriteApi { get; set; }
        public bool IsEnable { get; set; }
        public Setting SettingAPI { get; set; }
        public int IsConnected { get; set; }

        public InfluxWriteService()
        {
        }

        private async void LoadSettings()
        {
            _ = Task.Run(async () =>
            {
                // A new DataContext is created inside the task, so it is owned and disposed by
                // that task alone.
                using (DataContext context = new DataContext())
                {
                    var useInflux = await context.Settings.Where(x => x.Type == SettingType.InfluxUse).FirstOrDefaultAsync();
                    // The feature is enabled only by the exact string "1"; a missing row or any
                    // other value leaves the service unconnected.
                    if (useInflux != null && useInflux.Value == "1")
                    {
                        SettingAPI = await context.Settings.Where(x => x.Type == SettingType.InfluxToken).FirstOrDefaultAsync();

                        if (SettingAPI != null)
                        {
                            ConnectAsync();
                        }
                    }
                }
            });
        }

        private async Task ConnectAsync()
        {
            try
            {
                // SettingAPI.Value is passed as the token.
                Client = new InfluxDBClient("http://localhost:8086", SettingAPI.Value);
                WriteApi = Client.GetWriteApiAsync();
            }
            catch (Exception)
            {
            }     
        }
    }
}
