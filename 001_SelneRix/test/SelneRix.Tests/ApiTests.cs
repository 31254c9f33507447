/*
 * Tests the JSON API under the versioned prefix using HTTP clients from the shared
 * SelneRixFactory. Each test creates its own event with TestEvent and asserts against it. Call
 * sends a request and parses the body only when it looks like JSON, so replies that carry only a
 * status give a default element. Form builds the registration body that the register and update
 * endpoints take: an entry service and a shirt service. The tests cover event details and listing,
 * refusal of callers without access, creating, reading and updating registrations and their
 * conflicts, check-in with its summary, and checkpoint passes both singly and in batches. The
 * class is in the SelneRix xUnit collection, so its tests share one factory instance and do not
 * run in parallel with the other classes of that collection.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static SelneRix.Tests.SelneRixFactory;

namespace SelneRix.Tests
{
    [Collection("SelneRix")]
    public class ApiTests
    {
        /// <summary>
        /// Call puts this in front of every url. Relative urls passed to Get and Call must not
        /// start with a slash, or the path gets a double slash.
        /// </summary>
        private const string Api = "/API/v1.0/";
        private readonly SelneRixFactory _factory;

        /// <summary>
        /// xUnit injects the collection's shared factory instance here.
        /// </summary>
        public ApiTests(SelneRixFactory factory) => _factory = factory;

        /// <summary>
        /// Sends the request to Api + url. It adds a UTF-8 JSON body only when json is not null,
        /// and returns the status code together with the parsed root element.
        /// </summary>
        private static async Task<(HttpStatusCode, JsonElement)> Call(HttpClient client, HttpMethod method, string url, string json = null)
        {
            var request = new HttpRequestMessage(method, Api + url);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // Only a body that starts with '{' or '[' is parsed. An empty or non-JSON body gives
            // default(JsonElement), whose ValueKind is Undefined, so a test may read Item2 only
            // where the endpoint answers with JSON.
            return (response.StatusCode, body.Length > 0 && (body[0] == '{' || body[0] == '[') ? JsonDocument.Parse(body).RootElement : default);
        }

        private static Task<(HttpStatusCode, JsonElement)> Get(HttpClient client, string url) => Call(client, HttpMethod.Get, url);

        /// <summary>
        /// Builds the registration JSON from the given name, email, optional route and
        /// identification, plus a fixed surname, phone (with spaces) and date. It sends two
        /// services: the entry option with count 1 and the shirt's M option with count shirts. The
        /// anonymous type's property names are written as they stand, so they are camelCase, and a
        /// null routeId or identification is written as JSON null.
        /// </summary>
        private static string Form(TestEvent ev, string name, string email, int? routeId, int shirts = 0, string identification = null) =>
            JsonSerializer.Serialize(new
            {
                name, surname = "Svobodová", email, identificationNumber = identification, phone = "777 123 456", selectedRouteId = routeId,
                registrationDate = "2027-01-05T10:00:00",
                services = new object[]
                {
                    new { serviceId = ev.Entry.ServiceId, selectedOptionId = ev.EntryOption.ServiceOptionId, selectedCount = 1 },
                    new { serviceId = ev.Shirt.ServiceId, selectedOptionId = ev.ShirtM.ServiceOptionId, selectedCount = shirts }
                }
            });

        [Fact]
        public async Task EventDetailsAndList()
        {
            // OtherUserId is passed when the event is created. The test then expects that user's
            // web client to read the event while UserId's web client gets 403.
            var ev = TestEvent.Create(_factory, "Jarní pochod API", OtherUserId);
            var admin = _factory.Admin();

            var (status, details) = await Get(admin, "Event/" + ev.Id);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Jarní pochod API", details.GetProperty("name").GetString());
            // The event type is serialized as a number, not as an enum name.
            Assert.Equal(0, details.GetProperty("type").GetInt32());
            Assert.Equal(HttpStatusCode.NotFound, (await Get(admin, "Event/999999")).Item1);
            Assert.Equal(HttpStatusCode.Forbidden, (await Get(_factory.Browser(UserId, "web"), "Event/" + ev.Id)).Item1);
            Assert.Equal(HttpStatusCode.OK, (await Get(_factory.Browser(OtherUserId, "web"), "Event/" + ev.Id)).Item1);

            // The search string is in upper case while the event name is not, so the list search
            // must ignore case, including for the accented letter. With count=1 and page=1,
            // exactly one matching event comes back.
            var (_, list) = await Get(admin, "Event/List?count=1&page=1&searchString=JARNÍ POCHOD");
            Assert.Equal(ev.Id, list.EnumerateArray().Single().GetProperty("eventId").GetInt32());
            // UserId does not administer this event, so even with a page of 100 its own list must
            // leave the event out.
            var (_, mine) = await Get(_factory.Browser(UserId, "web"), "Event/List?count=100");
            Assert.DoesNotContain(mine.EnumerateArray(), p => p.GetProperty("eventId").GetInt32() == ev.Id);
            // A count or page below 1 is rejected with 400 rather than giving an empty list.
            Assert.Equal(HttpStatusCode.BadRequest, (await Get(admin, "Event/List?count=0")).Item1);
            Assert.Equal(HttpStatusCode.BadRequest, (await Get(admin, "Event/List?page=0")).Item1);
        }

        [Fact]
        public async Task EventEndpointsRefuseCallersWithoutAccess()
        {
            var ev = TestEvent.Create(_factory);
            // Both a browser with no user and UserId's web client must get 403 from every
            // event-scoped GET and from posting a registration.
            foreach (var client in new[] { _factory.Browser(), _factory.Browser(UserId, "web") })
            {
                // In each template, {0} is replaced with the event id before the call.
                foreach (var url in new[] { "Event/{0}", "Registration/{0}/Form", "CheckIn/{0}/list", "CheckIn/{0}/services", "CheckIn/{0}/routes", "Checkpoint/list/{0}", "Checkpoint/pass/list/{0}" })
                {
                    Assert.Equal(HttpStatusCode.Forbidden, (await Get(client, string.Format(url, ev.Id))).Item1);
                }
                Assert.Equal(HttpStatusCode.Forbidden, (await Call(client, HttpMethod.Post, "Registration/" + ev.Id, Form(ev, "Jan", "jan@example.com", ev.Route.RouteId))).Item1);
            }
        }

        [Fact]
        public async Task RegistrationFormRegisterGetAndUpdate()
        {
            var ev = TestEvent.Create(_factory);
            // One earlier registration that took one M shirt. It sets up both the
            // remaining-capacity check and the expected id of the next registration.
            ev.Register(_factory, "Adam", shirts: 1);
            var admin = _factory.Admin();

            var (_, form) = await Get(admin, $"Registration/{ev.Id}/Form");
            Assert.Equal(ev.Route.RouteId, form.GetProperty("availableRoutes")[0].GetProperty("routeId").GetInt32());
            var shirt = form.GetProperty("services").EnumerateArray().Single(p => p.GetProperty("serviceId").GetInt32() == ev.Shirt.ServiceId);
            // After one M shirt is taken, the form reports a remaining capacity of 1 for that
            // option.
            Assert.Equal(1, shirt.GetProperty("availableOptions").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "M").GetProperty("remainingCapacity").GetInt32());

            var (status, created) = await Call(admin, HttpMethod.Post, $"Registration/{ev.Id}", Form(ev, "Jana", "jana@example.com", ev.Route.RouteId, 1, "123"));
            Assert.Equal(HttpStatusCode.OK, status);
            var registrationId = created.GetProperty("registrationId").GetInt32();
            // The test expects registration ids to be numbered within the event, so the second
            // registration of a fresh event gets 2.
            Assert.Equal(2, registrationId);

            var (_, stored) = await Get(admin, $"Registration/{ev.Id}/{registrationId}");
            // The phone was posted with spaces and is expected to be stored with them removed.
            Assert.Equal("777123456", stored.GetProperty("phone").GetString());
            Assert.Equal(ev.ShirtM.ServiceOptionId, stored.GetProperty("services").EnumerateArray().Single(p => p.GetProperty("serviceId").GetInt32() == ev.Shirt.ServiceId).GetProperty("selectedOptionId").GetInt32());

            // The route is optional.
            var update = Form(ev, "Jana", "jana.nova@example.com", null, 0, "123");
            Assert.Equal(HttpStatusCode.OK, (await Call(admin, HttpMethod.Put, $"Registration/{ev.Id}/{registrationId}", update)).Item1);
            // Reads the row straight from the database to check what the PUT stored, projecting
            // the email, the route and the number of selected services.
            var saved = _factory.Db(c => c.Registrations.Where(p => p.EventId == ev.Id && p.RegistrationId == registrationId).Select(p => new { p.Email, p.RouteId, Services = p.SelectedServices.Count }).Single());
            Assert.Equal(("jana.nova@example.com", (int?)null), (saved.Email, saved.RouteId));
            // The update sent a shirt count of 0. Only one selected service is left, so the
            // zero-count shirt is not stored.
            Assert.Equal(1, saved.Services);
            Assert.Equal(HttpStatusCode.NotFound, (await Get(admin, $"Registration/{ev.Id}/999")).Item1);
        }

        [Fact]
        public async Task RegisterRefusesBadForms()
        {
            var ev = TestEvent.Create(_factory);
            var other = TestEvent.Create(_factory, "Jiná akce");
            // The existing registration holds two M shirts, an email and an identification. Each
            // refused post below collides with one of these or is malformed.
            ev.Register(_factory, "Adam", shirts: 2);
            var admin = _factory.Admin();
            async Task<HttpStatusCode> Register(string json) => (await Call(admin, HttpMethod.Post, $"Registration/{ev.Id}", json)).Item1;

            // The same email as the existing registration in this event gives 409.
            Assert.Equal(HttpStatusCode.Conflict, await Register(Form(ev, "Jan", "adam@example.com", ev.Route.RouteId)));
            // The identification the test expects the existing registration to hold gives 409 when
            // used again.
            Assert.Equal(HttpStatusCode.Conflict, await Register(Form(ev, "Jan", "jan@example.com", ev.Route.RouteId, 0, "ID-Adam")));
            // A route that belongs to a different event gives 409.
            Assert.Equal(HttpStatusCode.Conflict, await Register(Form(ev, "Jan", "jan@example.com", other.Route.RouteId)));
            // One M shirt is requested when the existing registration already took two. Earlier,
            // one taken left one remaining, so none is left now and the request gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, await Register(Form(ev, "Jan", "jan@example.com", ev.Route.RouteId, 1)));
            // Form's shirt count is 0 by default, so the only "selectedCount":1 in the JSON
            // belongs to the entry service. Replace therefore sets just the entry count to 0,
            // which gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, await Register(Form(ev, "Jan", "jan@example.com", ev.Route.RouteId).Replace("\"selectedCount\":1", "\"selectedCount\":0")));
            // A null name gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, await Register(Form(ev, null, "jan@example.com", ev.Route.RouteId)));
            // None of the refused posts may have stored anything: only the first registration
            // remains.
            Assert.Equal(1, _factory.Db(c => c.Registrations.Count(p => p.EventId == ev.Id)));
        }

        [Fact]
        public async Task CheckInListsChecksInAndSummarises()
        {
            var ev = TestEvent.Create(_factory);
            var adam = ev.Register(_factory, "Adam", shirts: 2);
            ev.Register(_factory, "Bára");
            var admin = _factory.Admin();

            // Local helper that GETs the check-in list with the given query and returns the
            // registration ids in response order.
            async Task<int[]> List(string query) => (await Get(admin, $"CheckIn/{ev.Id}/list?{query}")).Item2.EnumerateArray().Select(p => p.GetProperty("registrationId").GetInt32()).ToArray();
            // The ids are sorted first, because the endpoint's own order is not part of what is
            // asserted.
            Assert.Equal(new[] { 1, 2 }, (await List("")).OrderBy(p => p));
            // The filters match substrings and ignore case: "ad" hits the first name, "BÁ" the
            // second email and "id-a" the first identification.
            Assert.Equal(new[] { 1 }, await List("name=ad"));
            Assert.Equal(new[] { 2 }, await List("email=BÁ"));
            Assert.Equal(new[] { 1 }, await List("identificationNumber=id-a"));
            // %20 is a space, so the phone filter holds one. Only the second registration is
            // expected to match it.
            Assert.Equal(new[] { 2 }, await List("phone=0%202"));
            // The from filter works on the registration date, and only the second registration is
            // expected to fall on or after it.
            Assert.Equal(new[] { 2 }, await List("from=2027-01-02"));
            Assert.Empty(await List("surname=x"));

            Assert.Equal(3, (await Get(admin, $"CheckIn/{ev.Id}/services")).Item2.GetArrayLength());
            Assert.Equal("Trasa 25", (await Get(admin, $"CheckIn/{ev.Id}/routes")).Item2[0].GetProperty("name").GetString());

            // Check-in body: the check-in time and the money paid at the desk.
            var checkIn = "{\"time\":\"2027-05-01T07:30:00\",\"moneyPaid\":450}";
            Assert.Equal(HttpStatusCode.OK, (await Call(admin, HttpMethod.Post, $"CheckIn/{ev.Id}/1", checkIn)).Item1);
            // Checking in the same registration a second time gives 409.
            Assert.Equal(HttpStatusCode.Conflict, (await Call(admin, HttpMethod.Post, $"CheckIn/{ev.Id}/1", checkIn)).Item1);

            // Adds a pass at the start checkpoint directly in the database, so the summary holds
            // one checkpoint with a time and one without.
            _factory.Db(c => c.CheckpointPasses.Add(new Models.CheckpointPass { EventId = ev.Id, RegistrationId = 1, CheckpointId = ev.Start.CheckpointId, Time = new System.DateTime(2027, 5, 1, 8, 0, 0) }));
            var (_, summary) = await Get(admin, $"CheckIn/Summary/{ev.Id}/1");
            // The money paid at check-in covers the whole price, so 450 total − 450 paid = 0 still
            // to pay.
            Assert.Equal(450m, summary.GetProperty("totalPrice").GetDecimal());
            Assert.Equal(450m, summary.GetProperty("amountPaid").GetDecimal());
            Assert.Equal(0m, summary.GetProperty("amountToPay").GetDecimal());
            Assert.Equal("2027-05-01T07:30:00", summary.GetProperty("checkInDate").GetString());
            Assert.Equal("2027-05-01T08:00:00", summary.GetProperty("checkpoints")[0].GetProperty("time").GetString());
            // The second checkpoint has no pass, so its time is JSON null instead of being left
            // out.
            Assert.Equal(JsonValueKind.Null, summary.GetProperty("checkpoints")[1].GetProperty("time").ValueKind);

            // Clears the second registration's route. Its summary must still answer 200, with a
            // null route.
            _factory.Db(c => c.Registrations.Single(p => p.EventId == ev.Id && p.RegistrationId == 2).RouteId = null);
            var (status, withoutRoute) = await Get(admin, $"CheckIn/Summary/{ev.Id}/2");
            Assert.Equal((HttpStatusCode.OK, JsonValueKind.Null), (status, withoutRoute.GetProperty("route").ValueKind));
        }

        [Fact]
        public async Task CheckpointListPassesAndPassList()
        {
            var ev = TestEvent.Create(_factory);
            ev.Register(_factory, "Adam");
            ev.Register(_factory, "Bára");
            var admin = _factory.Admin();
            // Local helper that builds a pass body with a fixed time. In the calls below, idType 0
            // goes with a registration id and idType 1 with an identification number.
            string Pass(int checkpointId, int idType, string identification) =>
                JsonSerializer.Serialize(new { checkpointId, time = "2027-05-01T09:00:00", idType, identification });

            // The event is expected to have two checkpoints.
            Assert.Equal(2, (await Get(admin, $"Checkpoint/list/{ev.Id}")).Item2.GetArrayLength());
            Assert.Equal(HttpStatusCode.OK, (await Call(admin, HttpMethod.Post, "Checkpoint/pass", Pass(ev.Start.CheckpointId, 0, "1"))).Item1);
            Assert.Equal(HttpStatusCode.OK, (await Call(admin, HttpMethod.Post, "Checkpoint/pass", Pass(ev.Start.CheckpointId, 1, "ID-Bára"))).Item1);
            // The same registration passing the same checkpoint again gives 409.
            Assert.Equal(HttpStatusCode.Conflict, (await Call(admin, HttpMethod.Post, "Checkpoint/pass", Pass(ev.Start.CheckpointId, 0, "1"))).Item1);
            // An unknown registration id gives 400, while an unknown checkpoint (next call) gives
            // 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(admin, HttpMethod.Post, "Checkpoint/pass", Pass(ev.Start.CheckpointId, 0, "99"))).Item1);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(admin, HttpMethod.Post, "Checkpoint/pass", Pass(999999, 0, "1"))).Item1);
            // UserId's web client gets 403 for a checkpoint of an event it does not administer.
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(_factory.Browser(UserId, "web"), HttpMethod.Post, "Checkpoint/pass", Pass(ev.Finish.CheckpointId, 0, "1"))).Item1);

            // A batch of three: the first finish pass is stored, the second repeats it and the
            // third names an unknown checkpoint.
            var batch = $"[{Pass(ev.Finish.CheckpointId, 0, "1")},{Pass(ev.Finish.CheckpointId, 0, "1")},{Pass(999999, 0, "2")}]";
            var (status, failed) = await Call(admin, HttpMethod.Post, "Checkpoint/pass/batch", batch);
            Assert.Equal(HttpStatusCode.OK, status);
            // The batch still answers 200. It lists only the failed items with their error codes,
            // in input order: 409 for the duplicate, then 404.
            Assert.Equal(new[] { 409, 404 }, failed.EnumerateArray().Select(p => p.GetProperty("errorCode").GetInt32()));

            // Three passes in total: two at the start and one at the finish. The query filters
            // below narrow the list by checkpoint and by registration.
            Assert.Equal(3, (await Get(admin, $"Checkpoint/pass/list/{ev.Id}")).Item2.GetArrayLength());
            Assert.Equal(2, (await Get(admin, $"Checkpoint/pass/list/{ev.Id}?checkpointId={ev.Start.CheckpointId}")).Item2.GetArrayLength());
            var (_, passes) = await Get(admin, $"Checkpoint/pass/list/{ev.Id}?registrationId=1&checkpointId={ev.Finish.CheckpointId}");
            Assert.Equal("2027-05-01T09:00:00", passes.EnumerateArray().Single().GetProperty("time").GetString());
        }
    }
}
