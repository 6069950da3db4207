/*
 * Offers a zip backup download and a restore upload. The GET create endpoint returns whatever
 * Backup.CreateBackup produces as a file named data.zip. The upload endpoint replaces the import
 * folder under the application's base directory with the contents of the uploaded zip, then asks
 * the host to stop.
 */
using Entity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace LocalBackend.Controllers
{
    [Route("api/backup")]
    [ApiController]
    public class BackupController : ControllerBase
    {
        private readonly DbContext _dbContext;
        private readonly IHostApplicationLifetime _appLifetime;

        public BackupController(DataContext dataContext, IHostApplicationLifetime appLifetime)
        {
            _dbContext = dataContext;
            _appLifetime = appLifetime;
        }


        [HttpGet]
        [Route("/api/backup/create")]
        public async Task<ActionResult<IEnumerable<Cam>>> GetBackup()
        {
            string filename = "data.zip";
            var contentType = "application/zip";

            Backup backup = new Backup();
            var data = backup.CreateBackup();


            return File(data, contentType, filename);
        }

        [HttpPost("upload")]
        public IActionResult Upload(IFormFile file)
        {
            // Rejects a missing or empty upload before anything on disk is touched, so the
            // existing import folder survives a bad request.
            if (file == null || file.Length == 0)
            {
                return BadRequest("File is not selected");
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "import");
            // Bei bedarf Importfolder löschen
            if (Directory.Exists(path))
            {
                // Recursive delete clears every earlier extraction, because ExtractToDirectory
                // throws if a file it would write already exists.
                Directory.Delete(path, true);
            }

            // Import Folder erstellen
            Directory.CreateDirectory(path);

            // SaveZip
            var fullPath = Path.Combine(path, Path.GetFileName(file.FileName));
            // The stream is disposed before extraction so the zip is closed and can be read and
            // then deleted.
            using (var stream = new FileStream(fullPath, FileMode.Create))
            {
                file.CopyTo(stream);
            }

            // unzip
            ZipFile.ExtractToDirectory(fullPath, path);

            // delete zip
            System.IO.File.Delete(fullPath);

            // Restart Backend
            _appLifetime.StopApplication();

            // StopApplication only signals shutdown, so this response is still returned while the
            // host winds down.
            return Ok("File uploaded and extracted successfully");
        }

    }
}
