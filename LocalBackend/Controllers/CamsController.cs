/*
 * Serves REST create, read, update and delete operations for Cam records through DataContext.
 * Creating is idempotent by Path. Deleting first detaches the camera from every printer that
 * references it.
 */
using Entity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LocalBackend.Controllers
{
    [Route("api/cams")]
    [ApiController]
    public class CamsController : ControllerBase
    {
        private readonly DataContext _context;

        public CamsController(DataContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Cam>>> GetCams()
        {
            // Guards against an unset Cams set; the list is otherwise loaded whole with no paging.
            if (_context.Cams == null)
            {
                return NotFound();
            }
            return await _context.Cams.ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Cam>> GetCam(int id)
        {
            if (_context.Cams == null)
            {
                return NotFound();
            }
            var cam = await _context.Cams.FindAsync(id);

            if (cam == null)
            {
                return NotFound();
            }

            return cam;
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> PutCam(int id, Cam cam)
        {
            if (id != cam.CamId)
            {
                return BadRequest();
            }

            // Marks every column modified without loading the row first, so the posted object
            // overwrites all stored values, including ones the client left at defaults.
            _context.Entry(cam).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure on a row that no longer exists becomes 404; any other
                // conflict is rethrown to the caller.
                if (!CamExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        [HttpPost]
        public async Task<ActionResult<Cam>> PostCam(Cam cam)
        {
            // Path serves as a natural key here: posting a camera whose Path is already stored
            // returns the stored record unchanged instead of inserting a second row.
            var current = _context.Cams.Where(x => x.Path == cam.Path).FirstOrDefault();
            if (current == null)
            {
                _context.Add(cam);
                await _context.SaveChangesAsync();

                return cam;
            }
            return current;

        }


        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCam(int id)
        {
            if (_context.Cams == null)
            {
                return NotFound();
            }
            var cam = await _context.Cams.FindAsync(id);
            if (cam == null)
            {
                return NotFound();
            }

            // Kamera von Druckern lösen
            var printer = await _context.Printers.Where(x => x.CamId == id).ToListAsync();
            // Clears each printer's CamId and saves before the removal, so the delete does not hit
            // printers still referencing this camera.
            foreach (var item in printer)
            {
                item.CamId = null;
            }
            await _context.SaveChangesAsync();


            _context.Cams.Remove(cam);
            await _context.SaveChangesAsync();

            return Ok(cam);
        }

        private bool CamExists(int id)
        {
            // The null-conditional plus ?? false makes an unset Cams set count as "not found".
            return _context.Cams?.Any(e => e.CamId == id) ?? false;
        }

    }
}
