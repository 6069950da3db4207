using System.Net;
using System.Net.Http.Json;
using Entity;
using Microsoft.Data.Sqlite;
using Model;

namespace LocalBackend.Tests
{
    /// <summary>
    /// Runs last (see BackupLast): the upload stops the program.
    /// </summary>
    public class BackupTests
    {
        [Fact]
        public async Task UploadedBackupIsRestoredAtTheNextStart()
        {
            var empty = new MultipartFormDataContent { { new ByteArrayContent(Array.Empty<byte>()), "file", "data.zip" } };
            var refused = await App.Http.PostAsync("api/backup/upload", empty);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("File is not selected", await refused.Content.ReadAsStringAsync());

            var cam = await (await App.Http.PostAsJsonAsync("api/cams", new Cam { Path = "rtsp://backup" })).Content.ReadFromJsonAsync<Cam>();
            var zip = await App.Http.GetByteArrayAsync("api/backup/create");
            (await App.Http.DeleteAsync($"api/cams/{cam!.CamId}")).EnsureSuccessStatusCode();
            // A failed upload left its file in the import folder.
            Directory.CreateDirectory(Path.Combine(DataContext.DataPath, "import"));
            File.WriteAllText(Path.Combine(DataContext.DataPath, "import", "bad.zip"), "not a zip");
            var upload = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "data.zip" } };
            (await App.Http.PostAsync("api/backup/upload", upload)).EnsureSuccessStatusCode();

            // The start-up step, as Program runs it once the stopped program is started again.
            SqliteConnection.ClearAllPools();
            Backup.Import();

            using var context = new DataContext();
            Assert.Equal("rtsp://backup", context.Cams.Find(cam.CamId)!.Path);
            Assert.False(Directory.Exists(Path.Combine(DataContext.DataPath, "import")));
        }
    }
}
