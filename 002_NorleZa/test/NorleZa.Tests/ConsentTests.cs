/*
 * Creates a client that requires consent, then runs the authorization code flow twice as the
 * signed-in admin. The first run allows consent and the second denies it. Each run goes from
 * authorize to the consent page, posts the answer, and replays authorize to see where the client
 * is sent. The final check is that the consent page refuses a return URL that is not an authorize
 * request.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static NorleZa.Tests.NorleZaFactory;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class ConsentTests
    {
        private readonly NorleZaFactory _factory;

        public ConsentTests(NorleZaFactory factory) => _factory = factory;

        [Fact]
        public async Task ClientRequiringConsentSignsInAfterAllowAndIsRefusedAfterDeny()
        {
            var browser = await _factory.AdminBrowser();
            await PostForm(browser, "/Clients/Create", "/Clients/Create", ("ClientId", "consenting"), ("ClientSecret", "c"), ("ConfirmSecret", "c"),
                ("RequireConsent", "true"), ("GrantTypes", "authorization_code"), ("AllowedScopes", "openid"), ("AllowedScopes", "profile"),
                ("RedirectUris", "http://localhost:5009/signin-oidc"));

            // Runs one authorize round trip. The consent page must be asked each time, so the
            // second run is asked again even after the first allowed it.
            async Task<Uri> Consent(string allow)
            {
                var authorize = await browser.GetAsync("/connect/authorize?client_id=consenting&response_type=code&scope=openid%20profile&redirect_uri=http%3A%2F%2Flocalhost%3A5009%2Fsignin-oidc&state=s1");
                var consentUrl = authorize.Headers.Location.PathAndQuery;
                Assert.StartsWith("/consent?returnUrl=", consentUrl);
                var page = await browser.GetStringAsync(consentUrl);
                Assert.Contains("<li>openid</li>", page);
                Assert.Contains("<li>profile</li>", page);

                // The return URL arrives escaped in the query and is unescaped back into the
                // authorize URL before being posted.
                var returnUrl = Uri.UnescapeDataString(consentUrl.Substring("/consent?returnUrl=".Length));
                var answered = await PostForm(browser, consentUrl, "/Consent", ("returnUrl", returnUrl), ("allow", allow));
                // Answering consent always redirects back to that same authorize URL.
                Assert.Equal(returnUrl, answered.Headers.Location.OriginalString);
                // Replaying authorize after the answer produces the redirect to the client's
                // redirect URI, with either a code or an error.
                return (await browser.GetAsync(returnUrl)).Headers.Location;
            }

            var allowed = await Consent("true");
            Assert.StartsWith("http://localhost:5009/signin-oidc?code=", allowed.OriginalString);
            var denied = await Consent("false");
            Assert.StartsWith("http://localhost:5009/signin-oidc?error=access_denied", denied.OriginalString);

            // A return URL pointing at an ordinary page is rejected with 400, not rendered.
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("/consent?returnUrl=%2FClients")).StatusCode);
        }
    }
}
