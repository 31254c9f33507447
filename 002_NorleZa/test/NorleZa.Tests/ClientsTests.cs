/*
 * Exercises the whole client admin cycle as the signed-in admin, reading results back from the
 * list and details HTML. Ids are found by scraping the list page. Every post goes through
 * PostForm, which fetches an antiforgery token from a page first. Because the collection shares
 * one database, the test removes its "web" client at the end.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static NorleZa.Tests.NorleZaFactory;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class ClientsTests
    {
        private readonly NorleZaFactory _factory;

        public ClientsTests(NorleZaFactory factory) => _factory = factory;

        /// <summary>
        /// Finds the row whose first matched cell is clientId, skips one cell with no slash in it,
        /// and captures the number in the Details link that follows. For
        /// "&lt;td&gt;web&lt;/td&gt;&lt;td&gt;Web&lt;/td&gt; &lt;td&gt;&lt;a
        /// href=\"/Clients/Details/7\"" it returns "7". It returns an empty string when no row
        /// matches, which the test uses to check absence.
        /// </summary>
        private static async Task<string> IdOf(HttpClient browser, string clientId)
        {
            var list = await browser.GetStringAsync("/Clients");
            return Regex.Match(list, "<td>" + clientId + "</td>[^/]*</td>\\s*<td>\\s*<a href=\"/Clients/Details/(\\d+)\"").Groups[1].Value;
        }

        [Fact]
        public async Task CreateListDetailsEditAndDelete()
        {
            var browser = await _factory.AdminBrowser();

            // A secret that differs from its confirmation re-renders the form with this message,
            // and nothing is created.
            var refused = await PostForm(browser, "/Clients/Create", "/Clients/Create", ("ClientId", "web"), ("ClientSecret", "a"), ("ConfirmSecret", "b"));
            Assert.Contains("The secret and its confirmation do not match.", await refused.Content.ReadAsStringAsync());

            // Repeating the AllowedScopes key sends a list of values, while RedirectUris carries
            // several URIs as CRLF-separated lines in one field.
            var created = await PostForm(browser, "/Clients/Create", "/Clients/Create", ("ClientId", "web"), ("ClientName", "Web"),
                ("ClientSecret", "s1"), ("ConfirmSecret", "s1"), ("GrantTypes", "authorization_code"), ("AllowedScopes", "openid"),
                ("AllowedScopes", "role"), ("RedirectUris", "http://localhost:5001/signin-oidc\r\nhttp://localhost:5001/b"));
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var id = await IdOf(browser, "web");
            Assert.NotEmpty(id);

            var details = await browser.GetStringAsync("/Clients/Details/" + id);
            // The details page joins list values with ", ", as the scope and redirect URI lines
            // show.
            Assert.Contains("<dd>authorization_code</dd>", details);
            Assert.Contains("<dd>openid, role</dd>", details);
            Assert.Contains("<dd>http://localhost:5001/signin-oidc, http://localhost:5001/b</dd>", details);

            // The edit posts no ClientSecret, and the secret count of 1 checked below shows the
            // existing secret is kept.
            var edited = await PostForm(browser, "/Clients/Edit/" + id, "/Clients/Edit/" + id, ("ClientId", "web"), ("ClientName", "Web 2"),
                ("GrantTypes", "password"), ("AllowedScopes", "selnerix"), ("RequireConsent", "true"));
            Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
            details = await browser.GetStringAsync("/Clients/Details/" + id);
            Assert.Contains("<dd>Web 2</dd>", details);
            Assert.Contains("<dd>password</dd>", details);
            Assert.Contains("<dd>selnerix</dd>", details);
            Assert.Contains("<dt>Require consent</dt><dd>True</dd>", details);
            Assert.Contains("<dt>Secrets</dt><dd>1</dd>", details);

            // Deleting takes a posted form with its antiforgery token; a link or a cross-site page can't delete.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await browser.GetAsync("/Clients/Delete/" + id)).StatusCode);
            // A post without the antiforgery token is refused with 400, and the row below is still
            // listed.
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("/Clients/Delete/" + id, null)).StatusCode);
            Assert.NotEmpty(await IdOf(browser, "web"));
            // Here the token is taken from the list page, and the form data is posted to the
            // Delete URL.
            await PostForm(browser, "/Clients", "/Clients/Delete/" + id);
            Assert.Empty(await IdOf(browser, "web"));
            // Editing a deleted id redirects to the home page with notFound set.
            Assert.Equal("/?notFound=True", (await browser.GetAsync("/Clients/Edit/" + id)).Headers.Location.OriginalString);
        }
    }
}
