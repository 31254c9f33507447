/*
 * Hosts SelneRix in memory for the tests, using two PostgreSQL databases on the server named by
 * TEST_POSTGRES: the app's own database and a freshly rebuilt user database holding two users. The
 * constructor sets both connection strings and rebuilds the user database before the host is first
 * built. ConfigureWebHost then replaces the discovery document of both authentication schemes with
 * a fixed one whose key also signs Token's output, so tokens made here validate without NorleZa
 * running. Browser and Admin turn Token into ready clients, Db runs work against the app's context
 * and saves it, and PostForm submits forms with their antiforgery token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using SelneRix.Data;
using Xunit;

namespace SelneRix.Tests
{
    /// <summary>
    /// Starts SelneRix as its Startup joins it, on the throwaway PostgreSQL that run-tests.sh starts.
    /// NorleZa does not run here: its discovery document is replaced by a fixed one whose signing key signs the tests' tokens.
    /// </summary>
    public class SelneRixFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Issuer of the fixed discovery document and of every test token; it is the same address
        /// NorleZa's Program binds to.
        /// </summary>
        public const string Authority = "http://localhost:5000";
        public const string UserId = "user-1", OtherUserId = "user-2";

        public static readonly string PostgresServer =
            Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=localhost;Port=55432;Username=postgres";

        /// <summary>
        /// One key serves both as the discovery document's signing key and as Token's HMAC key,
        /// which is why the app accepts the tests' tokens.
        /// </summary>
        private static readonly SymmetricSecurityKey SigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(new string('k', 64)));

        public SelneRixFactory()
        {
            // The double underscore is the environment-variable form of the
            // ConnectionStrings:DefaultConnection key. WebApplicationFactory builds the host only
            // on first use, so the variables are already set by the time configuration is read.
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", PostgresServer + ";Database=selnerix_test");
            Environment.SetEnvironmentVariable("ConnectionStrings__UserDatabaseConnection", PostgresServer + ";Database=selnerix_test_users");
            CreateUserDatabase();
        }

        /// <summary>NorleZa's AspNetUsers table, as EventsController.GetUsers reads it.</summary>
        private static void CreateUserDatabase()
        {
            // The user database is dropped and recreated from the maintenance database, because
            // PostgreSQL cannot drop a database while a connection to it is open.
            using (var conn = new NpgsqlConnection(PostgresServer + ";Database=postgres"))
            {
                conn.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS selnerix_test_users; CREATE DATABASE selnerix_test_users;", conn).ExecuteNonQuery();
            }
            using (var conn = new NpgsqlConnection(PostgresServer + ";Database=selnerix_test_users"))
            {
                conn.Open();
                // Only the two constant ids are interpolated, so each run starts with exactly
                // user-1 (jana) and user-2 (petr).
                new NpgsqlCommand("CREATE TABLE \"AspNetUsers\" (\"Id\" text PRIMARY KEY, \"UserName\" text);" +
                    $"INSERT INTO \"AspNetUsers\" VALUES ('{UserId}', 'jana'), ('{OtherUserId}', 'petr');", conn).ExecuteNonQuery();
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // ConfigureTestServices runs after the app's own registrations, so these Configure
            // actions run later and their Configuration wins. When Configuration is set, the
            // handlers use it instead of fetching metadata from Authority.
            builder.ConfigureTestServices(services =>
            {
                // AuthorizationEndpoint lets the OpenID Connect challenge build its redirect to
                // Authority + "/connect/authorize" without any server answering there.
                var discovery = new OpenIdConnectConfiguration { Issuer = Authority, AuthorizationEndpoint = Authority + "/connect/authorize" };
                discovery.SigningKeys.Add(SigningKey);
                services.Configure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, o => o.Configuration = discovery);
                services.Configure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, o => o.Configuration = discovery);
            });
        }

        /// <summary>An access token as NorleZa issues it for the API resource selnerix.</summary>
        public static string Token(string sub, params string[] roles)
        {
            var claims = new Dictionary<string, object> { ["sub"] = sub };
            // A single role goes in as a string and several as an array. For example, ("admin")
            // gives "role":"admin", while ("a","b") gives "role":["a","b"]. With no roles the
            // claim is left out entirely.
            if (roles.Length > 0) claims["role"] = roles.Length == 1 ? roles[0] : roles;
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Authority,
                Audience = "selnerix",
                Claims = claims,
                SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256)
            });
        }

        /// <summary>A client that keeps cookies, follows no redirects and, given a user, carries that user's bearer token.</summary>
        public HttpClient Browser(string sub = null, params string[] roles)
        {
            // With redirects off, a test sees the 302 response and its Location header instead of
            // the page it points to.
            var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            if (sub != null)
            {
                // Roles only take effect together with sub: a client with no user sends no
                // Authorization header.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(sub, roles));
            }
            return client;
        }

        public HttpClient Admin() => Browser(UserId, "admin");

        /// <summary>
        /// Runs the action in a fresh scope and calls SaveChanges before returning. Keys generated
        /// by the database, such as those of TestEvent.Create's entities, are therefore filled in
        /// on the returned objects.
        /// </summary>
        public T Db<T>(Func<SelneRixDbContext, T> action)
        {
            using (var scope = Services.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<SelneRixDbContext>();
                var result = action(context);
                context.SaveChanges();
                return result;
            }
        }

        /// <summary>Opens the page at formUrl for its antiforgery token, then posts the fields to postUrl.</summary>
        public static async Task<HttpResponseMessage> PostForm(HttpClient browser, string formUrl, string postUrl, params (string, string)[] fields)
        {
            var page = await browser.GetStringAsync(formUrl);
            // The pattern depends on the attributes appearing in the order name, type, value.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var values = fields.Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2)).ToList();
            // The token pairs with the antiforgery cookie that the GET stored in this client, so
            // the form must be fetched and posted with the same browser.
            values.Add(new KeyValuePair<string, string>("__RequestVerificationToken", token));
            return await browser.PostAsync(postUrl, new FormUrlEncodedContent(values));
        }
    }

    /// <summary>One SelneRix for all test classes: they share its database.</summary>
    [CollectionDefinition("SelneRix")]
    public class SelneRixCollection : ICollectionFixture<SelneRixFactory>
    {
    }
}
