/*
 * Identity database context for ApplicationUser. Beyond the base Identity model, it maps the
 * user's Roles collection onto the user-role join rows through UserId.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using NorleZa.Models;

namespace NorleZa.Data
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // The base call must run first so the Identity entities exist before this relationship
            // is added.
            base.OnModelCreating(builder);

            builder.Entity<ApplicationUser>().HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId);
        }
    }
}
