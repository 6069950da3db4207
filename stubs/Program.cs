// Starts a stand-in for a device on 127.0.0.1:
//   dotnet run --project stubs -- tasmota 8081    a Tasmota plug (TasmotaPlug.cs)
//   dotnet run --project stubs -- klipper 8082    a printer's Klipper web API (KlipperPrinter.cs)
var port = int.Parse(args[1]);
if (args[0] == "tasmota")
{
    new Stubs.TasmotaPlug(port);
}
else
{
    new Stubs.KlipperPrinter(port);
}
Console.WriteLine($"{args[0]} stand-in on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
