/*
 * Exercises the user admin cycle as the signed-in admin: a refused create, a create, a refused and
 * then an accepted edit, and a delete. Results are read from the list and details HTML. Passwords
 * are checked by signing in from separate clients, and email changes by querying UserManager from
 * a service scope of the running host. The user is deleted at the end because the database is
 * shared.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using NorleZa.Models;
using Xunit;
using static NorleZa.Tests.NorleZaFactory;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class UsersTests
    {
        private readonly NorleZaFactory _factory;

        public UsersTests(NorleZaFactory factory) => _factory = factory;

        /// <summary>
        /// Singleline lets "." cross line breaks, and the negative lookahead keeps the match inside
        /// the row of userName. It captures the hex-and-hyphen id from that row's Details link, or
        /// returns empty when no row matches.
        /// </summary>
        public static async Task<string> IdOf(HttpClient browser, string userName)
        {
            var list = await browser.GetStringAsync("/Users");
            return Regex.Match(list, "<td>" + userName + "</td>(?:(?!</tr>).)*?/Users/Details/([0-9a-f-]+)", RegexOptions.Singleline).Groups[1].Value;
        }

        [Fact]
        public async Task CreateListDetailsEditAndDelete()
        {
            var browser = await _factory.AdminBrowser();

            // A password shorter than 6 characters is refused with the Identity message, and no
            // user is created.
            var refused = await PostForm(browser, "/Users/Create", "/Users/Create", ("Username", "petr"), ("Password", "short"), ("Roles", "web"));
            Assert.Contains("Passwords must be at least 6 characters.", await refused.Content.ReadAsStringAsync());
            Assert.Empty(await IdOf(browser, "petr"));

            var created = await PostForm(browser, "/Users/Create", "/Users/Create", ("Username", "petr"), ("Email", "petr@example.com"),
                ("Password", "Petr123!"), ("Roles", "web"));
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var id = await IdOf(browser, "petr");
            var details = await browser.GetStringAsync("/Users/Details/" + id);
            Assert.Contains("<dt>Email</dt><dd>petr@example.com</dd>", details);
            Assert.Contains("<dt>Roles</dt><dd>web</dd>", details);

            // A password that fails the rules is refused and the old one stays.
            var weak = await PostForm(browser, "/Users/Edit/" + id, "/Users/Edit/" + id, ("Username", "petr"), ("Email", "petr@example.com"), ("Password", "short"));
            // The failed edit is proven harmless by signing in from a fresh client with the
            // original password.
            Assert.Contains("Passwords must be at least 6 characters.", await weak.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Redirect, (await PostForm(_factory.Browser(), "/Account/Login", "/Account/Login", ("username", "petr"), ("password", "Petr123!"))).StatusCode);

            // Posting only "admin" as Roles replaces the earlier "web" role, as the details check
            // shows.
            var edited = await PostForm(browser, "/Users/Edit/" + id, "/Users/Edit/" + id, ("Username", "petr"), ("Email", "petr2@example.com"),
                ("Password", "Petr456!"), ("Roles", "admin"));
            Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
            details = await browser.GetStringAsync("/Users/Details/" + id);
            Assert.Contains("<dt>Email</dt><dd>petr2@example.com</dd>", details);
            Assert.Contains("<dt>Roles</dt><dd>admin</dd>", details);
            var signIn = await PostForm(_factory.Browser(), "/Account/Login", "/Account/Login", ("username", "petr"), ("password", "Petr456!"));
            Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
            // UserManager is resolved from a scope of the host, so the lookup reads the stored
            // email directly rather than the HTML.
            using (var scope = _factory.Services.CreateScope())
            {
                var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
                Assert.Equal(id, (await users.FindByEmailAsync("petr2@example.com"))?.Id);
                // The old email finds nobody, so the edit replaced it and did not add a second
                // address.
                Assert.Null(await users.FindByEmailAsync("petr@example.com"));
            }

            // The delete is posted with a token taken from the user list page.
            await PostForm(browser, "/Users", "/Users/Delete/" + id);
            Assert.Empty(await IdOf(browser, "petr"));
            // Details of a deleted user redirect to the list with notFound set.
            Assert.Equal("/Users?notFound=True", (await browser.GetAsync("/Users/Details/" + id)).Headers.Location.OriginalString);
        }
    }
}
