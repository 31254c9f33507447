/*
 * Runs NorleZa, an IdentityServer backed by ASP.NET Identity, with user, configuration and grant
 * data all in one PostgreSQL database. Configuration comes from appsettings files overridden by
 * environment variables. ConfigureServices registers Identity, MVC and IdentityServer. Configure
 * then calls InitializeDatabase before building the pipeline, so tables and seed data exist before
 * the first request. The seed step can run on every start: it creates tables, roles, the admin
 * user and the resources only where they are missing.
 */
using System;
using System.Linq;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Mappers;
using IdentityServer4.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using NorleZa.Data;
using NorleZa.Models;

namespace NorleZa
{
    public class Startup
    {
        public Startup(IWebHostEnvironment env)
        {
            // Later sources override earlier ones, so environment variables beat both JSON files.
            // Only appsettings.json is required.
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
            // A single connection string serves Identity and both IdentityServer stores, so all
            // their tables share one database.
            var connectionString = Configuration.GetConnectionString("DefaultConnection");

            services.AddDbContext<ApplicationDbContext>(options => options.UseNpgsql(connectionString));

            services.AddIdentity<ApplicationUser, IdentityRole>()
                .AddEntityFrameworkStores<ApplicationDbContext>()
                .AddDefaultTokenProviders();

            services.AddControllersWithViews();

            // Tokens are signed with a developer key that IdentityServer generates. Clients and
            // resources come from the EF configuration store, and grants go to the operational
            // store.
            services.AddIdentityServer()
                .AddDeveloperSigningCredential()
                .AddConfigurationStore(options => options.ConfigureDbContext = b => b.UseNpgsql(connectionString))
                .AddOperationalStore(options => options.ConfigureDbContext = b => b.UseNpgsql(connectionString))
                .AddAspNetIdentity<ApplicationUser>();

            // IdentityServer makes the sign-in cookie SameSite=None, which browsers refuse over plain http.
            services.ConfigureApplicationCookie(options => options.Cookie.SameSite = SameSiteMode.Lax);
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // This runs synchronously during startup; a failure here, such as the admin not being
            // created, stops the app from starting.
            InitializeDatabase(app);

            app.UseRouting();
            // UseIdentityServer also adds authentication, so it must come after UseRouting and
            // before UseAuthorization.
            app.UseIdentityServer();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
                endpoints.MapControllerRoute("default", "{controller=Clients}/{action=Index}/{id?}"));
        }

        /// <summary>
        /// Creates the Identity, configuration and operational tables, then seeds what no screen can make.
        /// </summary>
        private void InitializeDatabase(IApplicationBuilder app)
        {
            // The contexts and managers are scoped services, so they are resolved from a scope
            // created for this call.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                var services = scope.ServiceProvider;
                var configurationContext = services.GetRequiredService<ConfigurationDbContext>();
                // All three contexts point at one database: only the first call creates it, and
                // each call then adds its own tables.
                CreateTables(services.GetRequiredService<ApplicationDbContext>());
                CreateTables(configurationContext);
                CreateTables(services.GetRequiredService<PersistedGrantDbContext>());

                var roleManager = services.GetRequiredService<RoleManager<IdentityRole>>();
                foreach (var role in new[] { "admin", "web" })
                {
                    // Roles are created only when missing, so restarts do not duplicate them.
                    if (!roleManager.RoleExistsAsync(role).Result)
                    {
                        roleManager.CreateAsync(new IdentityRole(role)).Wait();
                    }
                }

                var userManager = services.GetRequiredService<UserManager<ApplicationUser>>();
                var userName = Configuration["Admin:UserName"];
                // The admin is created, and given the admin role, only if no user has that name.
                // An existing admin's password and roles are left as they are.
                if (userManager.FindByNameAsync(userName).Result == null)
                {
                    var admin = new ApplicationUser { UserName = userName };
                    var result = userManager.CreateAsync(admin, Configuration["Admin:Password"]).Result;
                    // A rejected password, for example one failing Identity's password rules, ends
                    // startup with Identity's error descriptions joined into the message.
                    if (!result.Succeeded)
                    {
                        throw new InvalidOperationException("The admin user of Admin:UserName and Admin:Password was not created: "
                            + string.Join(" ", result.Errors.Select(p => p.Description)));
                    }
                    userManager.AddToRoleAsync(admin, "admin").Wait();
                }

                var identityResources = new IdentityResource[]
                {
                    new IdentityResources.OpenId(),
                    new IdentityResources.Profile(),
                    new IdentityResource("role", new[] { "role" })
                };
                // Any queries the database, not the objects just added, so only resources whose
                // names are missing there are inserted.
                foreach (var resource in identityResources.Where(r => !configurationContext.IdentityResources.Any(p => p.Name == r.Name)))
                {
                    configurationContext.IdentityResources.Add(resource.ToEntity());
                }

                if (!configurationContext.ApiResources.Any(p => p.Name == "selnerix"))
                {
                    // The API resource carries the role claim, so its access tokens include the
                    // user's roles. Its name selnerix is the audience that SelneRixFactory.Token
                    // imitates.
                    configurationContext.ApiResources.Add(new ApiResource("selnerix", "SelneRix API", new[] { "role" }).ToEntity());
                }

                // A single save stores both the identity resources and the API resource.
                configurationContext.SaveChanges();
            }
        }

        private static void CreateTables(DbContext context)
        {
            var creator = context.GetService<IRelationalDatabaseCreator>();
            // Create makes an empty database, which is why CreateTables is still needed
            // afterwards.
            if (!creator.Exists())
            {
                creator.Create();
            }

            try
            {
                // CreateTables is called directly because EnsureCreated does nothing once the
                // database already holds any tables, which would skip the second and third
                // contexts. On a later start the tables already exist, and PostgreSQL's
                // duplicate_table error is ignored.
                creator.CreateTables();
            }
            catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.DuplicateTable)
            {
            }
        }
    }
}
