/*
 * Integration tests for the plug features, run against the shared App stub. Each test starts its
 * own fake plug on a free local port and stores a Power row pointing at it, so the status service
 * picks the plug up on its next database read. The tests check that plug status is published over
 * MQTT and that a finished print job records power readings and their cost. They also check that
 * auto-off cuts the plug only after the nozzle has cooled.
 */
using Entity;
using LocalBackend.Connection;
using LocalBackend.Data;
using Model;
using Model.Helper;
using Stubs;

namespace LocalBackend.Tests
{
    public class TasmotaTests
    {
        /// <summary>
        /// Every call gives a new port and a new row, so each test works with its own plug and
        /// PowerId.
        /// </summary>
        private static (TasmotaPlug Plug, Power Power) Plug()
        {
            var port = App.FreePort();
            return (new TasmotaPlug(port), App.Add(new Power { Ip = "127.0.0.1:" + port }));
        }

        private static double Total(Power power)
        {
            // Returns -1 until the first poll has stored an entry, which lets callers wait with
            // Total >= 0.
            return DataCenter.Power.TryGetValue(power.PowerId, out var data) ? data.State.StatusSNS!.ENERGY!.Total : -1;
        }

        [Fact]
        public async Task PlugStatusIsPublished()
        {
            var (_, power) = Plug();

            Assert.Contains("\"ENERGY\"", await App.Message($"power/{power.PowerId}/status"));
        }

        [Fact]
        public async Task PrintJobGetsThePowerCost()
        {
            var (_, power) = Plug();
            var printer = App.Add(new Printer { PowerId = power.PowerId });
            // Waits for the first poll so the job has a reading to start from.
            await App.Until(() => Total(power) >= 0);

            await App.Status(printer, PrinterState.Finish);
            await App.Status(printer, PrinterState.Printing);
            await App.Message($"printJobLog/{printer.PrinterId}");
            var start = Total(power);
            // Waiting for the total to rise is what makes PowerEnd greater than PowerStart. For
            // example, 1.20 to 1.25 gives 0.05 × 0.35 = 0.0175 as CostPower.
            await App.Until(() => Total(power) > start);
            await App.Status(printer, PrinterState.Finish);
            await App.Message($"printJobLog/{printer.PrinterId}", 2);

            using var context = new DataContext();
            var log = context.PrintJobLogs.Single(x => x.PrinterId == printer.PrinterId);
            Assert.True(log.PowerEnd > log.PowerStart);
            Assert.Equal((log.PowerEnd - log.PowerStart) * 0.35m, log.CostPower);
        }

        [Fact]
        public async Task PlugIsSwitchedOffOnceTheNozzleIsCool()
        {
            var (plug, power) = Plug();
            var printer = App.Add(new Printer { PowerId = power.PowerId, PowerAutoOff = 1, PowerAutoOffTemp = 50 });

            await App.Status(printer, PrinterState.Printing, 200);
            // Readings of 60 and then 50 leave the plug on, because only readings below
            // PowerAutoOffTemp count.
            await App.Status(printer, PrinterState.Finish, 60);
            await App.Status(printer, PrinterState.Finish, 50);
            await App.Status(printer, PrinterState.Finish, 50);
            await App.Processed();
            Assert.True(plug.IsOn);

            // A single reading of 49 does not cut power. The second 49 in a row does.
            await App.Status(printer, PrinterState.Finish, 49);
            await App.Processed();
            Assert.True(plug.IsOn);
            await App.Status(printer, PrinterState.Finish, 49);
            await App.Until(() => !plug.IsOn);
            // The plug is off before the handler disarms: wait until it has handled the message.
            await App.Processed();
            Assert.False(MQTT.PowerOffTrigger.ContainsKey(printer.PrinterId));
        }
    }
}
