using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Entity
{
    /// <summary>
    /// A backup is a zip of the data folder: the database and files/. BackupController.Upload extracts
    /// one into data/import/, and Import puts it in place at the next start.
    /// </summary>
    public class Backup
    {
        public byte[] CreateBackup()
        {
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var source = new SqliteConnection(DataContext.ConnectionString))
            using (var target = new SqliteConnection($"Data Source={copy};Pooling=False"))
            {
                // SQLite's online backup copies every committed row, also those still in the WAL file.
                source.Open();
                source.BackupDatabase(target);
            }

            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(copy, DataContext.DatabaseFile);
                var files = Path.Combine(DataContext.DataPath, "files");
                if (Directory.Exists(files))
                {
                    foreach (var file in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
                    {
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(DataContext.DataPath, file));
                    }
                }
            }
            File.Delete(copy);
            return memory.ToArray();
        }

        /// <summary>
        /// Run at start, before the database is opened: the content of data/import/ replaces the data
        /// folder's, and data/import/ is removed.
        /// </summary>
        public static void Import()
        {
            var import = Path.Combine(DataContext.DataPath, "import");
            if (!Directory.Exists(import))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(DataContext.DataPath))
            {
                File.Delete(file);
            }
            foreach (var directory in Directory.GetDirectories(DataContext.DataPath).Where(x => x != import))
            {
                Directory.Delete(directory, true);
            }
            foreach (var entry in Directory.GetFileSystemEntries(import))
            {
                Directory.Move(entry, Path.Combine(DataContext.DataPath, Path.GetFileName(entry)));
            }
            Directory.Delete(import);
        }
    }
}
