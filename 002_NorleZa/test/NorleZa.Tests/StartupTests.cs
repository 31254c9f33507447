using System.Threading.Tasks;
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
    }
}
