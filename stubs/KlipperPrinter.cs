// Stand-in for a printer's Klipper web API (a device). It holds a print state; POST
// /printer/print/cancel cancels the running print and says so.
using System.Net;

namespace Stubs
{
    public class KlipperPrinter
    {
        public string State { get; private set; } = "printing";

        public KlipperPrinter(int port)
        {
            HttpStub.Serve(port, Answer);
        }

        private string? Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/printer/print/cancel")
            {
                return null;
            }
            State = "cancelled";
            Console.WriteLine("Print cancelled");
            return "{\"result\":\"ok\"}";
        }
    }
}
