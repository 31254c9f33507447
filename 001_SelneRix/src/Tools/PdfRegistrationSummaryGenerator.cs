/*
 * Renders one registration's participation record as an A4 PDF written into a caller-supplied
 * stream. GeneratePdfFile adds a title and creation time, then a borderless two-column table. Its
 * left column stacks participant details over ordered services with payment totals, and its right
 * column lists route checkpoints with pass times and route statistics. The sections read the
 * registration's Event, Route with its checkpoints, SelectedServices and CheckpointPasses
 * directly, so those must be loaded before the call. The database context is queried only to rank
 * the participant against others on the same event and route.
 */
using SelneRix.Models;
using SelneRix.Data;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelneRix.Tools
{
    public class PdfRegistrationSummaryGenerator
    {
        private readonly Registration _registration;
        private readonly SelneRixDbContext _context;

        /// <summary>
        /// Each instance builds its own Helvetica fonts with the Cp1250 (Central European) encoding
        /// so the Czech labels and names keep their diacritics; they are not embedded, and bold
        /// comes from the bold base font rather than the style flag.
        /// </summary>
        private readonly Font FONT_H1 = new Font(BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, "Cp1250", false), 18, Font.NORMAL);
        private readonly Font FONT_H2 = new Font(BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, "Cp1250", false), 15, Font.NORMAL);
        private readonly Font FONT_NORMAL = new Font(BaseFont.CreateFont(BaseFont.HELVETICA, "Cp1250", false), 10, Font.NORMAL);
        private readonly Font FONT_BOLD = new Font(BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, "Cp1250", false), 10, Font.NORMAL);

        /// <summary>
        /// Only stores the references; no data is read until GeneratePdfFile runs.
        /// </summary>
        public PdfRegistrationSummaryGenerator(Registration registration, SelneRixDbContext context)
        {
            _registration = registration;
            _context = context;
        }

        /// <summary>
        /// Writes the whole document into stream: the writer must be attached before Open, the
        /// header goes first, and closing the document finishes the PDF before the writer is
        /// closed. Margins are 25 points left and right and 30 top and bottom.
        /// </summary>
        public void GeneratePdfFile(System.IO.Stream stream)
        {
            Document doc = new Document(PageSize.A4, 25, 25, 30, 30);

            // Create a PdfWriter that will draw the PDF
            PdfWriter pdfWriter = PdfWriter.GetInstance(doc, stream);

            doc.Open();
            WritePdfHeader(doc);

            // Two equal columns at full width; the two cells added below fill exactly one row,
            // left then right.
            PdfPTable pageTable = new PdfPTable(new float[] { 1f, 1f })
            {
                WidthPercentage = 100,
                SpacingBefore = 10f
            };
            pageTable.DefaultCell.Border = Rectangle.NO_BORDER;

            PdfPTable colTable1 = new PdfPTable(new float[] { 1f })
            {
                WidthPercentage = 100,
            };
            pageTable.DefaultCell.Border = Rectangle.NO_BORDER;
            colTable1.DefaultCell.Border = Rectangle.NO_BORDER;

            var infoTable = GetInfoTable();
            var checkPointsTable = GetCheckpointsTable();
            var serviceTable = GetServicesTable();

            colTable1.AddCell(new PdfPCell(infoTable) { Border = Rectangle.NO_BORDER });
            // The services table sits under the participant details in the same left column, 15
            // points lower.
            colTable1.AddCell(new PdfPCell(serviceTable) { Border = Rectangle.NO_BORDER, PaddingTop = 15 });

            pageTable.AddCell(colTable1);
            pageTable.AddCell(checkPointsTable);

            doc.Add(pageTable);

            doc.Close();
            pdfWriter.Close();
        }

        /// <summary>
        /// Lists ordered services with quantity and unit price in a 6 : 2 : 2.5 width ratio, then a
        /// nested summary of total, paid and outstanding amounts spanning all three columns.
        /// </summary>
        private PdfPTable GetServicesTable()
        {
            PdfPTable serviceTable = new PdfPTable(new float[] { 6f, 2f, 2.5f });
            serviceTable.DefaultCell.Border = Rectangle.NO_BORDER;
            serviceTable.WidthPercentage = 100;
            serviceTable.AddCell(new PdfPCell(new Phrase("Objednané služby", FONT_H2)) { Colspan = 3, Border = Rectangle.NO_BORDER, PaddingBottom = 5 });
            serviceTable.AddCell(new PdfPCell(new Phrase("Název", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });
            serviceTable.AddCell(new PdfPCell(new Phrase("Množství", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });
            serviceTable.AddCell(new PdfPCell(new Phrase("Cena za j.", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });

            foreach (var service in _registration.SelectedServices)
            {
                // The option name is appended only when it has visible text, e.g. service
                // "T-shirt" with option "XL" shows as "T-shirt - XL"; ServiceOption and its
                // Service must be loaded.
                var serviceName = service.ServiceOption.Service.Name;
                if (!String.IsNullOrWhiteSpace(service.ServiceOption.Name))
                    serviceName += " - " + service.ServiceOption.Name;
                serviceTable.AddCell(new PdfPCell(new Phrase(serviceName, FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
                serviceTable.AddCell(new PdfPCell(new Phrase(service.Count.ToString(), FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
                serviceTable.AddCell(new PdfPCell(new Phrase(service.ServiceOption.Price.ToString() + " Kč", FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
            }

            // Label/value pairs in a 1 : 2 ratio; cells added as bare phrases take the default
            // cell's settings, so they have no border and align to the top.
            var priceTable = new PdfPTable(new float[] { 1f, 2f });
            priceTable.DefaultCell.Border = Rectangle.NO_BORDER;
            priceTable.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;

            // Total is quantity times unit price summed over all lines, e.g. 2 × 150 + 1 × 300 =
            // 600, and 0 when nothing was ordered; the outstanding amount below is this total
            // minus AmountPaid and goes negative on overpayment.
            var price = _registration.SelectedServices.Sum(p => p.Count * p.ServiceOption.Price);

            priceTable.AddCell(new PdfPCell(new Phrase("Celkem", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            priceTable.AddCell(new Phrase(price.ToString() + " Kč", FONT_NORMAL));
            priceTable.AddCell(new PdfPCell(new Phrase("Uhrazeno", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            priceTable.AddCell(new Phrase(_registration.AmountPaid.ToString() + " Kč", FONT_NORMAL));
            priceTable.AddCell(new PdfPCell(new Phrase("Zbývá zaplatit", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            priceTable.AddCell(new Phrase((price - _registration.AmountPaid).ToString() + " Kč", FONT_NORMAL));

            serviceTable.AddCell(new PdfPCell(priceTable) { Colspan = 3, Border = Rectangle.NO_BORDER, PaddingTop = 5 });

            return serviceTable;
        }

        /// <summary>
        /// Builds the checkpoint list for the registration's route in Order sequence, showing each
        /// pass time or a blank cell, then a summary of route name, length, total time, average
        /// speed and overall placement where the data allow it.
        /// </summary>
        private PdfPTable GetCheckpointsTable()
        {
            PdfPTable checkPointTable = new PdfPTable(new float[] { 0.75f, 4f, 3f });
            checkPointTable.DefaultCell.Border = Rectangle.NO_BORDER;
            checkPointTable.WidthPercentage = 100;

            checkPointTable.AddCell(new PdfPCell(new Phrase("Průchody stanovišti", FONT_H2)) { Colspan = 3, Border = Rectangle.NO_BORDER, PaddingBottom = 5 });

            checkPointTable.AddCell(new PdfPCell(new Phrase("#", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });
            checkPointTable.AddCell(new PdfPCell(new Phrase("Název", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });
            checkPointTable.AddCell(new PdfPCell(new Phrase("Čas průchodu", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.BOTTOM_BORDER });

            CheckpointPass startPass = null;
            CheckpointPass finishPass = null;
            int i = 0;
            // Without a route the list is empty, so only the header rows and an empty summary
            // remain.
            var routeCheckpoints = _registration.Route?.RouteCheckpoints ?? new List<RouteCheckpoint>();
            // c marks the last position; with a single checkpoint index 0 is both start and
            // finish, gets both suffixes, and the total time comes out zero.
            int c = routeCheckpoints.Count;
            var missedSomething = false;
            foreach (var checkpoint in routeCheckpoints.OrderBy(p => p.Order))
            {
                checkPointTable.AddCell(new PdfPCell(new Phrase(checkpoint.Order.ToString(), FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
                string title = checkpoint.Checkpoint.Name;

                if (i == 0)
                {
                    title += " (start)";
                }
                if (i == c - 1)
                {
                    title += " (cíl)";
                }

                checkPointTable.AddCell(new PdfPCell(new Phrase(title, FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
                // Only the first pass recorded at this checkpoint is used; a missing pass leaves
                // the time blank and blocks the placement calculation below.
                var pass = _registration.CheckpointPasses.Where(p => p.CheckpointId == checkpoint.CheckpointId).FirstOrDefault();
                if (pass != null)
                {
                    checkPointTable.AddCell(new PdfPCell(new Phrase(pass.Time.ToString("dd.MM.yyy HH:mm:ss"), FONT_NORMAL)) { HorizontalAlignment = Element.ALIGN_LEFT, Border = Rectangle.TOP_BORDER });
                }
                else
                {
                    missedSomething = true;
                    checkPointTable.AddCell(new PdfPCell() { Border = Rectangle.TOP_BORDER });
                }

                // Start and finish passes are remembered by position, so they stay null if the
                // first or last checkpoint was not passed.
                if (i == 0)
                {
                    startPass = pass;
                }
                if (i == c - 1)
                {
                    finishPass = pass;
                }
                i++;
            }

            var tableOfInfo = new PdfPTable(new float[] { 1f, 2f });
            tableOfInfo.DefaultCell.Border = Rectangle.NO_BORDER;
            tableOfInfo.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;

            // Route rows appear only when a route exists; the length row also needs a recorded
            // length.
            if (_registration.Route != null)
            {
                tableOfInfo.AddCell(new PdfPCell(new Phrase("Trasa", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                tableOfInfo.AddCell(new Phrase(_registration.Route.Name, FONT_NORMAL));
                if (_registration.Route.Length.HasValue)
                {
                    tableOfInfo.AddCell(new PdfPCell(new Phrase("Délka trasy", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                    tableOfInfo.AddCell(new Phrase(_registration.Route.Length.Value.ToString() + " km", FONT_NORMAL));
                }
            }
            // Both passes existing implies a route was present, since they come from its
            // checkpoints, so Route is not null below. Example: start 08:00:00 and finish 11:30:00
            // give 03:30:00; with a 42 km route the average speed is 42 / 3.5 = 12 km/h.
            if (startPass != null && finishPass != null)
            {
                tableOfInfo.AddCell(new PdfPCell(new Phrase("Celkový čas", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                var time = finishPass.Time.Subtract(startPass.Time);
                tableOfInfo.AddCell(new Phrase(time.ToString(), FONT_NORMAL));

                if (_registration.Route.Length.HasValue)
                {
                    tableOfInfo.AddCell(new PdfPCell(new Phrase("Průměrná rychlost", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                    tableOfInfo.AddCell(new Phrase((_registration.Route.Length.Value / time.TotalHours).ToString() + " km/h", FONT_NORMAL));
                }

                // Placement is shown only when every checkpoint on the route has a pass.
                if (!missedSomething)
                {
                    tableOfInfo.AddCell(new PdfPCell(new Phrase("Celkové pořadí", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                    var order = CalculateOrder(startPass, finishPass, time);
                    tableOfInfo.AddCell(new Phrase(order.ToString() + ".", FONT_NORMAL));
                }
            }


            checkPointTable.AddCell(new PdfPCell(tableOfInfo) { Colspan = 3, Border = Rectangle.NO_BORDER, PaddingTop = 5 });

            return checkPointTable;
        }

        /// <summary>
        /// Ranks this registration among all on the same event and route whose pass count equals
        /// this one's, by elapsed time between the start and finish checkpoints; rank is 1 plus the
        /// number of strictly faster registrations, so equal times share a place.
        /// </summary>
        private int CalculateOrder(CheckpointPass first, CheckpointPass last, TimeSpan time)
        {
            // Passes are ordered by registration so that a registration's start and finish arrive
            // next to each other, whichever of the two comes first.
            var resultsForComparison = _context.CheckpointPasses.Where(p => p.EventId == _registration.EventId &&
                                                                  (p.CheckpointId == first.CheckpointId || p.CheckpointId == last.CheckpointId) &&
                                                                  p.Registration.RouteId == _registration.RouteId &&
                                                                  p.Registration.CheckpointPasses.Count == _registration.CheckpointPasses.Count)
                                                              .OrderBy(p => p.RegistrationId);

            // The latest start and latest finish seen; a comparison happens only when both belong
            // to the same registration, which given the ordering occurs as a registration's second
            // relevant pass arrives.
            CheckpointPass tempFirst = null;
            CheckpointPass tempFinish = null;
            var order = 1;
            foreach (var checkpoint in resultsForComparison)
            {
                if (checkpoint.CheckpointId == first.CheckpointId)
                {
                    tempFirst = checkpoint;
                }
                else if (checkpoint.CheckpointId == last.CheckpointId)
                {
                    tempFinish = checkpoint;
                }

                if (tempFirst != null && tempFinish != null && tempFinish.RegistrationId == tempFirst.RegistrationId)
                {
                    // Example: other durations 3:00, 3:30 and 4:00 against ours of 3:30 count only
                    // the 3:00, giving rank 2; this registration's own pair, when returned, is
                    // equal rather than shorter, so it does not raise the rank.
                    if (tempFinish.Time.Subtract(tempFirst.Time) < time)
                    {
                        order++;
                    }
                }
            }

            return order;
        }

        /// <summary>
        /// Participant details as right-aligned labels beside values; name, registration number and
        /// registration date always appear, the others only when set.
        /// </summary>
        private PdfPTable GetInfoTable()
        {
            PdfPTable infoTable = new PdfPTable(new float[] { 1f, 2f });
            infoTable.WidthPercentage = 100;
            infoTable.DefaultCell.Border = Rectangle.NO_BORDER;
            infoTable.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;

            infoTable.AddCell(new PdfPCell(new Phrase("Účastník", FONT_H2)) { Colspan = 2, Border = Rectangle.NO_BORDER, PaddingBottom = 5 });
            infoTable.AddCell(new PdfPCell(new Phrase("Jméno a přijmení", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            // Name and surname joined by a single space.
            infoTable.AddCell(new Phrase(String.Format("{0} {1}",
                    _registration.Name,
                    _registration.Surname), FONT_NORMAL));

            if (_registration.BirthDate != null)
            {
                infoTable.AddCell(new PdfPCell(new Phrase("Datum narození", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                infoTable.AddCell(new Phrase(_registration.BirthDate?.ToString("dd.MM.yyyy"), FONT_NORMAL));
            }

            infoTable.AddCell(new PdfPCell(new Phrase("Číslo registrace", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            infoTable.AddCell(new Phrase(_registration.RegistrationId.ToString(), FONT_NORMAL));
            infoTable.AddCell(new PdfPCell(new Phrase("Datum registrace", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
            infoTable.AddCell(new Phrase(_registration.RegistrationDate.ToString("dd.MM.yyyy HH:mm"), FONT_NORMAL));

            if (!String.IsNullOrEmpty(_registration.IdentificationNumber))
            {
                infoTable.AddCell(new PdfPCell(new Phrase("Číslo průkazu", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                infoTable.AddCell(new Phrase(_registration.IdentificationNumber, FONT_NORMAL));
            }

            if (!String.IsNullOrEmpty(_registration.Email))
            {
                infoTable.AddCell(new PdfPCell(new Phrase("Email", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                infoTable.AddCell(new Phrase(_registration.Email, FONT_NORMAL));
            }
            if (!String.IsNullOrEmpty(_registration.Phone))
            {
                infoTable.AddCell(new PdfPCell(new Phrase("Telefon", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                infoTable.AddCell(new Phrase(_registration.Phone, FONT_NORMAL));
            }
            if (!String.IsNullOrEmpty(_registration.Address))
            {
                infoTable.AddCell(new PdfPCell(new Phrase("Adresa", FONT_BOLD)) { HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.NO_BORDER });
                infoTable.AddCell(new Phrase(_registration.Address, FONT_NORMAL));
            }


            return infoTable;
        }

        /// <summary>
        /// Adds the title with the event name, so Event must be loaded, and the generation time
        /// from the server's local clock.
        /// </summary>
        private void WritePdfHeader(Document document)
        {
            document.Add(new Paragraph(String.Format("Záznam o účasti na akci - {0}", _registration.Event.Name), FONT_H1));
            document.Add(new Paragraph("Vytvořeno dne " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"), FONT_BOLD));
        }
    }
}
