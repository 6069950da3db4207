using System.Net;
using System.Net.Http.Json;
using Entity;
using Model;
using Stubs;

namespace LocalBackend.Tests
{
    public class ApiTests
    {
        [Fact]
        public async Task CamPostWithStoredPathReturnsItAndDeleteFreesPrinters()
        {
            // Both posts send one path, and the first assertion expects the second to return the
            // stored cam with the first's id rather than a new row.
            var cam = await (await App.Http.PostAsJsonAsync("api/cams", new Cam { Path = "rtsp://a" })).Content.ReadFromJsonAsync<Cam>();
            var again = await (await App.Http.PostAsJsonAsync("api/cams", new Cam { Path = "rtsp://a" })).Content.ReadFromJsonAsync<Cam>();
            // A printer linked to the cam, so the delete below is expected to clear its CamId
            // rather than leave it pointing at a removed row.
            var printer = App.Add(new Printer { CamId = cam!.CamId });

            (await App.Http.DeleteAsync($"api/cams/{cam.CamId}")).EnsureSuccessStatusCode();

            // A new context reads the rows as the program left them after its requests.
            using var context = new DataContext();
            Assert.Equal(cam.CamId, again!.CamId);
            // No cam with this path remains, which also shows the repeated post added no second
            // row.
            Assert.Empty(context.Cams.Where(x => x.Path == "rtsp://a"));
            Assert.Null(context.Printers.Find(printer.PrinterId)!.CamId);
        }

        [Fact]
        public async Task FilamentStoreListsResizesAndDeletesPositions()
        {
            // Saving gives both positions ids, and the spool below is placed at Position 2, which
            // is index 1 of the list.
            var store = App.Add(new FilamentStore { FilamentStorePositions = new() { new() { Position = 1 }, new() { Position = 2 } } });
            var spool = App.Add(new FilamentSpool { FilamentType = new() { Color = "red" }, FilamentStorePositionId = store.FilamentStorePositions[1].FilamentStorePositionId });
            var url = $"api/filamentstores/{store.FilamentStoreId}";
            // Reads the store back through the list endpoint and picks this test's store out of
            // any that other tests left.
            async Task<FilamentStore> Stored()
            {
                var stores = await App.Http.GetFromJsonAsync<List<FilamentStore>>("api/filamentstores");
                return stores!.Single(x => x.FilamentStoreId == store.FilamentStoreId);
            }

            // The list is expected to carry each position with its spools and their filament type.
            var position = (await Stored()).FilamentStorePositions!.Single(x => x.Position == 2);
            Assert.Equal("red", position.FilamentSpools!.Single().FilamentType!.Color);

            // A count of 4 grows the store from two positions to four, numbered 1 to 4; Order() is
            // used because the test doesn't rely on the order the list comes back in.
            await App.Http.PutAsJsonAsync(url, new FilamentStore { FilamentStoreId = store.FilamentStoreId, FilamentStorePositionsCount = 4 });
            Assert.Equal(new[] { 1, 2, 3, 4 }, (await Stored()).FilamentStorePositions!.Select(x => x.Position).Order());

            // Shrinking to 1 keeps only position 1; the spool sat at position 2, so the test
            // expects its position cleared and the spool itself kept.
            await App.Http.PutAsJsonAsync(url, new FilamentStore { FilamentStoreId = store.FilamentStoreId, FilamentStorePositionsCount = 1 });
            Assert.Equal(new[] { 1 }, (await Stored()).FilamentStorePositions!.Select(x => x.Position));
            using (var context = new DataContext())
            {
                Assert.Null(context.FilamentSpools.Find(spool.FilamentSpoolId)!.FilamentStorePositionId);
                // Parks the spool at the remaining position 1 so that the store delete below has a
                // spool to release.
                context.FilamentSpools.Find(spool.FilamentSpoolId)!.FilamentStorePositionId = store.FilamentStorePositions[0].FilamentStorePositionId;
                context.SaveChanges();
            }

            (await App.Http.DeleteAsync(url)).EnsureSuccessStatusCode();
            // Deleting the store is expected to free the spool, remove every position of the store
            // and remove the store row.
            using (var context = new DataContext())
            {
                Assert.Null(context.FilamentSpools.Find(spool.FilamentSpoolId)!.FilamentStorePositionId);
                Assert.Empty(context.FilamentStorePositions.Where(x => x.FilamentStoreId == store.FilamentStoreId));
                Assert.Null(context.FilamentStores.Find(store.FilamentStoreId));
            }
        }

        [Fact]
        public async Task FilamentStorePositionCrud()
        {
            var store = App.Add(new FilamentStore());
            var response = await App.Http.PostAsJsonAsync("api/FilamentStorePositions", new FilamentStorePosition { FilamentStoreId = store.FilamentStoreId, Position = 1 });
            var position = await response.Content.ReadFromJsonAsync<FilamentStorePosition>();
            var url = $"api/FilamentStorePositions/{position!.FilamentStorePositionId}";
            // Changed only in the local object; the PUTs below send it.
            position.Position = 7;

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            // Appending "0" makes the url's id differ from the body's (an id of 5 becomes 50),
            // which the test expects to be refused with 400 before the matching PUT gives 204.
            Assert.Equal(HttpStatusCode.BadRequest, (await App.Http.PutAsJsonAsync(url + "0", position)).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await App.Http.PutAsJsonAsync(url, position)).StatusCode);
            Assert.Equal(7, (await App.Http.GetFromJsonAsync<FilamentStorePosition>(url))!.Position);
            Assert.Equal(HttpStatusCode.NoContent, (await App.Http.DeleteAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await App.Http.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task PrinterGroupsOfAFileGroupFocusIt()
        {
            // A group that is already focused, so the test can show that the call moves the focus
            // away from it.
            var focused = App.Add(new FileGroup { Focus = 1 });
            var fileGroup = App.Add(new FileGroup());
            var printerGroup = App.Add(new PrinterGroup());
            // The printer group has a job file in each of the two file groups; the response is
            // expected to list only the job file of the group asked for.
            App.Add(new JobFile { FileGroupId = fileGroup.FileGroupId, PrinterGroupId = printerGroup.PrinterGroupId });
            App.Add(new JobFile { FileGroupId = focused.FileGroupId, PrinterGroupId = printerGroup.PrinterGroupId });

            var groups = await App.Http.GetFromJsonAsync<List<PrinterGroup>>($"api/shared/printergroup/{fileGroup.FileGroupId}");

            using var context = new DataContext();
            Assert.Equal(fileGroup.FileGroupId, groups!.Single(x => x.PrinterGroupId == printerGroup.PrinterGroupId).JobFiles!.Single().FileGroupId);
            // Afterwards only the asked group has Focus 1, so the earlier focused group has lost
            // it.
            Assert.Equal(new[] { fileGroup.FileGroupId }, context.FileGroups.Where(x => x.Focus == 1).Select(x => x.FileGroupId));
        }

        [Fact]
        public async Task KlipperCancelReachesOnlyAStoredPrinter()
        {
            var storedPort = App.FreePort();
            var unknownPort = App.FreePort();
            var stored = new KlipperPrinter(storedPort);
            var unknown = new KlipperPrinter(unknownPort);
            var printer = App.Add(new Printer { Ip = "127.0.0.1:" + storedPort });

            Assert.Equal(HttpStatusCode.NotFound, (await App.Http.PostAsJsonAsync("api/klipper", new Printer { Ip = "127.0.0.1:" + unknownPort })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await App.Http.PostAsJsonAsync("api/klipper", new Printer { Ip = "" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await App.Http.PostAsJsonAsync("api/klipper", printer)).StatusCode);
            Assert.Equal("cancelled", stored.State);
            Assert.Equal("printing", unknown.State);
        }
    }
}
