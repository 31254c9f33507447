using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;

namespace NorleZa.Tests
{
    /// <summary>
    /// Starts NorleZa as its Startup joins it, on the throwaway PostgreSQL that run-tests.sh starts.
    /// </summary>
    public class NorleZaFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Server part only; each factory appends its own Database.
        /// </summary>
        public static readonly string PostgresServer =
            Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=localhost;Port=55432;Username=postgres";

        public NorleZaFactory()
        {
            // Set before the host is built; the double underscore maps to
            // ConnectionStrings:DefaultConnection. The variable is process-wide, so tests that
            // change it must restore it.
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", PostgresServer + ";Database=norleza_test");
        }

        /// <summary>
        /// Redirects are not followed so tests can read status codes and Location.
        /// </summary>
        public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        /// <summary>Signs in through the login page as the seeded admin of appsettings.json.</summary>
        public async Task<HttpClient> AdminBrowser()
        {
            var browser = Browser();
            var response = await PostForm(browser, "/Account/Login", "/Account/Login", ("username", "admin"), ("password", "Admin123!"));
            // A failed sign-in answers 200 with the form again, so anything but a redirect means
            // the admin was not signed in.
            if (response.StatusCode != System.Net.HttpStatusCode.Redirect) throw new InvalidOperationException("sign-in failed");
            return browser;
        }

        /// <summary>Opens the page at formUrl for its antiforgery token, then posts the fields to postUrl.</summary>
        public static async Task<HttpResponseMessage> PostForm(HttpClient browser, string formUrl, string postUrl, params (string, string)[] fields)
        {
            var page = await browser.GetStringAsync(formUrl);
            // Empty when formUrl has no form or its attributes come in another order; the post is
            // then refused.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var values = fields.Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2)).ToList();
            // The token goes in last, after the caller's fields.
            values.Add(new KeyValuePair<string, string>("__RequestVerificationToken", token));
            return await browser.PostAsync(postUrl, new FormUrlEncodedContent(values));
        }
    }
}

namespace NorleZa.Tests
{
    /// <summary>One NorleZa for all test classes: they share its database.</summary>
    [Xunit.CollectionDefinition("NorleZa")]
    public class NorleZaCollection : Xunit.ICollectionFixture<NorleZaFactory>
    {
    }
}
