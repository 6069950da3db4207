/*
 * Flags one file group as focused and returns all printer groups with their job files for that
 * group. All existing focus flags are cleared and saved first; then the requested group is flagged
 * and saved before the printer groups are read.
 */
using Entity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Model;

namespace LocalBackend.Controllers.Custom;

[Route("api/Custom")]
[ApiController]
public class CustomController : ControllerBase
{
    private readonly DataContext _context;

    public CustomController(DataContext context)
    {
        _context = context;
    }

    [Route("/api/shared/printergroup/{fileGroupId}")]
    [HttpGet]
    public async Task<ActionResult<IEnumerable<PrinterGroup>>> GetPrinterGroups(int fileGroupId)
    {
        if (_context.PrinterGroups == null)
        {
            return NotFound();
        }
        // Every focused file group is reset to 0 first, so the requested group, when it exists,
        // ends up the only focused one.
        var groups = await _context.FileGroups.Where(x => x.Focus == 1).ToListAsync();
        foreach (var group in groups)
        {
            group.Focus = 0;
        }
        
        await _context.SaveChangesAsync();
        var data = await _context.FileGroups.Where(x => x.FileGroupId == fileGroupId).FirstOrDefaultAsync();
        try
        {
            // If no group has this id, data is null and the resulting exception is caught, so the
            // request still returns the printer groups.
            data.Focus = 1;
        }
        catch (Exception e)
        {
            
        }

        await _context.SaveChangesAsync();
        // The filtered include loads only this file group's job files into each printer group.
        // Printer groups with none of them still appear, with an empty list.
        return await _context.PrinterGroups.Include(y => y.JobFiles.Where(x => x.FileGroupId == fileGroupId))
            .ToListAsync();
    }


}
