/*
 * Exports an event's registrations to a spreadsheet. The constructor keeps the event and the
 * database context. GenerateDocument queries that event's registrations with their routes, writes
 * a bold Czech header row and one twelve-column row per registration, and saves the workbook into
 * the caller's stream.
 */
using SelneRix.Models;
using SelneRix.Data;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;

namespace SelneRix.Tools
{
    /// <summary>
    /// Writes the current registrations of an event into an .xlsx workbook.
    /// </summary>
    public class ExcelFileGenerator
    {
        private readonly Event _event;
        private readonly SelneRixDbContext _context;

        public ExcelFileGenerator(Event @event, SelneRixDbContext context)
        {
            _event = @event;
            _context = context;
        }

        public void GenerateDocument(Stream stream)
        {
            // Read-only query ordered by RegistrationId, so rows follow the registration numbers.
            // Route is included so column 11 can show the route's name.
            var registrations = _context.Registrations.AsNoTracking().Include(p => p.Route)
                .Where(p => p.EventId == _event.EventId).OrderBy(p => p.RegistrationId).ToList();

            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Registrace");
                string[] header = { "Číslo registrace", "Jméno", "Příjmení", "Identifikační číslo", "E-mail", "Telefon", "Adresa",
                    "Datum narození", "Datum registrace", "Check-in", "Trasa", "Zaplaceno" };
                // ClosedXML cells are 1-based, hence i + 1.
                for (int i = 0; i < header.Length; i++)
                {
                    sheet.Cell(1, i + 1).Value = header[i];
                }

                // Data starts under the header, so the third registration lands in row 4.
                int row = 2;
                foreach (var r in registrations)
                {
                    sheet.Cell(row, 1).Value = r.RegistrationId;
                    sheet.Cell(row, 2).Value = r.Name;
                    sheet.Cell(row, 3).Value = r.Surname;
                    sheet.Cell(row, 4).Value = r.IdentificationNumber;
                    sheet.Cell(row, 5).Value = r.Email;
                    sheet.Cell(row, 6).Value = r.Phone;
                    sheet.Cell(row, 7).Value = r.Address;
                    sheet.Cell(row, 8).Value = r.BirthDate;
                    sheet.Cell(row, 9).Value = r.RegistrationDate;
                    sheet.Cell(row, 10).Value = r.CheckInDate;
                    // The null-conditional avoids dereferencing a missing route, since RouteId is
                    // nullable.
                    sheet.Cell(row, 11).Value = r.Route?.Name;
                    sheet.Cell(row, 12).Value = r.AmountPaid;
                    row++;
                }

                sheet.Row(1).Style.Font.Bold = true;
                // Saving must happen inside the using block, before the workbook is disposed. The
                // stream belongs to the caller.
                workbook.SaveAs(stream);
            }
        }
    }
}
