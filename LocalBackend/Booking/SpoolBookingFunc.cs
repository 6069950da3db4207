using Entity;
using Model.Helper;

namespace LocalBackend.Booking
{
    public static class SpoolBookingFunc
    {
        /// <summary>
        /// Takes the spool off every scale and store position that holds it, then books it to the
        /// scale, the store position or the printer's scale that the booking names (id 0 names no
        /// place). Saved before it returns.
        /// </summary>
        public static void FilamentSpoolBooking(FilamentBooking filamentBooking)
        {
            using var context = new DataContext();
            var spoolId = filamentBooking.FilamentSpool.FilamentSpoolId;
            var spool = context.FilamentSpools.Find(spoolId)!;
            foreach (var scale in context.FilamentScales.Where(x => x.FilamentSpoolId == spoolId))
            {
                scale.FilamentSpoolId = null;
            }
            spool.FilamentStorePositionId = null;

            var scaleId = filamentBooking.FilamentScale.FilamentScaleId;
            if (filamentBooking.Printer.PrinterId != 0)
            {
                scaleId = context.Printers.Find(filamentBooking.Printer.PrinterId)?.FilamentScaleId ?? 0;
            }
            var target = context.FilamentScales.Find(scaleId);
            if (target != null)
            {
                target.FilamentSpoolId = spoolId;
            }
            if (filamentBooking.FilamentStorePosition.FilamentStorePositionId != 0)
            {
                spool.FilamentStorePositionId = filamentBooking.FilamentStorePosition.FilamentStorePositionId;
            }
            context.SaveChanges();
        }
    }
}
