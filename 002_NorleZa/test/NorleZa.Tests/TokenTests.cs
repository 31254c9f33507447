/*
 * Sets up a password-grant client and a user with role "web" through the admin pages. It then
 * requests a token anonymously at the token endpoint. The access token's payload is decoded by
 * hand to check that its subject is the user's id, its role is "web" and its audience is the
 * requested scope.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static NorleZa.Tests.NorleZaFactory;

namespace NorleZa.Tests
{
    [Collection("NorleZa")]
    public class TokenTests
    {
        private readonly NorleZaFactory _factory;

        public TokenTests(NorleZaFactory factory) => _factory = factory;

        [Fact]
        public async Task PasswordClientGetsAccessTokenWithSubAndRole()
        {
            var browser = await _factory.AdminBrowser();
            // The client may use only the password grant and only the "selnerix" scope.
            await PostForm(browser, "/Clients/Create", "/Clients/Create", ("ClientId", "checkin"), ("ClientSecret", "checkin-secret"),
                ("ConfirmSecret", "checkin-secret"), ("GrantTypes", "password"), ("AllowedScopes", "selnerix"));
            await PostForm(browser, "/Users/Create", "/Users/Create", ("Username", "eva"), ("Password", "Eva1234!"), ("Roles", "web"));
            // This reuses the user list scraper and returns the user id as it appears in the
            // Details link.
            var userId = await UsersTests.IdOf(browser, "eva");

            // The token request needs no sign-in cookie, so a plain client is used.
            var response = await _factory.CreateClient().PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["client_id"] = "checkin", ["client_secret"] = "checkin-secret",
                ["username"] = "eva", ["password"] = "Eva1234!", ["scope"] = "selnerix"
            }));
            response.EnsureSuccessStatusCode();

            var token = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
            // The middle JWT segment is base64url, so its two URL-safe characters are turned back
            // into standard base64.
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // The payload is padded with '=' to a multiple of four. A length of 10 gets (4 - 2) %
            // 4 = 2 characters, making 12, while a length of 12 gets (4 - 0) % 4 = 0.
            var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')))).RootElement;
            Assert.Equal(userId, claims.GetProperty("sub").GetString());
            Assert.Equal("web", claims.GetProperty("role").GetString());
            // With one requested scope, aud is a single string and not an array.
            Assert.Equal("selnerix", claims.GetProperty("aud").GetString());
        }
    }
}
