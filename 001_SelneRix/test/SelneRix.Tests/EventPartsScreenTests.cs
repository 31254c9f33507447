/*
 * Drives the server-rendered screens for an event's checkpoints, routes and services, and checks
 * the results both in the returned HTML and directly in the database through _factory.Db. Each
 * test creates its own event with TestEvent. Page, the HTML-decoded GET, comes from
 * EventScreenTests. PostForm is called with a form page URL, an action URL and field pairs, and
 * the tests read the response status, Location header or body. The last test checks that a web
 * user who administers one event cannot change another event's options, service, checkpoints or
 * route by putting that event's ids into the forms of its own event.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static SelneRix.Tests.EventScreenTests;
using static SelneRix.Tests.SelneRixFactory;

namespace SelneRix.Tests
{
    /// <summary>The checkpoint, route and service screens of an event.</summary>
    [Collection("SelneRix")]
    public class EventPartsScreenTests
    {
        private readonly SelneRixFactory _factory;

        public EventPartsScreenTests(SelneRixFactory factory) => _factory = factory;

        [Fact]
        public async Task CheckpointsListCreateEditDelete()
        {
            var ev = TestEvent.Create(_factory);
            var web = _factory.Browser(UserId, "web");
            // Makes UserId an administrator of the event, so its web client may manage the event's
            // checkpoints.
            _factory.Db(c => c.EventAdministrators.Add(new Models.EventAdministrator { EventId = ev.Id, UserId = UserId }));
            var create = "/Checkpoint/Create?eventId=" + ev.Id;

            // Latitude 91 is out of range. Instead of redirecting, the form is rendered again with
            // the maximum-latitude message.
            var refused = await PostForm(web, create, create, ("EventId", ev.Id.ToString()), ("Name", "Rozhledna"), ("Latitude", "91"));
            Assert.Contains("Maximální hodnota zeměpisné šířky je 90", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));

            // A valid create redirects to the event's checkpoint list.
            var created = await PostForm(web, create, create, ("EventId", ev.Id.ToString()), ("Name", "Rozhledna"), ("Latitude", "49.5"), ("Longitude", "16.25"));
            Assert.Equal("/Checkpoint?eventId=" + ev.Id, created.Headers.Location.OriginalString);
            var id = _factory.Db(c => c.Checkpoints.Single(p => p.EventId == ev.Id && p.Name == "Rozhledna").CheckpointId);
            Assert.Contains("<td>Rozhledna</td>", await Page(web, "/Checkpoint?eventId=" + ev.Id));

            var edit = "/Checkpoint/Edit?checkpointId=" + id;
            // The edit leaves out Longitude, and the stored checkpoint then has a null longitude.
            // A missing field clears the value rather than keeping the old one.
            await PostForm(web, edit, edit, ("CheckpointId", id.ToString()), ("EventId", ev.Id.ToString()), ("Name", "Vyhlídka"), ("Latitude", "-10"));
            var checkpoint = _factory.Db(c => c.Checkpoints.Single(p => p.CheckpointId == id));
            Assert.Equal(("Vyhlídka", -10.0, (double?)null), (checkpoint.Name, checkpoint.Latitude.Value, checkpoint.Longitude));

            // Delete is posted with lower-case id and eventId fields.
            await PostForm(web, "/Checkpoint?eventId=" + ev.Id, "/Checkpoint/Delete", ("id", id.ToString()), ("eventId", ev.Id.ToString()));
            Assert.DoesNotContain("Vyhlídka", await Page(web, "/Checkpoint?eventId=" + ev.Id));
        }

        [Fact]
        public async Task RoutesListCreateEditDetailsDelete()
        {
            var ev = TestEvent.Create(_factory);
            var admin = _factory.Admin();
            var create = "/Route/Create?eventId=" + ev.Id;

            // The create is posted to the action without a query string, so the event id travels
            // only as a form field. Success redirects to the new route's edit page.
            var created = await PostForm(admin, create, "/Route/Create", ("EventId", ev.Id.ToString()), ("Name", "Trasa 50"), ("Length", "50"));
            var id = _factory.Db(c => c.Routes.Single(p => p.EventId == ev.Id && p.Name == "Trasa 50").RouteId);
            Assert.Equal("/Route/Edit?routeId=" + id, created.Headers.Location.OriginalString);
            Assert.Contains($"<a href=\"/Route/Details?routeId={id}\">Trasa 50</a>", await Page(admin, "/Route?eventId=" + ev.Id));

            var edit = "/Route/Edit?routeId=" + id;
            var saved = await PostForm(admin, edit, edit, ("RouteId", id.ToString()), ("Name", "Trasa 42"), ("Length", "42"), ("Description", "Maraton"));
            // A saved edit redirects back to the edit page with saved=True appended.
            Assert.Equal(edit + "&saved=True", saved.Headers.Location.OriginalString);
            var details = await Page(admin, "/Route/Details?routeId=" + id);
            Assert.Contains("<dd>Trasa 42</dd>", details);
            Assert.Contains("<dd>Maraton</dd>", details);

            // Delete takes the route id from the query string and posts no fields.
            await PostForm(admin, "/Route?eventId=" + ev.Id, "/Route/Delete?routeId=" + id);
            Assert.False(_factory.Db(c => c.Routes.Any(p => p.RouteId == id)));
        }

        [Fact]
        public async Task RouteCheckpointsAddMoveAndDelete()
        {
            var ev = TestEvent.Create(_factory);
            // A third checkpoint of the event that is not yet on the route.
            var third = _factory.Db(c => c.Checkpoints.Add(new Models.Checkpoint { EventId = ev.Id, Name = "Občerstvení" }).Entity);
            var admin = _factory.Admin();
            var edit = "/Route/Edit?routeId=" + ev.Route.RouteId;
            // Reads the route's checkpoint ids from the database, sorted by Order.
            int[] Order() => _factory.Db(c => c.RouteCheckpoints.Where(p => p.RouteId == ev.Route.RouteId).OrderBy(p => p.Order).Select(p => p.CheckpointId).ToArray());
            (string, string)[] At(int order, params (string, string)[] more) => more.Append(("routeId", ev.Route.RouteId.ToString())).Append(("order", order.ToString())).ToArray();

            // The add-checkpoint list offers only checkpoints not yet on the route: the new one
            // appears and the start does not.
            var page = await Page(admin, edit);
            Assert.Contains($"<option value=\"{third.CheckpointId}\">Občerstvení</option>", page);
            Assert.DoesNotContain($"<option value=\"{ev.Start.CheckpointId}\">", page);

            await PostForm(admin, edit, "/Route/AddCheckpoint", ("routeId", ev.Route.RouteId.ToString()), ("checkpointId", third.CheckpointId.ToString()));
            // An added checkpoint goes to the end of the route, at order 3.
            Assert.Equal(new[] { ev.Start.CheckpointId, ev.Finish.CheckpointId, third.CheckpointId }, Order());

            // up=true on order 3 swaps it with order 2, giving start, third, finish.
            await PostForm(admin, edit, "/Route/MoveCheckpoint", At(3, ("up", "true")));
            Assert.Equal(new[] { ev.Start.CheckpointId, third.CheckpointId, ev.Finish.CheckpointId }, Order());
            // up=false on order 1 moves the start down one place, swapping it with the third
            // checkpoint.
            await PostForm(admin, edit, "/Route/MoveCheckpoint", At(1, ("up", "false")));
            Assert.Equal(new[] { third.CheckpointId, ev.Start.CheckpointId, ev.Finish.CheckpointId }, Order());

            // Deleting order 1 removes the third checkpoint. The remaining orders are then
            // renumbered to 1 and 2, leaving no gap.
            await PostForm(admin, edit, "/Route/DeleteCheckpoint", At(1));
            Assert.Equal(new[] { ev.Start.CheckpointId, ev.Finish.CheckpointId }, Order());
            Assert.Equal(new[] { 1, 2 }, _factory.Db(c => c.RouteCheckpoints.Where(p => p.RouteId == ev.Route.RouteId).OrderBy(p => p.Order).Select(p => p.Order).ToArray()));
        }

        [Fact]
        public async Task ServicesAndTheirOptions()
        {
            var ev = TestEvent.Create(_factory);
            // The registration takes two shirts; the shirt service's edit page is checked for this
            // count further down.
            ev.Register(_factory, "Adam", shirts: 2);
            var admin = _factory.Admin();
            var create = "/Service/Create?eventId=" + ev.Id;

            // Required is sent twice, true then false, as a checkbox with its hidden companion
            // would send it. The edit below sends no Required field and Countable true, and the
            // stored service then has Required false and Countable true.
            var created = await PostForm(admin, create, create, ("EventId", ev.Id.ToString()), ("Name", "Oběd"), ("Required", "true"), ("Required", "false"));
            var id = _factory.Db(c => c.Services.Single(p => p.EventId == ev.Id && p.Name == "Oběd").ServiceId);
            Assert.Equal("/Service/Edit?serviceId=" + id, created.Headers.Location.OriginalString);
            Assert.Contains("<td>Oběd</td>", await Page(admin, "/Service?eventId=" + ev.Id));

            var edit = "/Service/Edit?serviceId=" + id;
            await PostForm(admin, edit, edit, ("ServiceId", id.ToString()), ("EventId", ev.Id.ToString()), ("Name", "Večeře"), ("Countable", "true"));
            var service = _factory.Db(c => c.Services.Single(p => p.ServiceId == id));
            Assert.Equal(("Večeře", false, true), (service.Name, service.Required, service.Countable));

            // The price "95.5" and capacity "30" are stored as decimal 95.5 and int 30.
            await PostForm(admin, edit, "/Service/OptionAdd", ("serviceId", id.ToString()), ("name", "Guláš"), ("price", "95.5"), ("capacity", "30"));
            var option = _factory.Db(c => c.ServiceOptions.Single(p => p.ServiceId == id));
            Assert.Equal(("Guláš", 95.5m, (int?)30), (option.Name, option.Price, option.Capacity));
            // An empty capacity field stores null.
            await PostForm(admin, edit, "/Service/OptionEdit", ("serviceId", id.ToString()), ("optionId", option.ServiceOptionId.ToString()), ("name", "Svíčková"), ("price", "120"), ("capacity", ""));
            option = _factory.Db(c => c.ServiceOptions.Single(p => p.ServiceId == id));
            Assert.Equal(("Svíčková", 120m, (int?)null), (option.Name, option.Price, option.Capacity));
            // Deleting the only option leaves the service with no options.
            await PostForm(admin, edit, "/Service/OptionDelete", ("serviceId", id.ToString()), ("optionId", option.ServiceOptionId.ToString()));
            Assert.False(_factory.Db(c => c.ServiceOptions.Any(p => p.ServiceId == id)));

            var shirts = await Page(admin, "/Service/Edit?serviceId=" + ev.Shirt.ServiceId);
            // The shirt service's edit page shows a cell with 2, the number of shirts the
            // registration took.
            Assert.Contains("<td>2</td>", shirts);

            // Delete takes the service id from the query string.
            await PostForm(admin, "/Service?eventId=" + ev.Id, "/Service/Delete?serviceId=" + id);
            Assert.False(_factory.Db(c => c.Services.Any(p => p.ServiceId == id)));
        }

        [Fact]
        public async Task WebUserCannotReachAnotherEventsPartsThroughItsOwn()
        {
            // mine is created with UserId, the signed-in web user, and other with OtherUserId.
            var mine = TestEvent.Create(_factory, "Moje", UserId);
            var other = TestEvent.Create(_factory, "Cizí", OtherUserId);
            // Renames the other event's start checkpoint so the last check can look for that name
            // in the HTML.
            _factory.Db(c => c.Checkpoints.Single(p => p.CheckpointId == other.Start.CheckpointId).Name = "Cizí start");
            var web = _factory.Browser(UserId, "web");
            var form = "/Service/Edit?serviceId=" + mine.Shirt.ServiceId;
            string Id(object id) => id.ToString();

            // Editing and deleting the other event's L option through the user's own service id
            // must leave the option unchanged.
            await PostForm(web, form, "/Service/OptionEdit", ("serviceId", Id(mine.Shirt.ServiceId)), ("optionId", Id(other.ShirtL.ServiceOptionId)), ("name", "XXL"), ("price", "1"));
            await PostForm(web, form, "/Service/OptionDelete", ("serviceId", Id(mine.Shirt.ServiceId)), ("optionId", Id(other.ShirtL.ServiceOptionId)));
            Assert.Equal("L", _factory.Db(c => c.ServiceOptions.Single(p => p.ServiceOptionId == other.ShirtL.ServiceOptionId).Name));

            // The user's own service is posted with the other event's EventId. This gives 403, and
            // the service stays in its own event.
            var moved = await PostForm(web, form, form, ("ServiceId", Id(mine.Shirt.ServiceId)), ("EventId", Id(other.Id)), ("Name", "Tričko"));
            Assert.Equal((HttpStatusCode.Forbidden, mine.Id), (moved.StatusCode, _factory.Db(c => c.Services.Single(p => p.ServiceId == mine.Shirt.ServiceId).EventId)));

            // The other event's checkpoint is not added to the user's route, which keeps its two
            // checkpoints.
            await PostForm(web, form, "/Route/AddCheckpoint", ("routeId", Id(mine.Route.RouteId)), ("checkpointId", Id(other.Start.CheckpointId)));
            Assert.Equal(2, _factory.Db(c => c.RouteCheckpoints.Count(p => p.RouteId == mine.Route.RouteId)));

            // An invalid route form shows again the checkpoints of the route whose access was checked.
            var invalid = await PostForm(web, form, "/Route/Edit?routeId=" + other.Route.RouteId, ("model.RouteId", Id(mine.Route.RouteId)), ("model.Name", ""));
            Assert.DoesNotContain("Cizí start", await invalid.Content.ReadAsStringAsync());
        }
    }
}
