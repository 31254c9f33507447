/*
 * Changes the primary key of the SelectedServices table from (RegistrationId, ServiceId) to
 * (EventId, RegistrationId, ServiceId), and drops the separate (EventId, RegistrationId) index
 * that the wider key now makes redundant. Down puts back the two-column key and the index.
 * BuildTargetModel describes the whole entity model as it stands after Up, and Entity Framework
 * compares against that description when it builds the next migration. In both directions the old
 * key is dropped before the new one is added, because a table holds only one primary key and both
 * keys use the same constraint name.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using SelneRix.Data;


namespace SelneRix.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to its context, and Entity Framework orders
    /// migrations by the string id in the Migration attribute.
    /// </summary>
    [DbContext(typeof(SelneRixDbContext))]
    [Migration("20170509201556_betadbv2")]
    public class betadbv2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This must run first, because the AddPrimaryKey below reuses the name
            // "PK_SelectedServices" and a table cannot hold two primary keys.
            migrationBuilder.DropPrimaryKey("PK_SelectedServices",table:"SelectedServices",schema:null);
            // The new key starts with EventId and RegistrationId, so its own unique index already
            // serves lookups on those two columns, including the composite foreign key to
            // Registrations. That leaves this index redundant.
            migrationBuilder.DropIndex("IX_SelectedServices_EventId_RegistrationId",table:"SelectedServices",schema:null);
            // Existing rows always satisfy the wider key, because every pair of rows already
            // differed in (RegistrationId, ServiceId). After this step, rows such as (event 1,
            // registration 5, service 2) and (event 3, registration 5, service 2) can both be
            // stored.
            migrationBuilder.AddPrimaryKey("PK_SelectedServices",table:"SelectedServices",columns:new[]{"EventId","RegistrationId","ServiceId"},schema:null);

        }

        /// <summary>
        /// Reverses Up in the opposite order of dependence: it drops the wide key, restores the
        /// narrow key, then recreates the index.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropPrimaryKey("PK_SelectedServices",table:"SelectedServices",schema:null);
            // This fails if data written after Up holds two rows with the same RegistrationId and
            // ServiceId but different EventId, such as the pair (1, 5, 2) and (3, 5, 2). Such rows
            // must be removed before rolling back.
            migrationBuilder.AddPrimaryKey("PK_SelectedServices",table:"SelectedServices",columns:new[]{"RegistrationId","ServiceId"},schema:null);
            // Recreates the non-unique index that Up removed, because the restored key starts with
            // RegistrationId and cannot serve lookups that lead with EventId.
            migrationBuilder.CreateIndex("IX_SelectedServices_EventId_RegistrationId",table:"SelectedServices",columns:new[]{"EventId","RegistrationId"});

        }

        /// <summary>
        /// Entities are named by string rather than by CLR type, so this snapshot keeps describing
        /// the schema at this point even if the model classes change later.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // With the serial strategy, int key properties marked ValueGeneratedOnAdd get
            // database-assigned values on insert.
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "1.1.1");

            modelBuilder.Entity("SelneRix.Models.Event", b =>
                {
                    // This is the only key column here, and the database numbers it.
                    b.Property<int>("EventId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ContactEmail");

                    b.Property<string>("ContactName");

                    b.Property<string>("ContactOther");

                    b.Property<string>("ContactPhone");

                    b.Property<string>("Description");

                    b.Property<DateTime>("End");

                    // IsRequired makes the column NOT NULL. The other string columns accept null.
                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<DateTime>("Start");

                    b.Property<byte>("Type");

                    b.Property<string>("Venue");

                    b.Property<string>("Webpage");

                    b.HasKey("EventId");

                    b.ToTable("Events");
                });

            // Has no generated value, and its composite key (EventId, UserId) lets a user be
            // listed at most once per event.
            modelBuilder.Entity("SelneRix.Models.EventAdministrator", b =>
                {
                    b.Property<int>("EventId");

                    b.Property<string>("UserId");

                    b.HasKey("EventId", "UserId");

                    b.ToTable("EventAdministrators");
                });

            modelBuilder.Entity("SelneRix.Models.ExternalLink", b =>
                {
                    b.Property<int>("ExternalLinkId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description")
                        .IsRequired();

                    b.Property<int>("EventId");

                    b.Property<string>("URL")
                        .IsRequired();

                    b.HasKey("ExternalLinkId");

                    // Indexes the foreign key column so that per-event lookups and cascade deletes
                    // from Events don't scan the whole table.
                    b.HasIndex("EventId");

                    b.ToTable("ExternalLinks");
                });

            modelBuilder.Entity("SelneRix.Models.Checkpoint", b =>
                {
                    b.Property<int>("CheckpointId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<int>("EventId");

                    // Latitude and Longitude are nullable, so a checkpoint can exist without
                    // coordinates.
                    b.Property<double?>("Latitude");

                    b.Property<double?>("Longitude");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.HasKey("CheckpointId");

                    b.HasIndex("EventId");

                    b.ToTable("Checkpoints");
                });

            modelBuilder.Entity("SelneRix.Models.CheckpointPass", b =>
                {
                    b.Property<int>("RegistrationId");

                    b.Property<int>("EventId");

                    b.Property<int>("CheckpointId");

                    b.Property<DateTime>("Time");

                    b.HasKey("RegistrationId", "EventId", "CheckpointId");

                    b.HasIndex("CheckpointId");

                    b.HasIndex("EventId", "RegistrationId");

                    b.ToTable("CheckpointPasses");
                });

            modelBuilder.Entity("SelneRix.Models.Registration", b =>
                {
                    b.Property<int>("EventId");

                    // No ValueGeneratedOnAdd, so every insert must supply this value. It is unique
                    // only together with EventId.
                    b.Property<int>("RegistrationId");

                    b.Property<string>("Address");

                    b.Property<decimal>("AmountPaid");

                    b.Property<DateTime?>("BirthDate");

                    b.Property<DateTime?>("CheckInDate");

                    b.Property<string>("Email");

                    b.Property<string>("IdentificationNumber");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<string>("Phone");

                    b.Property<DateTime>("RegistrationDate");

                    b.Property<int?>("RouteId");

                    b.Property<string>("Surname")
                        .IsRequired();

                    b.HasKey("EventId", "RegistrationId");

                    b.HasIndex("IdentificationNumber");

                    b.HasIndex("RouteId");

                    b.ToTable("Registrations");
                });

            modelBuilder.Entity("SelneRix.Models.Route", b =>
                {
                    b.Property<int>("RouteId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<int>("EventId");

                    b.Property<double?>("Length");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.HasKey("RouteId");

                    b.HasIndex("EventId");

                    b.ToTable("Routes");
                });

            // Keyed by (RouteId, Order), so each position on a route holds exactly one checkpoint.
            // The same checkpoint may still appear at several positions or on several routes.
            modelBuilder.Entity("SelneRix.Models.RouteCheckpoint", b =>
                {
                    b.Property<int>("RouteId");

                    b.Property<int>("Order");

                    b.Property<int>("CheckpointId");

                    b.HasKey("RouteId", "Order");

                    b.HasIndex("CheckpointId");

                    b.ToTable("RouteCheckpoints");
                });

            modelBuilder.Entity("SelneRix.Models.SelectedService", b =>
                {
                    b.Property<int>("EventId");

                    b.Property<int>("RegistrationId");

                    b.Property<int>("ServiceId");

                    b.Property<int>("Count");

                    b.Property<int>("ServiceOptionId");

                    // Matches the key that Up creates, so each registration holds at most one row
                    // per service. The chosen option and quantity are kept in ServiceOptionId and
                    // Count.
                    b.HasKey("EventId", "RegistrationId", "ServiceId");

                    // No index on (EventId, RegistrationId) is listed, because the key's leading
                    // columns cover it, which matches the index dropped in Up.
                    b.HasIndex("ServiceId");

                    b.HasIndex("ServiceOptionId");

                    b.ToTable("SelectedServices");
                });

            modelBuilder.Entity("SelneRix.Models.Service", b =>
                {
                    b.Property<int>("ServiceId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Countable");

                    b.Property<string>("Description");

                    b.Property<int>("EventId");

                    b.Property<string>("Name")
                        .IsRequired();

                    b.Property<bool>("Required");

                    b.HasKey("ServiceId");

                    b.HasIndex("EventId");

                    b.ToTable("Services");
                });

            modelBuilder.Entity("SelneRix.Models.ServiceOption", b =>
                {
                    b.Property<int>("ServiceOptionId")
                        .ValueGeneratedOnAdd();

                    // Nullable, so an option can have no capacity value.
                    b.Property<int?>("Capacity");

                    b.Property<string>("Name");

                    b.Property<decimal>("Price");

                    b.Property<int>("ServiceId");

                    b.HasKey("ServiceOptionId");

                    b.HasIndex("ServiceId");

                    b.ToTable("ServiceOptions");
                });

            // From here on, the relationships are configured. Every one cascades on delete except
            // Registration to Route, so deleting an Event removes its dependent rows in every
            // table that references it.
            modelBuilder.Entity("SelneRix.Models.EventAdministrator", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("Administrators")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("SelneRix.Models.ExternalLink", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("ExternalLinks")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("SelneRix.Models.Checkpoint", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("Checkpoints")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A pass depends on three parents, and deleting any of them deletes the pass. Deleting
            // an event reaches passes both directly through EventId and through its registrations.
            modelBuilder.Entity("SelneRix.Models.CheckpointPass", b =>
                {
                    b.HasOne("SelneRix.Models.Checkpoint", "Checkpoint")
                        .WithMany()
                        .HasForeignKey("CheckpointId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany()
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A composite foreign key, because Registrations is keyed by (EventId,
                    // RegistrationId), and the pass shares its EventId column with the direct
                    // Event relationship.
                    b.HasOne("SelneRix.Models.Registration", "Registration")
                        .WithMany("CheckpointPasses")
                        .HasForeignKey("EventId", "RegistrationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("SelneRix.Models.Registration", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("Registrations")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Unlike the other relationships, no OnDelete is given. Together with the
                    // nullable RouteId, this makes the registration-to-route link optional.
                    b.HasOne("SelneRix.Models.Route", "Route")
                        .WithMany()
                        .HasForeignKey("RouteId");
                });

            modelBuilder.Entity("SelneRix.Models.Route", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("Routes")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("SelneRix.Models.RouteCheckpoint", b =>
                {
                    b.HasOne("SelneRix.Models.Checkpoint", "Checkpoint")
                        .WithMany()
                        .HasForeignKey("CheckpointId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("SelneRix.Models.Route", "Route")
                        .WithMany("RouteCheckpoints")
                        .HasForeignKey("RouteId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // EventId appears in two foreign keys, to Events directly and, together with
            // RegistrationId, to Registrations. So a selected service always belongs to a
            // registration of the same event.
            modelBuilder.Entity("SelneRix.Models.SelectedService", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany()
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("SelneRix.Models.Service", "Service")
                        .WithMany("SelectedServices")
                        .HasForeignKey("ServiceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // ServiceOptionId is a non-nullable int, so every selected service must name
                    // an option. Deleting that option deletes the selection.
                    b.HasOne("SelneRix.Models.ServiceOption", "ServiceOption")
                        .WithMany("SelectedServices")
                        .HasForeignKey("ServiceOptionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // These foreign key columns are the first two columns of this table's primary
                    // key, which is why Up could drop the separate index on them.
                    b.HasOne("SelneRix.Models.Registration", "Registration")
                        .WithMany("SelectedServices")
                        .HasForeignKey("EventId", "RegistrationId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("SelneRix.Models.Service", b =>
                {
                    b.HasOne("SelneRix.Models.Event", "Event")
                        .WithMany("Services")
                        .HasForeignKey("EventId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Options cascade from their Service, and selections cascade from both the Service and
            // the option, so deleting a Service removes both levels.
            modelBuilder.Entity("SelneRix.Models.ServiceOption", b =>
                {
                    b.HasOne("SelneRix.Models.Service", "Service")
                        .WithMany("ServiceOptions")
                        .HasForeignKey("ServiceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
