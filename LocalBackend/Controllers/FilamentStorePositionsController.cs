/*
 * Exposes REST create, read, update and delete endpoints for filament store positions, each action
 * working directly on the injected DataContext and saving its changes within the same request.
 * Reads look rows up by primary key, while updates attach the posted entity as modified without
 * loading it first. A concurrency failure on update is turned into a 404 when the row no longer
 * exists.
 */
#nullable disable

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Entity;
using Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LocalBackend.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class FilamentStorePositionsController : ControllerBase
    {
        /// <summary>
        /// Injected by the framework; every action of this controller instance reads and writes
        /// through this one context.
        /// </summary>
        private readonly DataContext _context;

        public FilamentStorePositionsController(DataContext context)
        {
            _context = context;
        }

        // GET: api/FilamentStorePositions
        [HttpGet]
        public async Task<ActionResult<IEnumerable<FilamentStorePosition>>> GetFilamentStorePositions()
        {
          // Guards against a missing entity set on the context, answering 404 rather than
          // throwing.
          if (_context.FilamentStorePositions == null)
          {
              return NotFound();
          }
            return await _context.FilamentStorePositions.ToListAsync();
        }

        // GET: api/FilamentStorePositions/5
        [HttpGet("{id}")]
        public async Task<ActionResult<FilamentStorePosition>> GetFilamentStorePosition(int id)
        {
          if (_context.FilamentStorePositions == null)
          {
              return NotFound();
          }
            // FindAsync looks up by primary key, checking entities the context already tracks
            // before querying the database.
            var filamentStorePosition = await _context.FilamentStorePositions.FindAsync(id);

            if (filamentStorePosition == null)
            {
                return NotFound();
            }

            return filamentStorePosition;
        }

        // PUT: api/FilamentStorePositions/5
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPut("{id}")]
        public async Task<IActionResult> PutFilamentStorePosition(int id, FilamentStorePosition filamentStorePosition)
        {
            // The route id and the body key must agree, so the request fails with 400 before any
            // database work when they differ.
            if (id != filamentStorePosition.FilamentStorePositionId)
            {
                return BadRequest();
            }

            // Marking the posted object Modified makes the save issue an update of its columns for
            // that key without loading the row first.
            _context.Entry(filamentStorePosition).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency exception here means the update changed no row; if the row is gone
                // the caller gets 404, otherwise the error propagates.
                if (!FilamentStorePositionExists(id))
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

        // POST: api/FilamentStorePositions
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPost]
        public async Task<ActionResult<FilamentStorePosition>> PostFilamentStorePosition(FilamentStorePosition filamentStorePosition)
        {
          if (_context.FilamentStorePositions == null)
          {
              return Problem("Entity set 'DataContext.FilamentStorePositions'  is null.");
          }
            _context.FilamentStorePositions.Add(filamentStorePosition);
            await _context.SaveChangesAsync();

            // Returns 201 with a Location pointing at GetFilamentStorePosition, using the key that
            // the save filled in.
            return CreatedAtAction("GetFilamentStorePosition", new { id = filamentStorePosition.FilamentStorePositionId }, filamentStorePosition);
        }

        // DELETE: api/FilamentStorePositions/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteFilamentStorePosition(int id)
        {
            if (_context.FilamentStorePositions == null)
            {
                return NotFound();
            }
            var filamentStorePosition = await _context.FilamentStorePositions.FindAsync(id);
            if (filamentStorePosition == null)
            {
                return NotFound();
            }

            _context.FilamentStorePositions.Remove(filamentStorePosition);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool FilamentStorePositionExists(int id)
        {
            // With a null entity set the null-conditional yields null, which GetValueOrDefault
            // turns into false.
            return (_context.FilamentStorePositions?.Any(e => e.FilamentStorePositionId == id)).GetValueOrDefault();
        }
    }
}
