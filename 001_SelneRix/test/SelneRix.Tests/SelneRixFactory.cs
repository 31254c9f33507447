using System;
using Microsoft.AspNetCore.Mvc.Testing;

namespace SelneRix.Tests
{
    /// <summary>
    /// Starts SelneRix as its Startup joins it, on the throwaway PostgreSQL that run-tests.sh starts.
    /// </summary>
    public class SelneRixFactory : WebApplicationFactory<Program>
    {
        public static readonly string PostgresServer =
            Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=localhost;Port=55432;Username=postgres";

        public SelneRixFactory()
        {
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", PostgresServer + ";Database=selnerix_test");
            Environment.SetEnvironmentVariable("ConnectionStrings__UserDatabaseConnection", PostgresServer + ";Database=selnerix_test_users");
        }
    }
}
