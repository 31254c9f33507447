/*
 * Boots the web app in three steps. The constructor switches Npgsql to legacy timestamps and
 * builds configuration. ConfigureServices registers the PostgreSQL context, a view rendering
 * service and authentication, where cookies with OpenID Connect serve screens and JWT bearer
 * serves the API. Configure applies pending migrations, then wires routing, authentication,
 * authorization and the default route. The constructor runs before ConfigureServices, so the
 * switch is already set when any context is created.
 */
using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SelneRix.Data;
using SelneRix.Services;

namespace SelneRix
{
    public class Startup
    {
        /// <summary>
        /// Name of the default policy scheme, which forwards each request to either the bearer or
        /// the cookie handler.
        /// </summary>
        private const string CookiesOrBearer = "CookiesOrBearer";

        public Startup(IWebHostEnvironment env)
        {
            // The 2017 schema keeps DateTime in "timestamp" columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            // Later sources override earlier ones. For example, a
            // ConnectionStrings__DefaultConnection environment variable wins over both JSON files.
            // Only appsettings.json must exist.
            Configuration = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
        }

        public IConfigurationRoot Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDbContext<SelneRixDbContext>(options =>
                options.UseNpgsql(Configuration.GetConnectionString("DefaultConnection")));

            // Registered under its IConfigurationRoot type, so consumers must ask for that type to
            // receive it.
            services.AddSingleton(Configuration);
            services.AddTransient<IViewRenderService, ViewRenderService>();

            // Cookies for the screens and bearer tokens for the API, both on every request as in ASP.NET Core 1.1.
            services.AddAuthentication(CookiesOrBearer)
                .AddPolicyScheme(CookiesOrBearer, CookiesOrBearer, options =>
                    options.ForwardDefaultSelector = context =>
                        context.Request.Headers["Authorization"].ToString().StartsWith("Bearer ")
                            ? JwtBearerDefaults.AuthenticationScheme
                            : CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options => options.ForwardChallenge = OpenIdConnectDefaults.AuthenticationScheme)
                .AddOpenIdConnect(options =>
                {
                    // Once the code flow completes, the user is signed in with the cookie handler,
                    // so later screen requests authenticate from that cookie.
                    options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                    options.Authority = Configuration["Authentication:Authority"];
                    options.RequireHttpsMetadata = false;
                    options.ClientId = Configuration["Authentication:ClientId"];
                    options.ClientSecret = Configuration["Authentication:ClientSecret"];
                    // Authorization code flow: the client secret above is used to redeem the code
                    // at the authority.
                    options.ResponseType = "code";
                    // The default scopes are cleared so that only openid, profile and role are
                    // requested.
                    options.Scope.Clear();
                    options.Scope.Add("openid");
                    options.Scope.Add("profile");
                    options.Scope.Add("role");
                    // Claims from the user info endpoint are merged in, and MapJsonKey makes its
                    // "role" value a claim.
                    options.GetClaimsFromUserInfoEndpoint = true;
                    options.ClaimActions.MapJsonKey("role", "role");
                    // Claim types keep their short names such as "name" and "role". These match
                    // the NameClaimType and RoleClaimType set next, so User.Identity.Name and role
                    // checks find them.
                    options.MapInboundClaims = false;
                    options.TokenValidationParameters.NameClaimType = "name";
                    options.TokenValidationParameters.RoleClaimType = "role";
                    // With SameAsRequest, the correlation and nonce cookies are marked Secure only
                    // when the request itself is HTTPS, and Lax controls when they are sent
                    // cross-site.
                    options.CorrelationCookie.SameSite = SameSiteMode.Lax;
                    options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    options.NonceCookie.SameSite = SameSiteMode.Lax;
                    options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                })
                .AddJwtBearer(options =>
                {
                    // API tokens are checked against the same authority and must carry "selnerix"
                    // as their audience.
                    options.Authority = Configuration["Authentication:Authority"];
                    options.RequireHttpsMetadata = false;
                    options.Audience = "selnerix";
                    // Same claim settings as the cookie path, so controllers find name and role
                    // under the same types for either scheme.
                    options.MapInboundClaims = false;
                    options.TokenValidationParameters.NameClaimType = "name";
                    options.TokenValidationParameters.RoleClaimType = "role";
                });

            services.AddControllersWithViews();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // A scope is needed because the context is registered as scoped. Disposing the scope
            // disposes the context once pending migrations are applied, before any request is
            // served.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<SelneRixDbContext>().Database.Migrate();
            }

            // Authentication and authorization must sit between routing and endpoints, so the
            // chosen endpoint's metadata is known and the user is set before it runs.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            // Missing route parts default to the Events controller's Index action, and id is
            // optional.
            app.UseEndpoints(endpoints =>
                endpoints.MapControllerRoute("default", "{controller=Events}/{action=Index}/{id?}"));
        }
    }
}
