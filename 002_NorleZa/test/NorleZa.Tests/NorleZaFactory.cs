using System;
using Microsoft.AspNetCore.Mvc.Testing;

namespace NorleZa.Tests
{
    /// <summary>
    /// Starts NorleZa as its Startup joins it, on the throwaway PostgreSQL that run-tests.sh starts.
    /// </summary>
    public class NorleZaFactory : WebApplicationFactory<Program>
    {
        public static readonly string PostgresServer =
            Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=localhost;Port=55432;Username=postgres";

        public NorleZaFactory()
        {
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", PostgresServer + ";Database=norleza_test");
        }
    }
}
