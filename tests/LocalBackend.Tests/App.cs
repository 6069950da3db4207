using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Entity;
using LocalBackend.Connection;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Model;
using Model.Helper;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LocalBackend.Tests.BackupLast", "LocalBackend.Tests")]

namespace LocalBackend.Tests
{
    /// <summary>
    /// The one program for all tests (each MQTT instance subscribes its own event handler), started on
    /// a new data folder, and a client of the same broker that plays the scales and printers.
    /// </summary>
    public static class App
    {
        public static WebApplicationFactory<Program> Factory { get; }
        public static HttpClient Http { get; }
        public static IMqttClient Client { get; } = new MqttClientFactory().CreateMqttClient();
        public static ConcurrentQueue<(string Topic, string Payload, bool Retain)> Received { get; } = new();

        static App()
        {
            if (Directory.Exists(DataContext.DataPath))
            {
                Directory.Delete(DataContext.DataPath, true);
            }
            Factory = new WebApplicationFactory<Program>();
            Http = Factory.CreateClient();
            // Only locals inside: another thread that touches App waits for this constructor.
            var client = Client;
            var received = Received;
            Task.Run(async () =>
            {
                client.ApplicationMessageReceivedAsync += e =>
                {
                    received.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString(), e.ApplicationMessage.Retain));
                    return Task.CompletedTask;
                };
                await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost").Build());
                await client.SubscribeAsync("#", MqttQualityOfServiceLevel.AtLeastOnce);
                // Ready once the program's client has subscribed: a reading of a new scale is buffered.
                for (var i = 0; i < 200 && !MQTT.ScalePuffer.ContainsKey("ready"); i++)
                {
                    await client.PublishStringAsync("scale/ready/measure", "{\"value\": 1}");
                    await Task.Delay(100);
                }
            }).Wait();
        }

        public static MQTT Mqtt => Factory.Services.GetRequiredService<MQTT>();

        public static T Add<T>(T entity) where T : class
        {
            using var context = new DataContext();
            context.Add(entity);
            context.SaveChanges();
            return entity;
        }

        public static async Task Publish(string topic, object payload)
        {
            await Client.PublishStringAsync(topic, payload as string ?? JsonConvert.SerializeObject(payload));
        }

        /// <summary>
        /// A printer's status message, as a printer publishes it.
        /// </summary>
        public static Task Status(Printer printer, PrinterState status, double nozzle = 0)
        {
            return Publish($"printer/{printer.PrinterId}/status", new PrinterJobState { PrinterId = printer.PrinterId, Status = status, Nozzle = nozzle });
        }

        /// <summary>
        /// Returns once the program has handled all that was published before: a scale reading on a
        /// new scale is buffered at once.
        /// </summary>
        public static async Task Processed()
        {
            var scale = Guid.NewGuid().ToString();
            await Publish($"scale/{scale}/measure", "{\"value\": 1}");
            await Until(() => MQTT.ScalePuffer.ContainsKey(scale));
        }

        /// <summary>
        /// The payloads published on the topic since the tests started, retained ones left out.
        /// </summary>
        public static List<string> Messages(string topic)
        {
            return Received.Where(x => x.Topic == topic && !x.Retain).Select(x => x.Payload).ToList();
        }

        public static async Task<string> Message(string topic, int count = 1)
        {
            await Until(() => Messages(topic).Count >= count);
            return Messages(topic)[count - 1];
        }

        public static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The backup test runs last: its upload stops the program, as it does in use.
    /// </summary>
    public class BackupLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(x => x.DisplayName.EndsWith(nameof(BackupTests)));
        }
    }
}
