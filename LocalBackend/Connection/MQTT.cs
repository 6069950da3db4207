/*
 * Connects the backend to an MQTT broker and exchanges messages with printers, scales and power
 * switches. The constructor starts a background loop that reconnects to localhost whenever the
 * static client is down, and ConnectClient subscribes to the server, scale and printer topic
 * trees. Incoming messages go to one handler that branches on the topic. Scale events book spools,
 * printer status messages are compared with the last stored state to raise start/finish events and
 * switch power off, settings requests are answered, and scale measurements are buffered. The
 * static dictionaries hold that per-scale and per-printer state across instances, and the publish
 * methods serialize entities onto device topics.
 */
using Entity;
using LocalBackend.Booking;
using LocalBackend.Event;
using LocalBackend.Tasmota;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Model;
using Model.Helper;
using Model.Helper.Mqtt;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LocalBackend.Connection
{
    /// <summary>
    /// The client, events and state dictionaries are static, so every instance of this class shares
    /// one broker connection and one set of buffers.
    /// </summary>
    public class MQTT
    {
        /// <summary>
        /// Camel-case settings apply only where passed explicitly (SendState, SendFilamentUpdate,
        /// SendPrintJobLog); the other publish methods serialize with Json.NET defaults.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly IConfiguration _configuration;
        public PrintJobEventHandler PrintJobEventHandler { get; set; } = new PrintJobEventHandler();
        public static MqttClientFactory MqttFactory { get; set; } = new MqttClientFactory();

        public static IMqttClient MqttClient { get; set; } = MqttFactory.CreateMqttClient();

        /// <summary>
        /// Keyed by scale description, the same value as the second topic segment of
        /// scale/&lt;name&gt;/measure. Each queue holds up to three readings taken more than three
        /// seconds apart.
        /// </summary>
        public static Dictionary<string, Queue<ScaleDataPuffer>> ScalePuffer { get; set; } = new();
        /// <summary>
        /// Last status received per printer id; the printer branch compares each new message
        /// against it to detect transitions.
        /// </summary>
        public static Dictionary<int, PrinterJobState> PrinterJobStates { get; set; } = new();

        /// <summary>
        /// Printer id mapped to the nozzle temperature below which power is cut after a print ends;
        /// an entry is removed after the switch-off attempt.
        /// </summary>
        public static Dictionary<int, int> PowerOffTrigger { get; set; } = new();
        /// <summary>
        /// Set to 1 when a printer enters Printing and to 0 when it leaves Printing.
        /// </summary>
        public static Dictionary<int, int> PrinterJobFlag { get; set; } = new();

        /// <summary>
        /// Raised from the message handler on the thread that delivers the MQTT message, with the
        /// printer id and Printing or Finish.
        /// </summary>
        public static event EventHandler<MQTTPrinterEvent>? OnPrintStart;
        public static event EventHandler<MQTTPrinterEvent>? OnPrintFinished;
        public async Task ConnectClient(string server)
        {
            var mqttClientOptions = new MqttClientOptionsBuilder().WithTcpServer(server).Build();
            // Removing the handler before adding it keeps repeated reconnects from attaching it
            // twice, which would process every message twice.
            MqttClient.ApplicationMessageReceivedAsync -= MqttApplicationMessageReceivedEvent;
            MqttClient.ApplicationMessageReceivedAsync += MqttApplicationMessageReceivedEvent;
            await MqttClient.ConnectAsync(mqttClientOptions, CancellationToken.None);
            await MqttClient.SubscribeAsync("server/#", MqttQualityOfServiceLevel.AtLeastOnce);
            await MqttClient.SubscribeAsync("scale/#", MqttQualityOfServiceLevel.AtLeastOnce);
            // NoLocal stops the broker from echoing this client's own printer/... publications
            // (status, datain) back into the printer branch, which would otherwise parse them as
            // device status.
            await MqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic("printer/#").WithAtLeastOnceQoS().WithNoLocal().Build());
            Console.WriteLine("The MQTT client is connected.");
        }

        public MQTT(IConfiguration configuration)
        {
            _serializerSettings = new JsonSerializerSettings
            { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            _configuration = configuration;
            // Runs for the life of the process, checking the connection every three seconds;
            // connect failures are swallowed so the next pass simply retries.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (MqttClient == null || !MqttClient.IsConnected)
                            await ConnectClient("localhost");
                    }
                    catch (Exception ex)
                    {
                    }

                    Thread.Sleep(3000);
                }
            });
        }

        public async Task SendSpoolToScale(string scaleDescription, int Identifier, int offset, string color, string manufacturer, string description, int weightNew)
        {
            var payLoad = new
            {
                offset,
                Identifier,
                description,
                manufacturer,
                weight_new = weightNew,
                color
            };
            var json = JsonConvert.SerializeObject(payLoad);
            await MqttClient.PublishStringAsync("scale/" + scaleDescription + "/datain/spool", json);
        }

        public async void StartPrintJob(Printer printer, string file)
        {
            var gcode = "";
            // GetFullPath resolves ".." segments, so a file such as "../other.gcode" resolves
            // outside data/files and fails the prefix check below.
            var baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + @"/data/files/");
            var path = Path.GetFullPath(Path.Combine(baseDirectory, file));
            if (!path.StartsWith(baseDirectory, StringComparison.Ordinal))
            {
                return;
            }
            // A rejected or missing file returns silently, and nothing is published.
            if (!File.Exists(path))
            {
                return;
            }
            using (var reader = new StreamReader(path))
            {
                gcode = reader.ReadToEnd();
            }

            // The whole G-code text is embedded in the JSON payload together with the file name.
            var payload = new MqttPrintjob
            {
                Print = file,
                Gcode = gcode
            };

            var json = JsonConvert.SerializeObject(payload);
            await MqttClient.PublishStringAsync($"printer/{printer.PrinterId}/datain/print", json);
        }

        public async Task SetPrinterFree(Printer printer)
        {
            // Sends the raw string "40" as the printer's state, not JSON.
            await MqttClient.PublishStringAsync($"printer/{printer.PrinterId}/datain/state", "40");
        }

        public async Task InfoFileUpload(FileGroup fileGroup, string gcode, int jobFileId, int printerGroupId)
        {
            var payload = new
            {
                fileGroupId = fileGroup.FileGroupId,
                name = fileGroup.Name,
                jobFileId = jobFileId,
                printerGroupId = printerGroupId
            };

            var json = JsonConvert.SerializeObject(payload);

            await MqttClient.PublishStringAsync("info/fileupload", json);
        }

        /// <summary>
        /// Published retained with QoS 0, so a client that subscribes later immediately gets the
        /// latest status; nothing is sent while disconnected.
        /// </summary>
        public async void SendState(Printer printer, PrinterJobState printerJobState)
        {
            if (MqttClient.IsConnected)
            {
                var json = JsonConvert.SerializeObject(printerJobState, _serializerSettings);
                await MqttClient.PublishStringAsync($"printer/{printer.PrinterId}/status", json, MqttQualityOfServiceLevel.AtMostOnce, true);
            }
        }

        /// <summary>
        /// Publishes the given string as-is, retained, to the power device's status topic.
        /// </summary>
        public async void SendTasmotaState(Power power, string printerJobState)
        {
            if (MqttClient.IsConnected)
            {
                await MqttClient.PublishStringAsync($"power/{power.PowerId}/status", printerJobState, MqttQualityOfServiceLevel.AtMostOnce, true);
            }
        }

        public async void SendFilamentUpdate(FilamentSpool filamentSpool)
        {
            var json = JsonConvert.SerializeObject(filamentSpool, _serializerSettings);
            await MqttClient.PublishStringAsync($"spool/{filamentSpool.FilamentSpoolId}/status", json);
        }

        public async void SendPrintJobLog(PrintJobLog printJobLog)
        {
            var json = JsonConvert.SerializeObject(printJobLog, _serializerSettings);
            await MqttClient.PublishStringAsync($"printJobLog/{printJobLog.PrinterId}", json);
        }

        /// <summary>
        /// The topic checks are separate if statements rather than else-if branches, so each one is
        /// evaluated for every message.
        /// </summary>
        private async Task MqttApplicationMessageReceivedEvent(MqttApplicationMessageReceivedEventArgs e)
        {
            if (e.ApplicationMessage.Topic == "server/scale/event")
            {
                try
                {
                    var payload = e.ApplicationMessage.ConvertPayloadToString();
                    var scaleEvent = JsonConvert.DeserializeObject<MqttScaleEvent>(payload);
                    using var context = new DataContext();
                    // RemoveSpool and unknown events are ignored.
                    switch (scaleEvent.ScaleEvent)
                    {
                        case ScaleEvent.RemoveSpool:
                            break;
                        case ScaleEvent.DetectSpool:
                            // The scale is matched by its Description against the event's ScaleId,
                            // and the spool by NFC tag.
                            var scale = context.FilamentScales
                                .FirstOrDefault(x => x.Description == scaleEvent.ScaleId);
                            var spool = context.FilamentSpools
                                .Include(x => x.FilamentType)
                                .FirstOrDefault(x => x.Nfc == scaleEvent.Nfc);

                            if (scale == null)
                            {

                            }
                            else
                            {
                                if (spool == null)
                                {
                                    Console.WriteLine("NFC not found. Create new Spool");
                                    // An unknown NFC tag gets a new spool with fixed defaults and
                                    // identifier "0". It is saved before booking so it has a
                                    // database key.
                                    spool = new FilamentSpool
                                    {
                                        Nfc = scaleEvent.Nfc,
                                        Identifier = "0",
                                        WeightNew = 1000,
                                        LengthTotal = 330,
                                        Weight = 0,
                                    };
                                    context.FilamentSpools.Add(spool);
                                    await context.SaveChangesAsync();
                                }

                                // The booking pairs this scale with the spool and uses empty
                                // FilamentStorePosition and Printer objects for the other targets.
                                var filamentBookingToScale = new FilamentBooking
                                {
                                    FilamentScale = scale,
                                    FilamentSpool = spool,
                                    FilamentStorePosition = new FilamentStorePosition(),
                                    Printer = new Printer()
                                };
                                
                                // The indexer throws if no measurement has yet created a buffer
                                // for this scale. The outer catch then logs the error, and no
                                // booking is made.
                                ScalePuffer[scale.Description].Clear();
                                // Reseeds the buffer with the spool's stored weight. Until newer
                                // readings push it out, PutSpool reads this value back.
                                ScalePuffer[scale.Description].Enqueue(new()
                                {
                                    TimeStamp = DateTime.Now,
                                    Value = int.Parse(spool.Weight.ToString())
                                });
                                SpoolBookingFunc.FilamentSpoolBooking(filamentBookingToScale);
                                try
                                {
                                    await MqttClient.PublishStringAsync("event/spool/update", "{}");
                                    // int.Parse fails on a non-numeric identifier, and a missing
                                    // WeightOffset is sent as -1. These failures are logged here
                                    // and not rethrown, so the booking above stands.
                                    await SendSpoolToScale(scale.Description, int.Parse(spool.Identifier), spool.WeightOffset ?? -1, spool.FilamentType?.Color ?? "", spool.FilamentType?.Manufacturer ?? "", spool.FilamentType?.Description ?? "", spool.WeightNew);

                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("auto update fail");
                                }
                            }
                            break;
                        case ScaleEvent.PutSpool:
                            var scaleEx = context.FilamentScales.Include(x => x.FilamentSpool)
                                 .FirstOrDefault(x => x.Description == scaleEvent.ScaleId);
                            if (scaleEx == null) { Console.WriteLine("Scale not found"); break; }
                            // Takes the oldest buffered reading. Example: seeded 800 at t=0, then
                            // readings 780, 760, 740 at t=4, 8, 12. The fourth enqueue drops 800,
                            // so the weight is 780. The result is null when the scale has no
                            // buffer or an empty one.
                            var weight = ScalePuffer.GetValueOrDefault(scaleEx.Description)?.FirstOrDefault()?.Value;
                            // Books the spool currently linked to the scale, with an empty
                            // FilamentScale object in place of this scale.
                            var filamentBooking = new FilamentBooking
                            {
                                FilamentScale = new FilamentScale(),
                                FilamentSpool = scaleEx.FilamentSpool,
                                FilamentStorePosition = new FilamentStorePosition(),
                                Printer = new Printer()
                            };

                            if (weight != null)
                            {
                                // The spool is reloaded by NFC so that this context tracks it and
                                // SaveChangesAsync writes the new weight.
                                var filamentSpool = context.FilamentSpools.FirstOrDefault(x => x.Nfc == scaleEx.FilamentSpool.Nfc);
                                filamentSpool.Weight = weight;
                                await context.SaveChangesAsync();
                            }
                            SpoolBookingFunc.FilamentSpoolBooking(filamentBooking);

                            await MqttClient.PublishStringAsync("event/spool/update", "{}");

                            // Sends identifier -1 with zero offset, zero weight and empty text
                            // fields to the scale.
                            await SendSpoolToScale(scaleEx.Description, -1, 0, "", "", "", 0);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"server/scale/event hat einen Fehler verursacht:{ex.Message}");
                }
            }

            #region Printer

            // Matches any topic beginning with "printer", and every such payload is deserialized
            // as a PrinterJobState.
            if (e.ApplicationMessage.Topic.StartsWith("printer"))
            {
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                var status = JsonConvert.DeserializeObject<PrinterJobState>(payload);
                // The first message from a printer has no previous state, so it raises no events;
                // it is only stored at the end.
                PrinterJobStates.TryGetValue(status.PrinterId, out var oldStatus);
                if (oldStatus != null)
                {
                    var oldState = oldStatus.Status;
                    // Fires on the transition into Printing, not on every Printing message.
                    if (status.Status == PrinterState.Printing && oldState != PrinterState.Printing)
                    {
                        PrinterJobFlag[status.PrinterId] = 1;
                        OnPrintStart.Invoke(this, new MQTTPrinterEvent { PrinterId = status.PrinterId, PrinterState = PrinterState.Printing });
                    }
                }

                // Any move from Printing to another state counts as finished, and the event always
                // reports Finish.
                if (oldStatus != null && oldStatus.Status == PrinterState.Printing && status.Status != PrinterState.Printing)
                {
                    PrinterJobFlag[status.PrinterId] = 0;
                    OnPrintFinished.Invoke(this, new MQTTPrinterEvent { PrinterId = status.PrinterId, PrinterState = PrinterState.Finish });
                    var context = new DataContext();
                    try
                    {
                        var printer = context.Printers.AsNoTracking().FirstOrDefault(x => x.PrinterId == status.PrinterId);
                        // Arms auto power-off with the printer's configured temperature threshold.
                        if (printer is { PowerAutoOff: 1 }) PowerOffTrigger[oldStatus.PrinterId] = printer.PowerAutoOffTemp;
                    }
                    finally
                    {
                        context.Dispose();
                    }
                }

                // Compares against the previous message's nozzle temperature. Example: with a
                // threshold of 50, a Finish message whose predecessor showed 45 triggers the
                // switch-off, while 60 waits for a cooler message.
                if (oldStatus != null && status.Status == PrinterState.Finish && PowerOffTrigger.TryGetValue(status.PrinterId, out var powerOffTemp) && powerOffTemp > oldStatus.Nozzle)
                {
                    {
                        var context = new DataContext();
                        try
                        {
                            // The printer is reloaded with its Power device, and auto-off is
                            // checked again because the setting may have changed since the trigger
                            // was armed.
                            var printer = context.Printers.Include(x => x.Power).AsNoTracking().FirstOrDefault(x => x.PrinterId == status.PrinterId);
                            if (printer is { PowerAutoOff: 1 } && printer.Power is not null)
                            {
                                try
                                {
                                    var tasmotaCommands = new TasmotaCommands(printer.Power);
                                    // Switch failures are swallowed, and the trigger is removed
                                    // anyway, so a failed switch-off is not retried.
                                    await tasmotaCommands.SwitchOff();
                                }
                                catch (Exception ex)
                                {
                                }

                                PowerOffTrigger.Remove(printer.PrinterId);
                            }
                        }
                        finally
                        {
                            context.Dispose();
                        }
                    }
                }
                // Stored after all comparisons so the checks above see the previous state; this
                // also records the first state of a new printer.
                PrinterJobStates[status.PrinterId] = status;
            }
            #endregion
            // Exact match including the trailing slash; the payload names the printer whose
            // settings are requested.
            if (e.ApplicationMessage.Topic == "server/datain/")
            { 
                Console.WriteLine("start load settings.");
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                var settings = JsonConvert.DeserializeObject<MqttPrinterSettings>(payload);
                using var context = new DataContext();
                // If no printer matches, SerializeObject yields the text "null", and that is
                // published.
                var printer = context.Printers.Include(x=>x.Cam).Where(x=>x.PrinterId==settings.PrinterId).FirstOrDefault();
                var data = JsonConvert.SerializeObject(printer);

                Console.WriteLine("data in settings.");
                // Not awaited, so the handler continues without waiting for this publish to
                // complete.
                MqttClient.PublishStringAsync($"printer/{settings.PrinterId}/datain/settings", data);
            }
            if (e.ApplicationMessage.Topic.StartsWith("scale"))
            {
                try
                {
                    // Only topics shaped like scale/<name>/measure are buffered; other scale
                    // topics have more or fewer segments or another final part.
                    var topic = e.ApplicationMessage.Topic.Split("/");
                    if (topic.Length == 3)
                    {
                        if (topic[2] == "measure")
                        {
                            var payload = e.ApplicationMessage.ConvertPayloadToString();
                            var scaleData = JsonConvert.DeserializeObject<ScaleDataPuffer>(payload);

                            ScalePuffer.TryGetValue(topic[1], out var items);
                            if (items == null)
                            {
                                // The first reading for an unknown scale creates its queue.
                                ScalePuffer.Add(topic[1], new());
                                ScalePuffer[topic[1]].Enqueue(new()
                                {
                                    Value = scaleData.Value,
                                    TimeStamp = DateTime.Now
                                });
                            }
                            else
                            {
                                var lastItem = items.LastOrDefault();
                                if (lastItem == null)
                                {
                                    items.Enqueue(new()
                                    {
                                        TimeStamp = DateTime.Now,
                                        Value = scaleData.Value,
                                    });
                                }
                                else
                                {
                                    // Readings arriving within three seconds of the last buffered
                                    // one are dropped, so the queue samples rather than records
                                    // every message.
                                    if ((DateTime.Now - lastItem.TimeStamp).TotalSeconds > 3)
                                    {
                                        items.Enqueue(new()
                                        {
                                            TimeStamp = DateTime.Now,
                                            Value = scaleData.Value,
                                        });
                                        // Caps the queue at three by dropping the oldest, which is
                                        // the reading PutSpool takes as the spool weight.
                                        if (items.Count > 3) items.Dequeue();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Messdaten der Waage konnten nicht gepuffert werden:{ex.Message}");
                }
            }
        }
    }
}
