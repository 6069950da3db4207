/*
 * Opens the program's SQLite database in the data folder beside the executable and exposes one set
 * per stored table. Callers build it with new and no options, so this method is the only
 * configuration. Building a context also creates the folder, which lets the first start write a
 * new database file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Model;

namespace Entity
{
    public class DataContext : DbContext
    {
        /// <summary>
        /// The data folder beside the program: the database, files/ and, after a backup upload, import/.
        /// </summary>
        public static string DataPath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static string DatabaseFile { get; } = "data.db";
        /// <summary>
        /// Recomputed on each read. With base directory /app it yields Data
        /// Source=/app/data/data.db.
        /// </summary>
        public static string ConnectionString => "Data Source=" + Path.Combine(DataPath, DatabaseFile);

        public DbSet<Cam> Cams { get; set; }
        public DbSet<Printer> Printers { get; set; }
        public DbSet<FilamentStore> FilamentStores { get; set; }
        public DbSet<FilamentStorePosition> FilamentStorePositions { get; set; }
        public DbSet<FilamentSpool> FilamentSpools { get; set; }
        public DbSet<FilamentScale> FilamentScales { get; set; }
        public DbSet<PrintJobLog> PrintJobLogs { get; set; }
        public DbSet<PrinterGroup> PrinterGroups { get; set; }
        public DbSet<FileGroup> FileGroups { get; set; }
        public DbSet<Setting> Settings { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // CreateDirectory does nothing when the folder already exists, so running it for every
            // context costs only a check.
            Directory.CreateDirectory(DataPath);
            // The schema comes from migration model1, which has no model snapshot.
            optionsBuilder.UseSqlite(ConnectionString)
                .ConfigureWarnings(x => x.Ignore(RelationalEventId.PendingModelChangesWarning));
        }
    }
}
