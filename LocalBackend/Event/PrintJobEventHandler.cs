/*
 * Keeps PrintJobLogs in step with MQTT print start and finish events for each printer. On start it
 * creates a log with the start time, the filament scale reading from MQTT.ScalePuffer and the
 * energy counter from DataCenter.Power, unless a log was created in the last three minutes, which
 * is reopened instead. On finish it closes the newest log, records the end filament and energy
 * readings, computes filament and power cost, saves, and sends the log back through the sending
 * MQTT instance. Each handler opens its own DataContext.
 */
using System;
using System.Linq;
using Entity;
using LocalBackend.Connection;
using LocalBackend.Data;
using Microsoft.EntityFrameworkCore;
using Model;
using Serilog;

namespace LocalBackend.Event
{
    public class PrintJobEventHandler
    {
        public PrintJobEventHandler()
        {
            // The events are static, so each new instance adds another subscription and every
            // event would then be handled once per instance.
            MQTT.OnPrintFinished += MQTT_OnPrintFinished;
            MQTT.OnPrintStart += MQTT_OnPrintStart;
        }

        private async void MQTT_OnPrintStart(object sender, Model.Helper.Mqtt.MQTTPrinterEvent e)
        {
            MQTT mqtt = (MQTT)sender;
            PrintJobLog printerPrintJob = new PrintJobLog()
            {
                TimeStart = DateTime.Now,
                PrinterId = e.PrinterId
            };

            using DataContext context = new DataContext();
            var printer = context.Printers.Include(x => x.FilamentScale).Where(x => x.PrinterId == e.PrinterId).FirstOrDefault();

            // Ordering by Created and taking the last entry selects this printer's newest log.
            var current = context.PrintJobLogs.OrderBy(x => x.Created).Where(x => x.PrinterId == e.PrinterId).LastOrDefault();
            // Example: a log created at 10:00 and a start at 10:02 is within three minutes, so
            // that log is reopened with TimeEnd cleared and no new row or MQTT message; a start at
            // 10:04 creates a new log.
            if (current != null && !(current.Created < DateTime.Now.AddMinutes(-3)))
            {
                current.TimeEnd = null;
                current.IsFinished = 0;
                await context.SaveChangesAsync();

                return;
            }

            // get Filament
            try
            {

                if (printer?.FilamentScale != null)
                {
                    // The scale's Description is the buffer key. A missing entry or an empty
                    // buffer ends either at the null check or in the catch, leaving FilamentStart
                    // unset while the log is still saved.
                    var data = MQTT.ScalePuffer.Where(x => x.Key == printer.FilamentScale.Description).FirstOrDefault().Value;
                    if (data != null)
                    {
                        printerPrintJob.FilamentStart = data.Last().Value;
                    }
                    printerPrintJob.FilamentSpoolId = printer.FilamentScale.FilamentSpoolId;
                }

            }
            catch (Exception ex)
            {

                Log.Warning("printerPrintJob not found", ex);
            }

            // Power
            try
            {
                // A null printer or a PowerId missing from DataCenter.Power throws here; the catch
                // logs it and PowerStart stays unset.
                if (printer.PowerId != null)
                {
                    // Stores the cumulative energy Total at start; power cost is later taken as
                    // the difference from the Total at finish.
                    printerPrintJob.PowerStart = (decimal)DataCenter.Power[(int)printer.PowerId].State.StatusSNS.ENERGY.Total;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("PowerStart not found", ex);
            }

            context.Add(printerPrintJob);
            await context.SaveChangesAsync();


            mqtt.SendPrintJobLog(printerPrintJob);
        }



        private async void MQTT_OnPrintFinished(object sender, Model.Helper.Mqtt.MQTTPrinterEvent e)
        {
            MQTT mqtt = (MQTT)sender;
            using DataContext context = new DataContext();

            // The printer is read without tracking, so the final save writes only the log changes.
            var printer = context.Printers.AsNoTracking().Include(x => x.FilamentScale).ThenInclude(x => x.FilamentSpool).ThenInclude(x => x.FilamentType).Where(x => x.PrinterId == e.PrinterId).FirstOrDefault();
            // With no scale or no buffer entry, FilamentEnd is recorded as 0.
            var fil = 0;
            if (printer?.FilamentScale != null)
            {
                var data = MQTT.ScalePuffer.Where(x => x.Key == printer.FilamentScale.Description).FirstOrDefault().Value;
                if (data != null)
                {
                    fil = data.Last().Value;
                }
            }



            var current = context.PrintJobLogs.OrderBy(x => x.Created).Where(x => x.PrinterId == e.PrinterId).LastOrDefault();
            if (current == null)
                return;

            current.TimeEnd = DateTime.Now;
            current.FilamentEnd = fil;

            current.IsFinished = 1;

            // Calc Cost
            try
            {
                if (printer?.FilamentScale != null)
                {
                    if (printer?.FilamentScale.FilamentSpool != null)
                    {
                        if (printer?.FilamentScale.FilamentSpool.FilamentType != null)
                        {
                            if (printer?.FilamentScale.FilamentSpool.FilamentType.Cost != null)
                            {
                                decimal? cost = printer.FilamentScale.FilamentSpool.FilamentType.Cost;

                                // Example: FilamentStart 800 and fil 650 give used 150; with Cost
                                // 20 and WeightNew 1000, CostFilament = 20 × 150 / 1000 = 3. A
                                // null FilamentStart or a zero divisor throws and is logged,
                                // leaving CostFilament unset.
                                int used = (int)current.FilamentStart.Value - fil;

                                current.CostFilament = cost * used / printer?.FilamentScale?.FilamentSpool?.WeightNew;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("calc cost error", ex);
            }


            // Calc Power Cost
            try
            {
                if (printer.PowerId != null)
                {
                    current.PowerEnd = (decimal)DataCenter.Power[(int)printer.PowerId].State.StatusSNS.ENERGY.Total;

                    var strCost = context.Settings.Where(x => x.Type == SettingType.PowerConst).FirstOrDefault()?.Value ?? "";
                    // 0.35 is used when the PowerConst setting is missing or unparsable; parsing
                    // uses the invariant culture, so "0.42" needs a dot as the decimal separator.
                    decimal pricePerKWh = 0.35m;
                    if (decimal.TryParse(strCost, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal parsedPricePerKWh))
                        pricePerKWh = parsedPricePerKWh;

                    // PowerEnd is assigned before this cast, so it is still saved if a null
                    // PowerStart makes the cast throw. Example: 13.7 − 12.5 = 1.2 kWh × 0.35 gives
                    // CostPower 0.42.
                    decimal used = (decimal)(current.PowerEnd - current.PowerStart);

                    current.CostPower = used * pricePerKWh;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("calc total cost error", ex);
            }

            // One save persists the end time, the filament reading and whichever cost steps
            // succeeded.
            await context.SaveChangesAsync();

            mqtt.SendPrintJobLog(current);
        }
    }
}
