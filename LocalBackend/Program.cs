using Entity;
using LocalBackend.Connection;
using LocalBackend.Tasmota;
using Microsoft.EntityFrameworkCore;

// A backup uploaded before the last stop replaces the data folder before the database is opened.
Backup.Import();
using (var context = new DataContext())
{
    context.Database.Migrate();
}

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<DataContext>();
builder.Services.AddControllers();
// The one MQTT client: created at start, when the plug status service that publishes through it starts.
builder.Services.AddSingleton<MQTT>();
builder.Services.AddHostedService<TasmotaStateService>();

var app = builder.Build();
app.MapControllers();
app.Run();
