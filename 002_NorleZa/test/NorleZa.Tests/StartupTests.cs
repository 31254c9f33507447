/*
 * Checks that the host starts and serves its discovery document, and that a bad admin password
 * configured for the start makes startup fail with the password rule's message. The second test
 * builds its own host from environment variables. It restores those variables afterwards so later
 * hosts are not affected.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class StartupTests
    {
        private readonly NorleZaFactory _factory;

        public StartupTests(NorleZaFactory factory) => _factory = factory;

        [Fact]
        public async Task DiscoveryDocumentAnswers()
        {
            var response = await _factory.CreateClient().GetAsync("/.well-known/openid-configuration");

            response.EnsureSuccessStatusCode();
            Assert.Contains("\"token_endpoint\"", await response.Content.ReadAsStringAsync());
        }

        /// <summary>The start makes the admin user of appsettings.json; one whose password fails the rules stops it with the reason.</summary>
        [Fact]
        public void AdminPasswordThatFailsThePasswordRulesStopsTheStart()
        {
            // This builds the shared host with the normal settings before the environment
            // variables below are changed.
            _factory.CreateClient();
            var connection = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection");
            try
            {
                // A separate database keeps the failing start away from the one the other tests
                // share.
                Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", NorleZaFactory.PostgresServer + ";Database=norleza_test_weak");
                // The double underscore maps this variable to the Admin:Password configuration
                // key.
                Environment.SetEnvironmentVariable("Admin__Password", "admin");
                using var weak = new WebApplicationFactory<Program>();
                // ToString includes inner exceptions, where the Identity rule message appears.
                var error = Assert.ThrowsAny<Exception>(() => weak.CreateClient());
                Assert.Contains("Passwords must have at least one digit ('0'-'9').", error.ToString());
            }
            finally
            {
                // Restoring in finally runs even when an assertion fails, and setting null removes
                // the variable.
                Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", connection);
                Environment.SetEnvironmentVariable("Admin__Password", null);
            }
        }
    }
}
