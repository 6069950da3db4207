/*
 * Plays scales and printers over the shared MQTT broker through App, then checks what the program
 * buffered in MQTT.ScalePuffer, saved in the database and published back. Messages are handled
 * asynchronously, so each test waits. App.Message polls for the n-th non-retained payload on a
 * topic. App.Processed returns once a later reading on a new scale is buffered, and a count taken
 * after it shows that no extra message was sent. Received holds everything since start, so tests
 * use topics, names and ids of their own, or count from an earlier total where a topic is shared.
 */
using Entity;
using LocalBackend.Connection;
using Model;
using Model.Helper;
using Model.Helper.Mqtt;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json;

namespace LocalBackend.Tests
{
    public class MqttTests
    {
        [Fact]
        public async Task ScaleReadingsAreBufferedEveryThreeSecondsThreeNewestKept()
        {
            // The first reading creates the buffer entry; waiting for it makes sure the program
            // has handled it before the test replaces the queue.
            await App.Publish("scale/buffer/measure", "{\"value\": 1}");
            await App.Until(() => MQTT.ScalePuffer.ContainsKey("buffer"));
            // Back-dated ten seconds, so the stored readings are older than the three-second
            // spacing the test name refers to.
            var old = DateTime.Now.AddSeconds(-10);
            MQTT.ScalePuffer["buffer"] = new(new[] { 1, 2, 3 }.Select(x => new ScaleDataPuffer { TimeStamp = old, Value = x }));

            await App.Publish("scale/buffer/measure", "{\"value\": 4}");
            await App.Publish("scale/buffer/measure", "{\"value\": 5}");
            await App.Processed();

            // Expected trace: 4 is appended because the newest reading is ten seconds old, and the
            // oldest, 1, drops so that three are kept; 5 comes within three seconds of 4 and is
            // not kept, which leaves 2, 3, 4.
            Assert.Equal(new[] { 2, 3, 4 }, MQTT.ScalePuffer["buffer"].Select(x => x.Value));
        }

        [Fact]
        public async Task DetectedSpoolIsBookedToTheScaleAndAnUnknownOneCreated()
        {
            // The spool starts at a store position and on the scale other, and the assertions
            // below expect a detection on detect to clear both.
            var position = App.Add(new FilamentStorePosition { FilamentStoreId = App.Add(new FilamentStore()).FilamentStoreId });
            var spool = App.Add(new FilamentSpool { Nfc = "known", Identifier = "12", Weight = 500, WeightNew = 750, FilamentType = new() { Color = "blue" }, FilamentStorePositionId = position.FilamentStorePositionId });
            var other = App.Add(new FilamentScale { Description = "other", FilamentSpoolId = spool.FilamentSpoolId });
            var scale = App.Add(new FilamentScale { Description = "detect" });
            // Taken before the detections, since earlier tests may already have published updates;
            // the end expects two more, one for each detection.
            var updates = App.Messages("event/spool/update").Count;
            // A reading of 0 creates detect's buffer, which the detection is expected to replace
            // with the spool's stored weight 500 as its single entry.
            await App.Publish("scale/detect/measure", "{\"value\": 0}");

            await App.Publish("server/scale/event", new MqttScaleEvent { ScaleEvent = ScaleEvent.DetectSpool, ScaleId = "detect", Nfc = "known" });
            // The reply is checked by fragments: the string Identifier "12" goes out as the number
            // 12, the colour comes from the filament type, and WeightNew goes out as weight_new.
            Assert.Contains("\"Identifier\":12", await App.Message("scale/detect/datain/spool"));
            Assert.Contains("\"color\":\"blue\"", await App.Message("scale/detect/datain/spool"));
            Assert.Contains("\"weight_new\":750", await App.Message("scale/detect/datain/spool"));
            using (var context = new DataContext())
            {
                Assert.Equal(spool.FilamentSpoolId, context.FilamentScales.Find(scale.FilamentScaleId)!.FilamentSpoolId);
                Assert.Null(context.FilamentScales.Find(other.FilamentScaleId)!.FilamentSpoolId);
                Assert.Null(context.FilamentSpools.Find(spool.FilamentSpoolId)!.FilamentStorePositionId);
                Assert.Equal(500, MQTT.ScalePuffer["detect"].Single().Value);
            }

            // An NFC tag that no spool has; the second reply on the topic is expected with
            // Identifier 0.
            await App.Publish("server/scale/event", new MqttScaleEvent { ScaleEvent = ScaleEvent.DetectSpool, ScaleId = "detect", Nfc = "new" });
            Assert.Contains("\"Identifier\":0", await App.Message("scale/detect/datain/spool", 2));
            using (var context = new DataContext())
            {
                var created = context.FilamentSpools.Single(x => x.Nfc == "new");
                // The created spool is expected with Identifier "0", WeightNew 1000, LengthTotal
                // 330 and Weight 0, and it is booked to the same scale.
                Assert.Equal(("0", 1000, 330, 0), (created.Identifier, created.WeightNew, created.LengthTotal, created.Weight));
                Assert.Equal(created.FilamentSpoolId, context.FilamentScales.Find(scale.FilamentScaleId)!.FilamentSpoolId);
            }
            Assert.Equal(updates + 2, App.Messages("event/spool/update").Count);
        }

        [Fact]
        public async Task PutSpoolStoresTheOldestReadingAndEmptiesTheScale()
        {
            var spool = App.Add(new FilamentSpool { Nfc = "put", Identifier = "3" });
            var scale = App.Add(new FilamentScale { Description = "put", FilamentSpoolId = spool.FilamentSpoolId });
            // The single buffered reading, 640, is what PutSpool is expected to store as the
            // spool's weight.
            await App.Publish("scale/put/measure", "{\"value\": 640}");

            await App.Publish("server/scale/event", new MqttScaleEvent { ScaleEvent = ScaleEvent.PutSpool, ScaleId = "put" });

            // The scale is sent an empty spool record with Identifier -1, and the key order and
            // casing are checked exactly.
            Assert.Equal("{\"offset\":0,\"Identifier\":-1,\"description\":\"\",\"manufacturer\":\"\",\"weight_new\":0,\"color\":\"\"}", await App.Message("scale/put/datain/spool"));
            using var context = new DataContext();
            Assert.Equal(640, context.FilamentSpools.Find(spool.FilamentSpoolId)!.Weight);
            Assert.Null(context.FilamentScales.Find(scale.FilamentScaleId)!.FilamentSpoolId);
        }

        [Fact]
        public async Task SettingsRequestIsAnsweredWithThePrinterAndItsCamera()
        {
            // The cam is saved together with the printer, so the settings reply has a camera path
            // to carry.
            var printer = App.Add(new Printer { Cam = new() { Path = "rtsp://settings" } });
            // A reconnect attempt that fails, as while the broker is down, adds no second handler.
            await Assert.ThrowsAnyAsync<Exception>(() => App.Mqtt.ConnectClient("localhost"));

            // A settings request names the printer only by id; the answer goes to that printer's
            // datain/settings topic.
            await App.Publish("server/datain/", new MqttPrinterSettings { PrinterId = printer.PrinterId });

            var json = await App.Message($"printer/{printer.PrinterId}/datain/settings");
            Assert.Equal("rtsp://settings", JsonConvert.DeserializeObject<Printer>(json)!.Cam!.Path);
            // After Processed every earlier message has been handled, so a second handler's reply
            // would already be in Received.
            await App.Processed();
            Assert.Single(App.Messages($"printer/{printer.PrinterId}/datain/settings"));
        }

        [Fact]
        public async Task PrintJobIsLoggedWithFilamentCostAndReopenedWithinThreeMinutes()
        {
            // The expected cost of 2 equals the 100 used (800 at the start, 700 at the end) out of
            // 1000, times the cost of 20.
            var spool = App.Add(new FilamentSpool { WeightNew = 1000, FilamentType = new() { Cost = 20m } });
            var scale = App.Add(new FilamentScale { Description = "job", FilamentSpoolId = spool.FilamentSpoolId });
            var printer = App.Add(new Printer { FilamentScaleId = scale.FilamentScaleId });
            // The buffer is set directly, so 800 is the reading that the start is expected to log
            // as FilamentStart.
            MQTT.ScalePuffer["job"] = new(new[] { new ScaleDataPuffer { TimeStamp = DateTime.Now, Value = 800 } });

            await App.Status(printer, 0);
            await App.Status(printer, PrinterState.Printing);
            // The first log, published when printing begins, is expected to have IsFinished 0 and
            // a start time.
            var started = JsonConvert.DeserializeObject<PrintJobLog>(await App.Message($"printJobLog/{printer.PrinterId}"))!;
            // The program's own publishes under printer/ are no status: the settings don't end the print.
            await App.Publish("server/datain/", new MqttPrinterSettings { PrinterId = printer.PrinterId });
            await App.Message($"printer/{printer.PrinterId}/datain/settings");
            // After the settings round trip only the start log exists, so the program's own
            // publishes under printer/ did not finish the job.
            await App.Processed();
            Assert.Single(App.Messages($"printJobLog/{printer.PrinterId}"));
            // The newest reading, 700, is expected to become FilamentEnd.
            MQTT.ScalePuffer["job"].Enqueue(new ScaleDataPuffer { TimeStamp = DateTime.Now, Value = 700 });
            await App.Status(printer, PrinterState.Finish);
            var finished = JsonConvert.DeserializeObject<PrintJobLog>(await App.Message($"printJobLog/{printer.PrinterId}", 2))!;

            Assert.Equal((800m, spool.FilamentSpoolId, 0), (started.FilamentStart, started.FilamentSpoolId, started.IsFinished));
            Assert.NotNull(started.TimeStart);
            Assert.Equal((700m, 2m, 1), (finished.FilamentEnd, finished.CostFilament, finished.IsFinished));
            Assert.NotNull(finished.TimeEnd);

            // Printing again right after finishing: the single log row is expected to be reopened,
            // unfinished and with no end time, rather than a second row being added.
            await App.Status(printer, PrinterState.Printing);
            await App.Until(() =>
            {
                using var context = new DataContext();
                var log = context.PrintJobLogs.Single(x => x.PrinterId == printer.PrinterId);
                return log.IsFinished == 0 && log.TimeEnd == null;
            });
        }

        [Fact]
        public async Task StartPrintJobSendsOnlyAFileOfDataFiles()
        {
            // A file inside data/files, and a second one next to that folder, just outside it.
            var files = Path.Combine(DataContext.DataPath, "files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "cube.gcode"), "G28");
            File.WriteAllText(Path.Combine(DataContext.DataPath, "outside.gcode"), "M112");
            var printer = new Printer { PrinterId = 9001 };

            // A path that climbs out of files, a missing name and a valid name are sent; only the
            // last is expected to publish.
            App.Mqtt.StartPrintJob(printer, "../outside.gcode");
            App.Mqtt.StartPrintJob(printer, "missing.gcode");
            App.Mqtt.StartPrintJob(printer, "cube.gcode");

            // The job carries the file name and the file's content.
            var job = JsonConvert.DeserializeObject<MqttPrintjob>(await App.Message("printer/9001/datain/print"))!;
            Assert.Equal(("cube.gcode", "G28"), (job.Print, job.Gcode));
            await App.Processed();
            // Exactly one message, so the first two calls published nothing.
            Assert.Single(App.Messages("printer/9001/datain/print"));
        }

        [Fact]
        public async Task PublishedCalls()
        {
            var printer = new Printer { PrinterId = 9002 };

            await App.Mqtt.SetPrinterFree(printer);
            // The payload expected below holds the group's id and name, job file 4 and printer
            // group 5; the empty string argument does not appear in it.
            await App.Mqtt.InfoFileUpload(new FileGroup { FileGroupId = 3, Name = "benchy" }, "", 4, 5);
            App.Mqtt.SendState(printer, new PrinterJobState { PrinterId = 9002, Status = PrinterState.Finish, Nozzle = 30 });
            App.Mqtt.SendFilamentUpdate(new FilamentSpool { FilamentSpoolId = 9003, Nfc = "update" });

            Assert.Equal("40", await App.Message("printer/9002/datain/state"));
            Assert.Equal("{\"fileGroupId\":3,\"name\":\"benchy\",\"jobFileId\":4,\"printerGroupId\":5}", await App.Message("info/fileupload"));
            // The state goes out as camelCase JSON on the printer's status topic, with the nozzle
            // written as 30.0.
            Assert.Equal("{\"printerId\":9002,\"status\":2,\"nozzle\":30.0}", await App.Message("printer/9002/status"));
            Assert.Contains("\"nfc\":\"update\"", await App.Message("spool/9003/status"));
            // An existing subscription gets live messages with the retain flag off, so only the
            // copy the broker sends on a new subscription shows that the state message was
            // retained.
            await App.Client.SubscribeAsync("printer/9002/status", MqttQualityOfServiceLevel.AtLeastOnce);
            await App.Until(() => App.Received.Any(x => x.Topic == "printer/9002/status" && x.Retain));
        }
    }
}
