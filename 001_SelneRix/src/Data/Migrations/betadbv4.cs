/*
 * Adds three plain, non-unique indexes on the Registrations table's Email, Phone and
 * RegistrationDate columns, and drops the same three when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace SelneRix.Data.Migrations
{
    public partial class betadbv4 : Migration
    {
        /// <summary>
        /// Each index covers one column, so lookups by one of these fields can use it without a
        /// scan of the whole table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_Registrations_Email",
                table: "Registrations",
                column: "Email");

            migrationBuilder.CreateIndex(
                name: "IX_Registrations_Phone",
                table: "Registrations",
                column: "Phone");

            migrationBuilder.CreateIndex(
                name: "IX_Registrations_RegistrationDate",
                table: "Registrations",
                column: "RegistrationDate");
        }

        /// <summary>
        /// Indexes are dropped by name, so each name must match the one given to CreateIndex in Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Registrations_Email",
                table: "Registrations");

            migrationBuilder.DropIndex(
                name: "IX_Registrations_Phone",
                table: "Registrations");

            migrationBuilder.DropIndex(
                name: "IX_Registrations_RegistrationDate",
                table: "Registrations");
        }
    }
}
