/*
 * Builds the first database schema for the event model as an Entity Framework Core migration for
 * PostgreSQL through Npgsql. Up creates eleven tables, starting with Events and adding each table
 * only after the tables its foreign keys point to, then adds secondary indexes. Down drops the
 * same eleven tables in reverse dependency order. Most child tables reference Events with
 * cascading deletes, so removing an event lets the database remove its routes, checkpoints,
 * services and links. Registrations and CheckpointPasses use composite keys that include EventId.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using SelneRix.Data;

namespace SelneRix.Data.Migrations
{
    [DbContext(typeof(SelneRixDbContext))]
    [Migration("20170505183916_betadbv1")]
    public partial class betadbv1 : Migration
    {
        /// <summary>
        /// Annotation key the Npgsql provider reads on a column. Paired with SerialColumn on each
        /// single-column id below, it makes PostgreSQL generate the value, so inserts into those
        /// tables can leave the id out.
        /// </summary>
        private const string Strategy = "Npgsql:ValueGenerationStrategy";

        /// <summary>
        /// Parents are created before children because a foreign key can only be declared against a
        /// table that already exists. Moving a CreateTable above its target, for example
        /// Registrations above Routes, would make the migration fail.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Events is the table the others key back to. Name, Start, End and Type are required,
            // while the contact, venue and web fields may be null.
            migrationBuilder.CreateTable(
                name: "Events",
                columns: table => new
                {
                    EventId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    ContactEmail = table.Column<string>(nullable: true),
                    ContactName = table.Column<string>(nullable: true),
                    ContactOther = table.Column<string>(nullable: true),
                    ContactPhone = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    End = table.Column<DateTime>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Start = table.Column<DateTime>(nullable: false),
                    Type = table.Column<byte>(nullable: false),
                    Venue = table.Column<string>(nullable: true),
                    Webpage = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Events", x => x.EventId));

            // Holds one row per user per event. The composite key rejects adding the same user to
            // the same event twice but lets one user administer many events. Rows go away with
            // their event through the cascade.
            migrationBuilder.CreateTable(
                name: "EventAdministrators",
                columns: table => new
                {
                    EventId = table.Column<int>(nullable: false),
                    UserId = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventAdministrators", x => new { x.EventId, x.UserId });
                    table.ForeignKey("FK_EventAdministrators_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                });

            // Both Description and URL are required, so a link row cannot be stored without either
            // one.
            migrationBuilder.CreateTable(
                name: "ExternalLinks",
                columns: table => new
                {
                    ExternalLinkId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    Description = table.Column<string>(nullable: false),
                    EventId = table.Column<int>(nullable: false),
                    URL = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalLinks", x => x.ExternalLinkId);
                    table.ForeignKey("FK_ExternalLinks_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                });

            // Latitude and Longitude are nullable, so a checkpoint can exist before it has
            // coordinates.
            migrationBuilder.CreateTable(
                name: "Checkpoints",
                columns: table => new
                {
                    CheckpointId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    Description = table.Column<string>(nullable: true),
                    EventId = table.Column<int>(nullable: false),
                    Latitude = table.Column<double>(nullable: true),
                    Longitude = table.Column<double>(nullable: true),
                    Name = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Checkpoints", x => x.CheckpointId);
                    table.ForeignKey("FK_Checkpoints_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                });

            // Length is nullable, so a route can be defined before its distance is known.
            migrationBuilder.CreateTable(
                name: "Routes",
                columns: table => new
                {
                    RouteId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    Description = table.Column<string>(nullable: true),
                    EventId = table.Column<int>(nullable: false),
                    Length = table.Column<double>(nullable: true),
                    Name = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Routes", x => x.RouteId);
                    table.ForeignKey("FK_Routes_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                });

            // Countable and Required are non-null flags, so every service row must state both.
            migrationBuilder.CreateTable(
                name: "Services",
                columns: table => new
                {
                    ServiceId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    Countable = table.Column<bool>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    EventId = table.Column<int>(nullable: false),
                    Name = table.Column<string>(nullable: false),
                    Required = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Services", x => x.ServiceId);
                    table.ForeignKey("FK_Services_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                });

            // Options belong to a service rather than directly to an event, so deleting an event
            // reaches them through the cascade on Services. Price is required and Capacity may be
            // null.
            migrationBuilder.CreateTable(
                name: "ServiceOptions",
                columns: table => new
                {
                    ServiceOptionId = table.Column<int>(nullable: false).Annotation(Strategy, NpgsqlValueGenerationStrategy.SerialColumn),
                    Capacity = table.Column<int>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    Price = table.Column<decimal>(nullable: false),
                    ServiceId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceOptions", x => x.ServiceOptionId);
                    table.ForeignKey("FK_ServiceOptions_Services_ServiceId", x => x.ServiceId, "Services", "ServiceId", onDelete: ReferentialAction.Cascade);
                });

            // RegistrationId has no value-generation annotation, so the caller must supply it.
            // Because the key is the pair, it only has to be unique within its event: event 3
            // registration 1 and event 4 registration 1 can both exist, but a second event 3
            // registration 1 cannot.
            migrationBuilder.CreateTable(
                name: "Registrations",
                columns: table => new
                {
                    EventId = table.Column<int>(nullable: false),
                    RegistrationId = table.Column<int>(nullable: false),
                    Address = table.Column<string>(nullable: true),
                    AmountPaid = table.Column<decimal>(nullable: false),
                    BirthDate = table.Column<DateTime>(nullable: true),
                    CheckInDate = table.Column<DateTime>(nullable: true),
                    Email = table.Column<string>(nullable: true),
                    IdentificationNumber = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: false),
                    Phone = table.Column<string>(nullable: true),
                    RegistrationDate = table.Column<DateTime>(nullable: false),
                    RouteId = table.Column<int>(nullable: true),
                    Surname = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Registrations", x => new { x.EventId, x.RegistrationId });
                    table.ForeignKey("FK_Registrations_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                    // Restrict stops a route from being deleted while any registration still
                    // points at it. RouteId is nullable, so a registration with no route is
                    // allowed.
                    table.ForeignKey("FK_Registrations_Routes_RouteId", x => x.RouteId, "Routes", "RouteId", onDelete: ReferentialAction.Restrict);
                });

            // The key allows one pass per registration per checkpoint. Recording the same
            // registration at the same checkpoint again collides with the key instead of adding a
            // second time.
            migrationBuilder.CreateTable(
                name: "CheckpointPasses",
                columns: table => new
                {
                    RegistrationId = table.Column<int>(nullable: false),
                    EventId = table.Column<int>(nullable: false),
                    CheckpointId = table.Column<int>(nullable: false),
                    Time = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CheckpointPasses", x => new { x.RegistrationId, x.EventId, x.CheckpointId });
                    table.ForeignKey("FK_CheckpointPasses_Checkpoints_CheckpointId", x => x.CheckpointId, "Checkpoints", "CheckpointId", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey("FK_CheckpointPasses_Events_EventId", x => x.EventId, "Events", "EventId", onDelete: ReferentialAction.Cascade);
                    // Columns are listed in the same order as the Registrations key, (EventId,
                    // RegistrationId), which is not this table's key order. Deleting a
                    // registration removes its passes.
                    table.ForeignKey("FK_CheckpointPasses_Registrations_EventId_RegistrationId", x => new { x.EventId, x.RegistrationId },
                        "Registrations", new[] { "EventId", "RegistrationId" }, onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RouteCheckpoints",
                columns: table => new
                {
                    RouteId = table.Column<int>(nullable: false),
                    Order = table.Column<int>(nullable: false),
                    CheckpointId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The key is the position on the route, not the checkpoint. Route 5 can list
                    // checkpoint 9 at Order 0 and again at Order 3, but two checkpoints cannot
                    // share one Order on the same route.
                    table.PrimaryKey("PK_RouteCheckpoints", x => new { x.RouteId, x.Order });
                    table.ForeignKey("FK_RouteCheckpoints_Checkpoints_CheckpointId", x => x.CheckpointId, "Checkpoints", "CheckpointId", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey("FK_RouteCheckpoints_Routes_RouteId", x => x.RouteId, "Routes", "RouteId", onDelete: ReferentialAction.Cascade);
                });

            // Constraints come from the SelectedServicesConstraints member of this class instead
            // of an inline lambda. The table is created last, so every table created above already
            // exists when those constraints are applied. Count and ServiceOptionId are required.
            migrationBuilder.CreateTable(
                name: "SelectedServices",
                columns: table => new
                {
                    EventId = table.Column<int>(nullable: false),
                    RegistrationId = table.Column<int>(nullable: false),
                    ServiceId = table.Column<int>(nullable: false),
                    Count = table.Column<int>(nullable: false),
                    ServiceOptionId = table.Column<int>(nullable: false)
                },
                constraints: SelectedServicesConstraints);

            // The indexes cover foreign-key columns used by joins and by the lookups that
            // cascading deletes make. Columns that already lead a primary key, such as EventId in
            // EventAdministrators and Registrations or RouteId in RouteCheckpoints, get no extra
            // index because the key's own index serves them.
            migrationBuilder.CreateIndex("IX_ExternalLinks_EventId", "ExternalLinks", "EventId");
            migrationBuilder.CreateIndex("IX_Checkpoints_EventId", "Checkpoints", "EventId");
            migrationBuilder.CreateIndex("IX_CheckpointPasses_CheckpointId", "CheckpointPasses", "CheckpointId");
            // The CheckpointPasses key leads with RegistrationId, so this index follows the
            // Registrations key order to back that composite foreign key.
            migrationBuilder.CreateIndex("IX_CheckpointPasses_EventId_RegistrationId", "CheckpointPasses", new[] { "EventId", "RegistrationId" });
            // CreateIndex is non-unique here, so two registrations may share an identification
            // number or both leave it null. The index only speeds lookups by that column.
            migrationBuilder.CreateIndex("IX_Registrations_IdentificationNumber", "Registrations", "IdentificationNumber");
            migrationBuilder.CreateIndex("IX_Registrations_RouteId", "Registrations", "RouteId");
            migrationBuilder.CreateIndex("IX_Routes_EventId", "Routes", "EventId");
            migrationBuilder.CreateIndex("IX_RouteCheckpoints_CheckpointId", "RouteCheckpoints", "CheckpointId");
            migrationBuilder.CreateIndex("IX_SelectedServices_ServiceId", "SelectedServices", "ServiceId");
            migrationBuilder.CreateIndex("IX_SelectedServices_ServiceOptionId", "SelectedServices", "ServiceOptionId");
            migrationBuilder.CreateIndex("IX_SelectedServices_EventId_RegistrationId", "SelectedServices", new[] { "EventId", "RegistrationId" });
            migrationBuilder.CreateIndex("IX_Services_EventId", "Services", "EventId");
            migrationBuilder.CreateIndex("IX_ServiceOptions_ServiceId", "ServiceOptions", "ServiceId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The order reverses Up so that each table is dropped before the tables it references,
            // such as Registrations before Routes and Events last. Dropping a referenced table
            // while a foreign key still points at it would fail.
            foreach (var table in new[] { "SelectedServices", "RouteCheckpoints", "CheckpointPasses", "Registrations", "ServiceOptions",
                "Services", "Routes", "Checkpoints", "ExternalLinks", "EventAdministrators", "Events" })
            {
                // Dropping a table also removes its keys and indexes, so Down needs no separate
                // DropIndex calls for the indexes created in Up.
                migrationBuilder.DropTable(table);
            }
        }
    }
}
