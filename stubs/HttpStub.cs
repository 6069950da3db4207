// Part of the device stand-ins: serves http://127.0.0.1:PORT/ and answers each request with what the
// stand-in's handler returns (null: 404).
using System.Net;
using System.Text;

namespace Stubs
{
    public static class HttpStub
    {
        public static void Serve(int port, Func<HttpListenerRequest, string?> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var body = handle(context.Request);
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                    context.Response.Close();
                }
            });
        }
    }
}
