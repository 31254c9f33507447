/*
 * Drives the sign-in flow through a client that does not follow redirects, so each redirect and
 * its Location can be checked. The first test walks one client from a refused page, through a
 * wrong password, to a signed-in request, with the cookie carried between requests. The second
 * checks where a successful sign-in goes when the return URL names another host.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static NorleZa.Tests.NorleZaFactory;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class AccountTests
    {
        private readonly NorleZaFactory _factory;

        public AccountTests(NorleZaFactory factory) => _factory = factory;

        [Fact]
        public async Task SignedOutUserIsSentToLoginAndSeededAdminSignsIn()
        {
            // The client keeps the cookies it receives, so sign-in state carries across the calls
            // below.
            var browser = _factory.Browser();
            var clients = await browser.GetAsync("/Clients");
            Assert.Equal(HttpStatusCode.Redirect, clients.StatusCode);
            Assert.StartsWith("/Account/Login", clients.Headers.Location.PathAndQuery);

            // PostForm loads the login page first to pick up its antiforgery token, then posts the
            // credentials.
            var wrong = await PostForm(browser, "/Account/Login", "/Account/Login", ("username", "admin"), ("password", "Wrong123!"), ("returnUrl", "/Clients"));
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            Assert.Contains("Invalid user name or password.", await wrong.Content.ReadAsStringAsync());
            // A wrong password must set no sign-in cookie, so the list still redirects to login.
            Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Clients")).StatusCode);

            var right = await PostForm(browser, "/Account/Login", "/Account/Login", ("username", "admin"), ("password", "Admin123!"), ("returnUrl", "/Clients"));
            Assert.Equal("/Clients", right.Headers.Location.OriginalString);
            // A browser keeps the sign-in cookie over plain http only when it is not SameSite=None.
            Assert.Contains("samesite=lax", right.Headers.GetValues("Set-Cookie").Single(p => p.StartsWith(".AspNetCore.Identity.Application")));
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/Clients")).StatusCode);
        }

        [Fact]
        public async Task ForeignReturnUrlIsNotFollowed()
        {
            // A fresh client signs in as the admin, but the absolute return URL is dropped and the
            // redirect goes to the root instead.
            var response = await PostForm(_factory.Browser(), "/Account/Login", "/Account/Login", ("username", "admin"), ("password", "Admin123!"), ("returnUrl", "http://example.com/"));
            Assert.Equal("/", response.Headers.Location.OriginalString);
        }
    }
}
