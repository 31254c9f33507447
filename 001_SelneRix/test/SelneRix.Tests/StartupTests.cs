/*
 * Checks that once the in-memory server has started, the app's database carries exactly the three
 * listed migrations, in order, and holds no registrations.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelneRix.Data;
using Xunit;

namespace SelneRix.Tests
{
    [Collection("SelneRix")]
    public class StartupTests
    {
        private readonly SelneRixFactory _factory;

        public StartupTests(SelneRixFactory factory) => _factory = factory;

        [Fact]
        public void StartAppliesTheThreeMigrations()
        {
            // CreateClient builds and starts the server, so whatever the app does to its database
            // at startup has finished before the queries below run.
            _factory.CreateClient();
            // The context is scoped, so it is taken from a scope and released when the scope is
            // disposed.
            using var scope = _factory.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<SelneRixDbContext>();

            Assert.Equal(new[] { "20170505183916_betadbv1", "20170509201556_betadbv2", "20170512082227_betadbv4" },
                context.Database.GetAppliedMigrations().ToArray());
            Assert.Equal(0, context.Registrations.Count());
        }
    }
}
