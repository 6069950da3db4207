/*
 * Forwards a cancel-print call to a printer's HTTP API, but only for an IP already stored as a
 * printer. Errors reaching the printer are swallowed, so any known IP gets 200.
 */
using Entity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Model;
using RestSharp;

namespace LocalBackend.Controllers.Custom;

[Route("api/klipper")]
[ApiController]
public class KlipperController : ControllerBase
{
    private readonly DataContext _context;

    public KlipperController(DataContext context)
    {
        _context = context;
    }

    [HttpPost]
    public async Task<ActionResult> PostCancelPrint(Printer printer)
    {
        // A null body or blank IP returns 404 before the database is queried.
        if (string.IsNullOrWhiteSpace(printer?.Ip) ||
            !await _context.Set<Printer>().AnyAsync(p => p.Ip == printer.Ip))
        {
            return NotFound();
        }

        try
        {
            using var client = new RestClient("http://" + printer.Ip + "/");
            var request = new RestRequest("/printer/print/cancel", Method.Get);
            await client.PostAsync(request);
        }
        catch (Exception e)
        {
        }

        return Ok();
    }

}
