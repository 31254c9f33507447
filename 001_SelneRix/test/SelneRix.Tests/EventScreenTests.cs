/*
 * Covers the event screens of the web interface: the sign-in challenge on protected pages while
 * event details stay public, the own-events and all-events lists with search and paging, creating
 * and editing an event with its administrators, external links, and refusal of a web user who does
 * not administer an event. It also provides Page, the HTML-decoded GET that the other screen test
 * classes use, so their assertions can compare plain text with accented letters.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SelneRix.Models;
using Xunit;
using static SelneRix.Tests.SelneRixFactory;

namespace SelneRix.Tests
{
    [Collection("SelneRix")]
    public class EventScreenTests
    {
        private readonly SelneRixFactory _factory;

        public EventScreenTests(SelneRixFactory factory) => _factory = factory;

        /// <summary>
        /// Decoding entities lets assertions match accented letters and &amp; in hrefs exactly as
        /// written, whatever the view escaped.
        /// </summary>
        public static async Task<string> Page(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

        [Fact]
        public async Task SignedOutScreenIsChallengedTowardsNorleZaButDetailsArePublic()
        {
            var ev = TestEvent.Create(_factory, "Veřejná akce");
            var browser = _factory.Browser();

            // A signed-out request for a protected list is redirected to Authority's authorize
            // endpoint, with client selnerix-web and the openid, profile and role scopes.
            var response = await browser.GetAsync("/Events/All");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.StartsWith(Authority + "/connect/authorize?client_id=selnerix-web", response.Headers.Location.OriginalString);
            Assert.Contains("scope=openid%20profile%20role", response.Headers.Location.OriginalString);

            // A link added straight to the database must appear as an anchor on the public details
            // page, which the signed-out browser can read.
            _factory.Db(c => c.ExternalLinks.Add(new ExternalLink { EventId = ev.Id, URL = "https://example.com/mapa", Description = "Mapa" }));
            var details = await Page(browser, "/Events/Details/" + ev.Id);
            Assert.Contains("<h1>Veřejná akce</h1>", details);
            Assert.Contains("<a href=\"https://example.com/mapa\">Mapa</a>", details);
        }

        [Fact]
        public async Task MyEventsAllEventsSearchAndPaging()
        {
            var mine = TestEvent.Create(_factory, "Seznam moje", UserId);
            for (int i = 0; i < 21; i++)
            {
                // Each extra event starts one day earlier than the previous one, so index 0 starts
                // latest and index 20 earliest.
                _factory.Db(c => c.Events.Add(new Event { Name = "Seznam cizí " + i, Start = new DateTime(2030, 1, 1).AddDays(-i), End = new DateTime(2030, 1, 2) }));
            }
            var admin = _factory.Admin();

            // "Moje akce" is the web user's way to its events; its pager counts only the listed ones.
            var web = _factory.Browser(UserId, "web");
            // The search also matches the other events' names, but the web user's list holds only
            // its own event and therefore has a single page.
            var index = await Page(web, "/Events/Index?searchString=Seznam");
            Assert.Contains("Seznam moje", index);
            Assert.DoesNotContain("Seznam cizí", index);
            Assert.Contains("Strana 1 z 1", index);
            Assert.Contains("Strana 1 z 1", await Page(web, "/Events/Index"));

            // This is consistent with newest start first and 20 rows per page: the 21 matches give
            // page 1 with indices 0 to 19, and page 2 holding only index 20.
            var first = await Page(admin, "/Events/All?searchString=Seznam cizí");
            Assert.Contains("Seznam cizí 19", first);
            Assert.DoesNotContain("Seznam cizí 20", first);
            // The next-page link keeps the search string, URL-encoded, as the entities of the
            // decoded page show.
            Assert.Contains("href=\"/Events/All?page=2&searchString=Seznam%20ciz%C3%AD\"", first);
            var second = await Page(admin, "/Events/All?page=2&searchString=Seznam cizí");
            Assert.Contains("Seznam cizí 20", second);
            Assert.DoesNotContain("Seznam cizí 19", second);
            Assert.Contains("Strana 2 z 2", second);
            // The last page has no "Další" link.
            Assert.DoesNotContain(">Další<", second);
        }

        [Fact]
        public async Task CreateAndEditEventWithAdministrators()
        {
            var admin = _factory.Admin();
            var create = await Page(admin, "/Events/Create");
            Assert.Contains($"<option value=\"{OtherUserId}\">petr</option>", create);

            // Without a Name, the form is rendered again with the required-name message instead of
            // redirecting.
            var refused = await PostForm(admin, "/Events/Create", "/Events/Create", ("Type", "Walk"), ("Start", "2027-06-01T08:00"), ("End", "2027-06-01T18:00"));
            Assert.Contains("Zadejte jméno události", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));

            // Administrators is posted once for each chosen user, and both become administrators.
            // Type is posted by its enum name. Success redirects to the new event's edit page.
            var created = await PostForm(admin, "/Events/Create", "/Events/Create", ("Name", "Nová akce z formuláře"), ("Type", "Organisational"),
                ("Start", "2027-06-01T08:00"), ("End", "2027-06-01T18:00"), ("Venue", "Brno"), ("Administrators", UserId), ("Administrators", OtherUserId));
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var ev = _factory.Db(c => c.Events.Include(p => p.Administrators).Single(p => p.Name == "Nová akce z formuláře"));
            Assert.Equal(Event.EventType.Organisational, ev.Type);
            Assert.Equal(new[] { UserId, OtherUserId }, ev.Administrators.Select(p => p.UserId).OrderBy(p => p));
            Assert.Equal("/Events/Edit/" + ev.EventId, created.Headers.Location.OriginalString);

            var url = "/Events/Edit/" + ev.EventId;
            // The edit posts only OtherUserId. This replaces the administrator set, so UserId is
            // removed.
            var edited = await PostForm(admin, url, url, ("Id", ev.EventId.ToString()), ("Name", "Upravená akce"), ("Type", "Other"),
                ("Start", "2027-06-02T08:00"), ("End", "2027-06-02T18:00"), ("Administrators", OtherUserId));
            // saved=True in the redirect makes the edit page show the saved message.
            Assert.Equal(url + "?saved=True", edited.Headers.Location.OriginalString);
            var page = await Page(admin, url + "?saved=True");
            Assert.Contains("Změny byly uloženy.", page);
            Assert.Contains($"<option selected=\"selected\" value=\"{OtherUserId}\">petr</option>", page);
            ev = _factory.Db(c => c.Events.Include(p => p.Administrators).Single(p => p.EventId == ev.EventId));
            Assert.Equal("Upravená akce", ev.Name);
            Assert.Equal(new DateTime(2027, 6, 2, 8, 0, 0), ev.Start);
            Assert.Equal(OtherUserId, ev.Administrators.Single().UserId);
        }

        [Fact]
        public async Task ExternalLinksAddAndDelete()
        {
            var ev = TestEvent.Create(_factory);
            var admin = _factory.Admin();
            var edit = "/Events/Edit/" + ev.Id;

            // The ftp link is not stored: Single below finds only the https link.
            await PostForm(admin, edit, "/Events/ExternalLinksAdd", ("id", ev.Id.ToString()), ("url", "ftp://example.com/x"), ("description", "FTP"));
            await PostForm(admin, edit, "/Events/ExternalLinksAdd", ("id", ev.Id.ToString()), ("url", "https://example.com/propozice"), ("description", "Propozice"));
            var link = _factory.Db(c => c.ExternalLinks.Single(p => p.EventId == ev.Id));
            Assert.Equal("https://example.com/propozice", link.URL);
            Assert.Contains("<a href=\"https://example.com/propozice\">Propozice</a>", await Page(admin, edit));

            // Delete takes the link's own id, plus the event id.
            await PostForm(admin, edit, "/Events/ExternalLinksDelete", ("id", link.ExternalLinkId.ToString()), ("eventId", ev.Id.ToString()));
            Assert.False(_factory.Db(c => c.ExternalLinks.Any(p => p.EventId == ev.Id)));
        }

        [Fact]
        public async Task WebUserWhoDoesNotAdministrateTheEventIsRefused()
        {
            var ev = TestEvent.Create(_factory, "Cizí akce", OtherUserId);
            var web = _factory.Browser(UserId, "web");

            // Editing an event the web user does not administer answers 401, while each screen in
            // the loop answers 403.
            Assert.Equal(HttpStatusCode.Unauthorized, (await web.GetAsync("/Events/Edit/" + ev.Id)).StatusCode);
            foreach (var url in new[] { "/Checkpoint?eventId=" + ev.Id, "/Route?eventId=" + ev.Id, "/Service?eventId=" + ev.Id,
                "/Route/Edit?routeId=" + ev.Route.RouteId, "/Checkpoint/Edit?checkpointId=" + ev.Start.CheckpointId,
                "/Service/Edit?serviceId=" + ev.Shirt.ServiceId, "/Events/RegistrationXlsx/" + ev.Id, "/Events/All" })
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await web.GetAsync(url)).StatusCode);
            }
            // The user that administers the event does get its checkpoint list.
            Assert.Equal(HttpStatusCode.OK, (await _factory.Browser(OtherUserId, "web").GetAsync("/Checkpoint?eventId=" + ev.Id)).StatusCode);
        }
    }
}
