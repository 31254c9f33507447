/*
 * Covers an event's registration screens: the paged, searchable list and the details page, the
 * summary PDF, finding a registration and assigning payments, editing a registration and its
 * services against option capacity, the XLSX export, and refusal of users who do not administer
 * the event. Each test creates its own event and registrations with TestEvent. The generated files
 * are opened with PdfPig and ClosedXML so their contents can be checked. Of builds the eventId and
 * registrationId query pair that most of these screens take.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;
using SelneRix.Models;
using UglyToad.PdfPig;
using Xunit;
using static SelneRix.Tests.EventScreenTests;
using static SelneRix.Tests.SelneRixFactory;

namespace SelneRix.Tests
{
    [Collection("SelneRix")]
    public class RegistrationScreenTests
    {
        private readonly SelneRixFactory _factory;

        public RegistrationScreenTests(SelneRixFactory factory) => _factory = factory;

        /// <summary>
        /// For example, event 7 and registration 2 give "eventId=7&amp;registrationId=2".
        /// </summary>
        private static string Of(TestEvent ev, int registrationId) => $"eventId={ev.Id}&registrationId={registrationId}";

        [Fact]
        public async Task ListWithSearchAndPagingAndDetails()
        {
            var ev = TestEvent.Create(_factory);
            // 22 registrations, with ids 1 to 22 and names using index 0 to 21. Only the first
            // takes shirts (two).
            for (int i = 0; i < 22; i++)
            {
                ev.Register(_factory, "Účastník" + i, shirts: i == 0 ? 2 : 0);
            }
            var admin = _factory.Admin();

            // With 20 rows per page, page 1 ends at index 19 and page 2 holds indices 20 and 21.
            var first = await Page(admin, "/Registration?eventId=" + ev.Id);
            Assert.Contains("<td>Účastník19</td>", first);
            Assert.DoesNotContain("<td>Účastník20</td>", first);
            Assert.Contains("Strana 1 z 2", first);
            Assert.Contains("<td>Účastník21</td>", await Page(admin, $"/Registration?eventId={ev.Id}&page=2"));

            // The search ignores case and matches substrings: "ÚČASTNÍK2" finds indices 2, 20 and
            // 21, in that order, all on one page.
            var found = await Page(admin, $"/Registration?eventId={ev.Id}&searchString=ÚČASTNÍK2");
            Assert.Equal(new[] { "Účastník2", "Účastník20", "Účastník21" }, System.Text.RegularExpressions.Regex.Matches(found, "<td>(Účastník\\d+)</td>").Select(p => p.Groups[1].Value));
            Assert.Contains("Strana 1 z 1", found);

            // A finish pass, so the details list the finish checkpoint with a time.
            _factory.Db(c => c.CheckpointPasses.Add(new CheckpointPass { EventId = ev.Id, RegistrationId = 1, CheckpointId = ev.Finish.CheckpointId, Time = new DateTime(2027, 5, 1, 14, 0, 0) }));
            var details = await Page(admin, "/Registration/Details?" + Of(ev, 1));
            Assert.Contains("<dt>Jméno</dt><dd>Účastník0 Novák</dd>", details);
            // The expected time text is in month/day/year order. Carriage returns are removed so
            // the match on line breaks and indentation works with either line-ending style.
            Assert.Contains("<td>Cíl</td>\n            <td>05/01/2027 14:00:00</td>", details.Replace("\r", ""));
            Assert.Contains("<td>Tričko - M</td>", details);
            // A total of 450 with nothing paid leaves 450 to pay.
            Assert.Contains("Celkem: 450 Kč, uhrazeno: 0 Kč, zbývá zaplatit: 450 Kč", details);
            // Without assignPayment=True in the URL, the page is expected to lack the
            // payment-assignment control.
            Assert.DoesNotContain("Přiřadit platbu", details);
        }

        [Fact]
        public async Task SummaryPdfHoldsParticipantAndTotalTime()
        {
            var ev = TestEvent.Create(_factory);
            ev.Register(_factory, "Karel");
            ev.Register(_factory, "Pavel");
            _factory.Db(c =>
            {
                // The first registration takes 6 hours from start to finish (8 to 14), the second
                // 5 hours (8 to 13). The statement lambda returns 0 only to give Db a result.
                foreach (var (registration, checkpoint, hour) in new[] { (1, ev.Start, 8), (1, ev.Finish, 14), (2, ev.Start, 8), (2, ev.Finish, 13) })
                {
                    c.CheckpointPasses.Add(new CheckpointPass { EventId = ev.Id, RegistrationId = registration, CheckpointId = checkpoint.CheckpointId, Time = new DateTime(2027, 5, 1, hour, 0, 0) });
                }
                return 0;
            });

            var response = await _factory.Admin().GetAsync("/Registration/SummaryPdf?" + Of(ev, 1));
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            using var pdf = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
            var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(p => p.Text));
            Assert.Contains("Karel Novák", text);
            // 14 − 8 = 6 hours. The second registration finished in 5 hours, so the first one
            // ranks 2nd overall.
            Assert.Contains("Celkový čas 06:00:00", text);
            Assert.Contains("Celkové pořadí 2.", text);
            Assert.Contains("Zbývá zaplatit 50 Kč", text);

            // A registration without a route must still produce its PDF.
            _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 2).RouteId = null);
            Assert.Equal(HttpStatusCode.OK, (await _factory.Admin().GetAsync("/Registration/SummaryPdf?" + Of(ev, 2))).StatusCode);
        }

        [Fact]
        public async Task FindAndAssignPayment()
        {
            var ev = TestEvent.Create(_factory);
            ev.Register(_factory, "Adam");
            var admin = _factory.Admin();

            // An unknown registration id renders the find form again with a not-found message.
            var unknown = await PostForm(admin, "/Registration/Find", "/Registration/Find", ("EventId", ev.Id.ToString()), ("RegistrationId", "99"));
            Assert.Contains("Přihláška nebyla nalezena.", WebUtility.HtmlDecode(await unknown.Content.ReadAsStringAsync()));
            var found = await PostForm(admin, "/Registration/Find", "/Registration/Find", ("EventId", ev.Id.ToString()), ("RegistrationId", "1"));
            var details = found.Headers.Location.OriginalString;
            // A found registration redirects to its details with assignPayment=True.
            Assert.Equal($"/Registration/Details?{Of(ev, 1)}&assignPayment=True", details);

            // An amount of 0 is refused, and the redirected page shows the message that the amount
            // must be greater than zero.
            var zero = await PostForm(admin, details, "/Registration/AssignPayment", ("eventId", ev.Id.ToString()), ("registrationId", "1"), ("amount", "0"));
            Assert.Contains("Částka musí být větší než nula.", await Page(admin, zero.Headers.Location.OriginalString));
            // Payments add up: 30.5 + 10 = 40.5 is stored as AmountPaid.
            var paid = await PostForm(admin, details, "/Registration/AssignPayment", ("eventId", ev.Id.ToString()), ("registrationId", "1"), ("amount", "30.5"));
            Assert.Contains("Platba byla přiřazena.", await Page(admin, paid.Headers.Location.OriginalString));
            await PostForm(admin, details, "/Registration/AssignPayment", ("eventId", ev.Id.ToString()), ("registrationId", "1"), ("amount", "10"));
            Assert.Equal(40.5m, _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id).AmountPaid));

            // A payment for a registration that does not exist redirects to Find with
            // notFound=True.
            var missing = await PostForm(admin, details, "/Registration/AssignPayment", ("eventId", ev.Id.ToString()), ("registrationId", "99"), ("amount", "10"));
            Assert.Equal("/Registration/Find?notFound=True", missing.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task EditRegistrationAndRefuseDuplicateEmail()
        {
            var ev = TestEvent.Create(_factory);
            ev.Register(_factory, "Adam");
            ev.Register(_factory, "Bára");
            var admin = _factory.Admin();
            var edit = "/Registration/Edit?" + Of(ev, 2);
            (string, string)[] Fields(string email, string route = "") => new[] { ("EventId", ev.Id.ToString()), ("RegistrationId", "2"), ("RegistrationDate", "2027-01-02T00:00"),
                ("Name", "Barbora"), ("Surname", "Malá"), ("Email", email), ("Phone", "606 111 222"), ("SelectedRouteId", route) };
            int? Route() => _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 2).RouteId);

            // A registration without a route has "-" chosen, then only the event's routes are offered.
            _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 2).RouteId = null);
            // Extracts the options of the route select from the edit page. Singleline lets .*? run
            // across line breaks.
            var routes = Regex.Match(await Page(admin, edit), "<select[^>]*name=\"SelectedRouteId\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
            // The only values are the empty "-" option and the event's single route, so no other
            // event's route is offered.
            Assert.Equal(new[] { "", ev.Route.RouteId.ToString() }, Regex.Matches(routes, "value=\"(\\d*)\"").Select(p => p.Groups[1].Value));
            Assert.DoesNotContain("selected", routes);

            // The first registration's email is refused as a duplicate within the event, and the
            // form is rendered again.
            var refused = await PostForm(admin, edit, edit, Fields("adam@example.com"));
            Assert.Contains("Někdo se stejným emailem už je na událost přihlášený", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));

            var saved = await PostForm(admin, edit, edit, Fields("barbora@example.com"));
            Assert.Contains("Změny byly uloženy.", await Page(admin, saved.Headers.Location.OriginalString));
            var registration = _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 2));
            // The phone's spaces are stripped, and the route stays null because the field was
            // empty.
            Assert.Equal(("Barbora", "Malá", "barbora@example.com", "606111222", (int?)null), (registration.Name, registration.Surname, registration.Email, registration.Phone, registration.RouteId));

            // A chosen route is kept, and "-" clears it again.
            await PostForm(admin, edit, edit, Fields("barbora@example.com", ev.Route.RouteId.ToString()));
            Assert.Equal(ev.Route.RouteId, Route());
            await PostForm(admin, edit, edit, Fields("barbora@example.com"));
            Assert.Null(Route());
        }

        [Fact]
        public async Task AddEditAndDeleteServices()
        {
            var ev = TestEvent.Create(_factory);
            ev.Register(_factory, "Adam", shirts: 1);
            ev.Register(_factory, "Bára");
            // A service with one option, added in the database and offered for adding on the
            // registration's edit page.
            var parking = _factory.Db(c =>
            {
                var service = new Service { EventId = ev.Id, Name = "Parkování" };
                service.ServiceOptions.Add(new ServiceOption { Name = "Auto", Price = 20 });
                return c.Services.Add(service).Entity;
            });
            var admin = _factory.Admin();
            var edit = "/Registration/Edit?" + Of(ev, 2);
            int Count(int serviceId) => _factory.Db(c => c.SelectedServices.Where(p => p.EventId == ev.Id && p.RegistrationId == 2 && p.ServiceId == serviceId).Select(p => p.Count).SingleOrDefault());

            var page = await Page(admin, edit);
            Assert.Contains($"<option value=\"{parking.ServiceId}\">Parkování</option>", page);
            Assert.DoesNotContain("name=\"serviceId\" value=\"" + ev.Entry.ServiceId + "\"", page);

            // A GET of AddService for the single-option service adds it at once with count 1, then
            // redirects.
            var added = await admin.GetAsync($"/Registration/AddService?{Of(ev, 2)}&serviceId={parking.ServiceId}");
            Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
            Assert.Equal(1, Count(parking.ServiceId));

            // A service that is not countable and has several options: the form, as rendered, posts a count of 1.
            var storage = _factory.Db(c =>
            {
                var service = new Service { EventId = ev.Id, Name = "Úschovna" };
                service.ServiceOptions.Add(new ServiceOption { Name = "Kolo", Price = 30 });
                service.ServiceOptions.Add(new ServiceOption { Name = "Zavazadlo", Price = 10 });
                return c.Services.Add(service).Entity;
            });
            // Loads the rendered form, copies each hidden input whose name is a single word, adds
            // the chosen SelectedOptionId and posts the result to action. The post therefore holds
            // only the fields the page itself carries in hidden inputs.
            async Task PostRendered(string form, string action, string option)
            {
                var fields = Regex.Matches(await admin.GetStringAsync(form), "<input type=\"hidden\"[^>]* name=\"(\\w+)\" value=\"([^\"]*)\"")
                    .Select(p => (p.Groups[1].Value, p.Groups[2].Value));
                await PostForm(admin, form, action, fields.Append(("SelectedOptionId", storage.ServiceOptions.Single(p => p.Name == option).ServiceOptionId.ToString())).ToArray());
            }
            int StorageOption() => _factory.Db(c => c.SelectedServices.Single(p => p.EventId == ev.Id && p.RegistrationId == 2 && p.ServiceId == storage.ServiceId).ServiceOptionId);
            // Adding with one option and then editing to the other keeps the count at 1 and
            // switches the stored option.
            await PostRendered($"/Registration/AddService?{Of(ev, 2)}&serviceId={storage.ServiceId}", "/Registration/AddService", "Kolo");
            Assert.Equal(1, Count(storage.ServiceId));
            await PostRendered($"/Registration/EditService?{Of(ev, 2)}&serviceId={storage.ServiceId}", "/Registration/EditService", "Zavazadlo");
            Assert.Equal((1, storage.ServiceOptions.Single(p => p.Name == "Zavazadlo").ServiceOptionId), (Count(storage.ServiceId), StorageOption()));

            var addShirt = $"/Registration/AddService?{Of(ev, 2)}&serviceId={ev.Shirt.ServiceId}";
            (string, string)[] Shirt(ServiceOption option, int count) => new[] { ("EventId", ev.Id.ToString()), ("RegistrationId", "2"), ("ServiceId", ev.Shirt.ServiceId.ToString()),
                ("Countable", "true"), ("SelectedOptionId", option.ServiceOptionId.ToString()), ("Count", count.ToString()) };
            // The first registration already holds one M shirt, and two more exceed the remaining
            // capacity. The form is rendered again with the message and nothing is stored.
            var full = await PostForm(admin, addShirt, "/Registration/AddService", Shirt(ev.ShirtM, 2));
            Assert.Contains("Nedostatečná zbývající kapacita.", WebUtility.HtmlDecode(await full.Content.ReadAsStringAsync()));
            Assert.Equal(0, Count(ev.Shirt.ServiceId));
            // A single M shirt still fits and is stored with count 1.
            await PostForm(admin, addShirt, "/Registration/AddService", Shirt(ev.ShirtM, 1));
            Assert.Equal(1, Count(ev.Shirt.ServiceId));

            var editShirt = $"/Registration/EditService?{Of(ev, 2)}&serviceId={ev.Shirt.ServiceId}";
            // Raising the count to two M shirts is refused on edit as well.
            Assert.Contains("Nedostatečná zbývající kapacita.", WebUtility.HtmlDecode(await (await PostForm(admin, editShirt, "/Registration/EditService", Shirt(ev.ShirtM, 2))).Content.ReadAsStringAsync()));
            // Switching to three L shirts succeeds. The edit page then lists service, option and
            // count in one row.
            await PostForm(admin, editShirt, "/Registration/EditService", Shirt(ev.ShirtL, 3));
            Assert.Equal(3, Count(ev.Shirt.ServiceId));
            Assert.Contains("<td>Tričko</td>\n            <td>L</td>\n            <td>3</td>", (await Page(admin, edit)).Replace("\r", ""));

            // Deleting removes the selection, so Count reads 0 through SingleOrDefault's default.
            await PostForm(admin, edit, "/Registration/DeleteService", ("eventId", ev.Id.ToString()), ("registrationId", "2"), ("serviceId", ev.Shirt.ServiceId.ToString()));
            Assert.Equal(0, Count(ev.Shirt.ServiceId));
        }

        [Fact]
        public async Task XlsxExportHasRowPerRegistration()
        {
            var ev = TestEvent.Create(_factory, "Export");
            ev.Register(_factory, "Adam");
            ev.Register(_factory, "Bára");

            var response = await _factory.Admin().GetAsync("/Events/RegistrationXlsx/" + ev.Id);
            using var workbook = new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
            var rows = workbook.Worksheet(1).RowsUsed().ToList();
            // A header row plus one row per registration gives 3. Column 2 holds the name and
            // column 11 the route name.
            Assert.Equal(3, rows.Count);
            Assert.Equal("Bára", rows[2].Cell(2).GetString());
            Assert.Equal("Trasa 25", rows[2].Cell(11).GetString());
        }

        [Fact]
        public async Task UserWhoDoesNotAdministrateTheEventIsRefused()
        {
            var ev = TestEvent.Create(_factory, "Cizí", OtherUserId);
            var mine = TestEvent.Create(_factory, "Moje", UserId);
            ev.Register(_factory, "Adam", shirts: 1);
            mine.Register(_factory, "Eva");
            var web = _factory.Browser(UserId, "web");

            // Each screen for the other event's registration answers 403 to UserId.
            foreach (var url in new[] { "/Registration?eventId=" + ev.Id, "/Registration/Details?" + Of(ev, 1), "/Registration/SummaryPdf?" + Of(ev, 1), "/Registration/Edit?" + Of(ev, 1) })
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await web.GetAsync(url)).StatusCode);
            }
            // Find for the other event answers with the form and an access message, not 403.
            var denied = await PostForm(web, "/Registration/Find", "/Registration/Find", ("EventId", ev.Id.ToString()), ("RegistrationId", "1"));
            Assert.Contains("K této akci nemáte přístup.", WebUtility.HtmlDecode(await denied.Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.Forbidden, (await PostForm(web, "/Registration/Find", "/Registration/AssignPayment", ("eventId", ev.Id.ToString()), ("registrationId", "1"), ("amount", "10"))).StatusCode);

            // Services of the other event's registration, and an edit whose form names the user's own event.
            (string, string)[] Shirt(int eventId, int registrationId, int count) => new[] { ("EventId", eventId.ToString()), ("RegistrationId", registrationId.ToString()),
                ("ServiceId", ev.Shirt.ServiceId.ToString()), ("Countable", "true"), ("SelectedOptionId", ev.ShirtL.ServiceOptionId.ToString()), ("Count", count.ToString()) };
            // The first registration's shirt selection is removed before AddService is tried for
            // it, and the attempt must still be refused with 403.
            _factory.Db(c => c.SelectedServices.Remove(c.SelectedServices.Single(p => p.EventId == ev.Id && p.ServiceId == ev.Shirt.ServiceId)));
            Assert.Equal(HttpStatusCode.Forbidden, (await PostForm(web, "/Registration/Find", "/Registration/AddService", Shirt(ev.Id, 1, 3))).StatusCode);
            // A second registration with one shirt gives EditService something to edit, and the
            // edit is refused.
            ev.Register(_factory, "Bára", shirts: 1);
            Assert.Equal(HttpStatusCode.Forbidden, (await PostForm(web, "/Registration/Find", "/Registration/EditService", Shirt(ev.Id, 2, 3))).StatusCode);
            // In the user's own event, registration 2 does not exist, so the post redirects with
            // notFound=True instead of answering 403.
            var foreignService = await PostForm(web, "/Registration/Find", "/Registration/EditService", Shirt(mine.Id, 2, 9));
            Assert.EndsWith("notFound=True", foreignService.Headers.Location.OriginalString);
            // The query names the other event while the model fields name the user's event, and
            // the answer is 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostForm(web, "/Registration/Find", "/Registration/Edit?" + Of(ev, 1), ("model.EventId", mine.Id.ToString()),
                ("model.RegistrationId", "1"), ("model.Name", "Jiný"), ("model.Surname", "Novák"), ("model.RegistrationDate", "2027-01-01T00:00"))).StatusCode);
            // The refused requests left the other event unchanged: registration 1 keeps its name
            // and single service, and registration 2 keeps one M shirt. AsEnumerable moves the
            // value-tuple projection to the client.
            Assert.Equal(("Adam", 1), _factory.Db(c => (c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 1).Name,
                c.SelectedServices.Count(p => p.EventId == ev.Id && p.RegistrationId == 1))));
            Assert.Equal((ev.ShirtM.ServiceOptionId, 1), _factory.Db(c => c.SelectedServices.Where(p => p.EventId == ev.Id && p.RegistrationId == 2 && p.ServiceId == ev.Shirt.ServiceId).AsEnumerable().Select(p => (p.ServiceOptionId, p.Count)).Single()));
        }
    }
}
