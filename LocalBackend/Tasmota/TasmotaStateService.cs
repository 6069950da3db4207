/*
 * Runs as a hosted background loop. Each round it reads the plug rows fresh from the database and
 * polls each plug in turn. It stores the parsed status in the shared DataCenter.Power dictionary
 * under the plug's PowerId and forwards the raw JSON through MQTT. Other code reads that
 * dictionary for live readings.
 */
using Entity;
using LocalBackend.Connection;
using LocalBackend.Data;
using Microsoft.EntityFrameworkCore;
using Model;
using Model.Helper.Tasmota;
using Newtonsoft.Json;

namespace LocalBackend.Tasmota
{
    /// <summary>
    /// Reads each stored plug's status every few seconds into DataCenter.Power and publishes it. A plug
    /// that does not answer is skipped until the next round.
    /// </summary>
    public class TasmotaStateService : BackgroundService
    {
        private readonly MQTT _mqtt;

        public TasmotaStateService(MQTT mqtt)
        {
            _mqtt = mqtt;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                List<Power> powers;
                using (var context = new DataContext())
                {
                    // The rows are reloaded untracked every round, so added or removed plugs take
                    // effect on the next pass. The context is disposed before any network call.
                    powers = await context.Set<Power>().AsNoTracking().ToListAsync(stoppingToken);
                }
                foreach (var power in powers)
                {
                    try
                    {
                        var json = await new TasmotaCommands(power).GetState();
                        // The entry is replaced, not merged. If the request or the parsing throws,
                        // the catch skips both the store and the publish, so the plug keeps its
                        // previous entry.
                        DataCenter.Power[power.PowerId] = new DataPower
                        {
                            PowerId = power.PowerId,
                            State = JsonConvert.DeserializeObject<StateModelTasmota>(json)!
                        };
                        _mqtt.SendTasmotaState(power, json);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Cancellation makes the delay throw, which ends the loop without waiting out the
                // 3000 ms.
                await Task.Delay(3000, stoppingToken);
            }
        }
    }
}
