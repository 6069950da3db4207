/*
 * Exposes REST endpoints for filament stores at a fixed lowercase route. Listing loads each store
 * with its positions, their spools and each spool's filament type. Updating copies the description
 * and grows or shrinks the store's positions to the requested count, adding at the end and
 * removing the highest keys first. Deleting first clears spool links to the store's positions,
 * then removes the positions, then the store, saving after each stage.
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
    [Route("api/filamentstores")]
    [ApiController]
    public class FilamentStoresController : ControllerBase
    {
        private readonly DataContext _context;

        public FilamentStoresController(DataContext context)
        {
            _context = context;
        }

        // GET: api/FilamentStores
        [Route("/api/filamentstores")]
        [HttpGet]
        public async Task<ActionResult<IEnumerable<FilamentStore>>> GetFilamentStores()
        {
          if (_context.FilamentStores == null)
          {
              return NotFound();
          }
            // Eager loading pulls the whole graph in one request: store, positions, spools in each
            // position, and each spool's filament type.
            return await _context.FilamentStores.Include(x => x.FilamentStorePositions).ThenInclude(x => x.FilamentSpools).ThenInclude(x => x.FilamentType).ToListAsync();
        }

        // GET: api/FilamentStores/5
        [HttpGet("{id}")]
        public async Task<ActionResult<FilamentStore>> GetFilamentStore(int id)
        {
          if (_context.FilamentStores == null)
          {
              return NotFound();
          }
            // No Include is applied here, so the store is returned without its positions.
            var filamentStore = await _context.FilamentStores.FindAsync(id);

            if (filamentStore == null)
            {
                return NotFound();
            }

            return filamentStore;
        }

        // PUT: api/FilamentStores/5
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPut("{id}")]
        public async Task<IActionResult> PutFilamentStore(int id, FilamentStore filamentStore)
        {
            if (id != filamentStore.FilamentStoreId)
            {
                return BadRequest();
            }

            // Loads the stored row with its positions tracked; only Description and the position
            // count are taken from the body, other posted fields are ignored.
            var old = await _context.FilamentStores.Include(x=>x.FilamentStorePositions).Where(x=>x.FilamentStoreId == id).FirstOrDefaultAsync();
            if (old == null)
            {
                return NotFound();
            }
            old.Description = filamentStore.Description;
            var currentPositionsCount = old.FilamentStorePositions.Count();

              // Example: with 3 positions and a requested count of 5, the loop runs for i = 0 and
              // 1 and adds positions numbered 4 and 5.
              if (currentPositionsCount < filamentStore.FilamentStorePositionsCount)
              {
                  for(int i = 0; currentPositionsCount+i < filamentStore.FilamentStorePositionsCount; i++)
                  {
                      // Numbering continues from the current count, so it assumes existing
                      // positions are numbered 1 to n.
                      var position = new FilamentStorePosition
                      {
                          FilamentStoreId = filamentStore.FilamentStoreId,
                          Position = currentPositionsCount+i+1,
                      };
                      _context.FilamentStorePositions.Add(position);
                  }
              }

              if(currentPositionsCount > filamentStore.FilamentStorePositionsCount)
              {
                  // Example: with 5 positions and a requested count of 3, the loop runs for i = 5
                  // and 4 and removes two positions, one per pass.
                  for(int i = currentPositionsCount;i > filamentStore.FilamentStorePositionsCount;i--)
                  {
                      // Picks the position with the highest key for this store; since each pass
                      // saves its removal, the next pass finds the next highest.
                      var last = _context.FilamentStorePositions.Where(x=>x.FilamentStoreId == id).OrderBy(x=>x.FilamentStorePositionId).Last();

                    // Spools in that position are kept but unassigned, and this is saved before
                    // the position is removed so no spool still refers to it.
                    var spools = await _context.FilamentSpools.Where(x=>x.FilamentStorePositionId == last.FilamentStorePositionId).ToListAsync();
                    foreach(var spool in spools){
                        spool.FilamentStorePositionId = null;
                    }

                    await _context.SaveChangesAsync();
                        _context.Remove(last);
                      await _context.SaveChangesAsync();
                  }
              }

            try
            {
              // Persists the description and any positions added above; removals were already
              // saved inside the loop.
              await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // No affected row and no store left means 404; otherwise the concurrency error
                // propagates.
                if (!FilamentStoreExists(id))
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

        // POST: api/FilamentStores
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPost]
        public async Task<ActionResult<FilamentStore>> PostFilamentStore(FilamentStore filamentStore)
        {
          if (_context.FilamentStores == null)
          {
              return Problem("Entity set 'DataContext.FilamentStores'  is null.");
          }
            _context.FilamentStores.Add(filamentStore);
            await _context.SaveChangesAsync();

            return CreatedAtAction("GetFilamentStore", new { id = filamentStore.FilamentStoreId }, filamentStore);
        }

        // DELETE: api/FilamentStores/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteFilamentStore(int id)
        {
            if (_context.FilamentStores == null)
            {
                return NotFound();
            }
            var filamentStore = await _context.FilamentStores.FindAsync(id);
            if (filamentStore == null)
            {
                return NotFound();
            }

            // Loads every position of the store together with its spools so their links can be
            // cleared.
            var storePositions = await _context.FilamentStorePositions.Include(x=> x.FilamentSpools).Where(x=>x.FilamentStoreId == id).ToListAsync();
            foreach (var storePosition in storePositions)
            {
                foreach (var spool in storePosition.FilamentSpools)
                {
                    spool.FilamentStorePositionId = null;
                }
            }

            // Saves in three stages, spool links cleared, then positions removed, then the store,
            // so each delete runs after nothing references the row it removes.
            await _context.SaveChangesAsync();
            foreach (var storePosition in storePositions)
            {
                _context.Remove(storePosition);
            }
            await _context.SaveChangesAsync();
            _context.Remove(filamentStore);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool FilamentStoreExists(int id)
        {
            // Yields false when the entity set is null, through the null-conditional and
            // GetValueOrDefault.
            return (_context.FilamentStores?.Any(e => e.FilamentStoreId == id)).GetValueOrDefault();
        }
    }
}
