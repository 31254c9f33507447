/*
 * Configures the Entity Framework Core model for the event data by exposing a set per entity and,
 * in OnModelCreating, replacing convention keys with composite ones and adding lookup indexes.
 * Registration is keyed by event and registration id together, so any dependent that points at a
 * registration must carry both columns as its foreign key.
 */
using SelneRix.Models;
using Microsoft.EntityFrameworkCore;

namespace SelneRix.Data
{
    public class SelneRixDbContext : DbContext
    {
        public SelneRixDbContext(DbContextOptions<SelneRixDbContext> options)
            : base(options)
        {
        }

        public DbSet<Event> Events { get; set; }
        public DbSet<ExternalLink> ExternalLinks { get; set; }

        public DbSet<Checkpoint> Checkpoints { get; set; }
        public DbSet<CheckpointPass> CheckpointPasses { get; set; }
        public DbSet<Registration> Registrations { get; set; }
        public DbSet<Route> Routes { get; set; }
        public DbSet<RouteCheckpoint> RouteCheckpoints { get; set; }
        public DbSet<SelectedService> SelectedServices { get; set; }
        public DbSet<Service> Services { get; set; }
        public DbSet<ServiceOption> ServiceOptions { get; set; }
        public DbSet<EventAdministrator> EventAdministrators { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // These indexes are not marked unique, so two registrations may share an email, phone
            // or identification number.
            modelBuilder.Entity<Registration>().HasIndex(p => p.IdentificationNumber);
            modelBuilder.Entity<Registration>().HasIndex(p => p.Email);
            modelBuilder.Entity<Registration>().HasIndex(p => p.Phone);
            modelBuilder.Entity<Registration>().HasIndex(p => p.RegistrationDate);

            // One pass row per registration, event and checkpoint; recording the same checkpoint
            // twice for a registration collides on this key.
            modelBuilder.Entity<CheckpointPass>().HasKey(p => new
            {
                p.RegistrationId,
                p.EventId,
                p.CheckpointId
            });

            modelBuilder.Entity<Registration>().HasKey(p => new { p.EventId, p.RegistrationId });

            // Keying on route and position lets a route hold one checkpoint per Order value.
            modelBuilder.Entity<RouteCheckpoint>().HasKey(p => new { p.RouteId, p.Order });

            modelBuilder.Entity<SelectedService>().HasKey(p => new { p.EventId, p.RegistrationId, p.ServiceId });

            // The foreign key lists EventId before RegistrationId to match the order of
            // Registration's composite key, which Entity Framework Core pairs column by column.
            modelBuilder.Entity<SelectedService>()
                .HasOne(p => p.Registration).WithMany(p => p.SelectedServices)
                .HasForeignKey(p => new { p.EventId, p.RegistrationId });

            modelBuilder.Entity<CheckpointPass>()
                .HasOne(p => p.Registration).WithMany(p => p.CheckpointPasses)
                .HasForeignKey(p => new { p.EventId, p.RegistrationId });

            modelBuilder.Entity<EventAdministrator>().HasKey(p => new { p.EventId, p.UserId });
        }
    }
}
