/*
 * Lists, creates and edits events, manages their external links and exports their registrations as
 * an xlsx file, all through the EF context. Events can be administered by users with the admin
 * role or by users listed in EventAdministrators, matched against the "sub" claim. Index and All
 * build filtered queries and share GetListData, which pages them 20 at a time. Create and the Edit
 * POST share AddAdministratorsToEvent to bring administrator rows in line with the submitted ids
 * before SaveChanges. The user list for the drop-downs is read with a raw Npgsql query against a
 * separate database.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SelneRix.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;
using SelneRix.Models;
using System.Security.Claims;
using SelneRix.Models.EventsViewModels;
using Microsoft.Extensions.Logging;
using System.IO;
using Npgsql;
using SelneRix.Tools;
using Microsoft.Extensions.Configuration;

namespace SelneRix.Controllers
{
    /// <summary>
    /// Every action needs the admin or web role unless it overrides this, and antiforgery tokens
    /// are checked automatically on unsafe HTTP methods such as POST.
    /// </summary>
    [Authorize(Roles = "admin,web")]
    [AutoValidateAntiforgeryToken]
    public class EventsController : Controller
    {
        /// <summary>
        /// Also handed to ExcelFileGenerator when building the registration export.
        /// </summary>
        private readonly SelneRixDbContext _context;
        /// <summary>
        /// Only used to read the "UserDatabaseConnection" connection string in GetUsers.
        /// </summary>
        private readonly IConfigurationRoot _configuration;

        public EventsController(SelneRixDbContext context, IConfigurationRoot configuration)
        {
            _context = context;
            _configuration = configuration;
        }

        /// <summary>
        /// Vrací akce patřící nebo spojené s "aktuálním" uživatelem (tj. uživatel má právo administrovat danou akci.)
        /// </summary>
        /// <param name="searchString">
        /// Volitelný parametr, pokud je předaný, filtruje se podle stringu.
        /// </param>
        /// <returns>Stránka se seznamem akcí administrovaných uživatelem.</returns>
        public IActionResult Index(int page = 1, string searchString="", bool notFound = false)
        {
            // The page is stored 1-based, as the user sees it, before being converted to a
            // zero-based index below.
            ViewData["Page"] = page;
            ViewData["CurrentFilter"] = searchString;
            ViewData["NotFound"] = notFound;
            ViewData["Title"] = "Moje akce";
            // Converts to the zero-based index used by Skip: page 1 becomes 0, and 0 or a negative
            // page is clamped to 0.
            page--;
            if (page < 0)
            {
                page = 0;
            }
            // Only events listing the current user as an administrator are shown, whatever the
            // user's role.
            var eventsContext= _context.Events.Where(p=>p.Administrators.Any(x=>x.UserId==UserId));

            if (!String.IsNullOrEmpty(searchString))
            {
                eventsContext= eventsContext.Where(p => p.Name.Contains(searchString));
            }
            // The page count is taken from the filtered query: 41 matching events give 41 / 20.0 =
            // 2.05, rounded up to 3 pages, and no events give 0.
            ViewBag.MaxPage = Math.Ceiling(eventsContext.Count() / 20.0);
            

            // Rendered with the "All" view, so both lists share one template.
            List<ListEventsViewModel> vals = GetListData(page, eventsContext);
            return View("All", vals);
        }

        private static List<ListEventsViewModel> GetListData(int page, IQueryable<Event> eventsContext)
        {
            // Sorts newest start first and skips page * 20 rows, so index 2 skips 40. The counts
            // are projected inside the database query, the result is materialized with ToList, and
            // only then is it mapped to view models in memory. A page past the end yields an empty
            // list.
            return eventsContext.OrderByDescending(p => p.Start).Skip(page * 20).Take(20).Select(p => new { RegistrationCount = p.Registrations.Count(), AdministratorCount = p.Administrators.Count(), p }).ToList().Select(p => new ListEventsViewModel()
            {
                EventId = p.p.EventId,
                Name = p.p.Name,
                RegistrationCount = p.RegistrationCount,
                AdministratorCount = p.AdministratorCount,
                Start = p.p.Start,
                End = p.p.End
            }).ToList();
        }

        /// <summary>
        /// Vrací všechny akce registrované  v systému.
        /// </summary>
        /// <param name="searchString">
        /// Volitelný parametr, pokud je předaný, filtruje se podle stringu.
        /// </param>
        /// <returns>Stránka se seznamem akcí v databázi.</returns>
        [Authorize(Roles = "admin")]
        public IActionResult All(int page = 1, string searchString = "", bool notFound = false)
        {
            ViewData["CurrentFilter"] = searchString;
            ViewData["NotFound"] = notFound;
            ViewData["Title"] = "Všechny akce";
            // ViewBag wraps ViewData, so this sets the same "Page" key that Index sets.
            ViewBag.Page = page;
            page--;
            if (page < 0)
            {
                page = 0;
            }
            // No administrator filter here, because this action is restricted to the admin role.
            var eventsContext = _context.Events.AsQueryable();

            if (!String.IsNullOrEmpty(searchString))
            {
                eventsContext = eventsContext.Where(p => p.Name.Contains(searchString));
            }
            ViewBag.MaxPage = Math.Ceiling(eventsContext.Count() / 20.0);
            

            // Uses the default view for this action.
            var vals = GetListData(page, eventsContext);
            return View(vals);
        }

        /// <summary>
        /// Stránka umožňující editaci akce daného administrátora nebo celé Administrace v případě uživatele s rolí "admin".
        /// </summary>
        /// <param name="id">Id akce k editaci.</param>
        /// <param name="saved">Parametr, který se předává pokud ukládání proběhlo úspěšně</param>
        /// <returns>Stránka pro editaci akce.</returns>
        [HttpGet]
        public IActionResult Edit(int id, bool saved = false)
        {
            // Loaded without tracking because it is only read; administrators and links are
            // included for the form.
            Event @event = _context.Events.AsNoTracking().Include(p => p.Administrators).Include(p => p.ExternalLinks).Where(p => p.EventId == id).FirstOrDefault();
            if (@event == null)
            {
                return NotFoundResult();
            }
            if (!UserHasAccess(@event.EventId))
            {
                // Denied access gives a 401 here, while the POST returns Forbid.
                return new UnauthorizedResult();
            }
            // Type is passed as the enum member name so it matches the Value of the GetEventTypes
            // items.
            EditEventViewModel model = new EditEventViewModel
            {
                Id = @event.EventId,
                Administrators = @event.Administrators.Select(p => p.UserId).ToList(),
                ContactEmail = @event.ContactEmail,
                ContactName = @event.ContactName,
                ContactOther = @event.ContactOther,
                ContactPhone = @event.ContactPhone,
                Description = @event.Description,
                End = @event.End,
                Name = @event.Name,
                Start = @event.Start,
                Type = Enum.GetName(typeof(Event.EventType),@event.Type),
                Venue = @event.Venue,
                WebPage = @event.Webpage,
                ExternalLinks = @event.ExternalLinks,
                RegistrationsCount = _context.Events.Where(p => p.EventId == id).Select(p=>p.Registrations.Count).FirstOrDefault()
            };


            // The drop-down lists must be filled on every render of the form, including failed
            // POSTs.
            ViewBag.Users = GetUsers();
            ViewBag.EventTypes = GetEventTypes();
            ViewBag.Saved = saved;

            return View(model);
        }

        [HttpPost]
        public IActionResult Edit(int id, EditEventViewModel model)
        {
            // Loaded tracked together with Administrators so changes can be saved, and looked up
            // by model.Id rather than the route id.
            Event ev = _context.Events.Include(p=>p.Administrators).Where(p => p.EventId == model.Id).FirstOrDefault();
            if (ModelState.IsValid)
            {
                if (ev == null)
                {
                    return NotFoundResult();
                }

                if (!UserHasAccess(ev.EventId))
                {
                    return Forbid();
                }
                ev.ContactEmail = model.ContactEmail;
                ev.ContactName = model.ContactName;
                ev.ContactOther = model.ContactOther;
                ev.ContactPhone = model.ContactPhone;
                ev.Description = model.Description;
                ev.End = model.End;
                ev.Start = model.Start;
                ev.Name = model.Name;
                // Type arrives as the enum name from the drop-down and is parsed back to
                // EventType.
                ev.Type = (Event.EventType)Enum.Parse(typeof(Event.EventType), model.Type);
                ev.Venue = model.Venue;
                ev.Webpage = model.WebPage;

                // Marks every stored administrator row of this event as Deleted. EF returns the
                // same tracked instances held in ev.Administrators, so AddAdministratorsToEvent
                // can restore the kept ones to Unchanged.
                foreach (var item in _context.EventAdministrators.Where(p => p.EventId == ev.EventId))
                {
                    _context.Entry(item).State = EntityState.Deleted;
                }

                AddAdministratorsToEvent(model, ev);

                try
                {
                    // Redirects to the GET Edit with saved=true so the page can confirm the save.
                    _context.SaveChanges();
                    return RedirectToAction(nameof(Edit), new { Id = model.Id, saved= true });
                }
                catch (Exception e)
                {
                    // Any save error is shown as a model-level message and the form is re-rendered
                    // with the posted values.
                    ModelState.AddModelError(string.Empty, e.Message);
                    ViewBag.Users = GetUsers();
                    ViewBag.EventTypes = GetEventTypes();
                    return View(model);
                }
            }
            else
            {
                ViewBag.Users = GetUsers();
                ViewBag.EventTypes = GetEventTypes();

                return View(model);
            }
        }

        /// <summary>
        /// Stránka na vytvoření nové akce (pouze uživatel s rolí "admin")
        /// </summary>
        /// <returns>Stránka s vytvářením akce</returns>
        [HttpGet]
        [Authorize(Roles = "admin")]
        public IActionResult Create()
        {
            // New events default to starting today and ending tomorrow.
            var model = new CreateEventViewModel() { Start = DateTime.Today, End = DateTime.Today.AddDays(1) };

            ViewBag.Users = GetUsers();
            ViewBag.EventTypes = GetEventTypes();
            return View(model);
        }

        [HttpPost]
        [Authorize(Roles="admin")]
        public IActionResult Create(CreateEventViewModel model)
        {
            if (ModelState.IsValid)
            {
                var e = new Event()
                {
                    ContactEmail = model.ContactEmail,
                    ContactName = model.ContactName,
                    ContactOther = model.ContactOther,
                    ContactPhone = model.ContactPhone,
                    Description = model.Description,
                    End = model.End,
                    Start = model.Start,
                    Name = model.Name,
                    Type = (Event.EventType)Enum.Parse(typeof(Event.EventType), model.Type),
                    Venue = model.Venue,
                    Webpage = model.WebPage
                };

                // Adds an EventAdministrator for each selected user id, so these rows are inserted
                // together with the event.
                AddAdministratorsToEvent(model, e);


                _context.Events.Add(e);
                try
                {
                    _context.SaveChanges();
                    // EventId is read after SaveChanges, so it carries the key assigned on insert.
                    return RedirectToAction(nameof(Edit), new { Id = e.EventId });
                }
                catch (Exception e1)
                {
                    ModelState.AddModelError(string.Empty, e1.Message);
                    ViewBag.Users = GetUsers();
                    ViewBag.EventTypes = GetEventTypes();
                    return View(model);
                }
            }
            else
            {
                ViewBag.Users = GetUsers();
                ViewBag.EventTypes = GetEventTypes();
                return View(model);
            }
        }

        /// <summary>
        /// Makes ev.Administrators match model.Administrators. Every current row is marked Deleted,
        /// then each requested id is either found and reset to Unchanged or added as a new row. For
        /// example, existing {A,B} and requested {B,C} end as A deleted, B kept and C inserted. A
        /// null list removes them all.
        /// </summary>
        private void AddAdministratorsToEvent(CreateEventViewModel model, Event ev)
        {
            foreach (var admin in ev.Administrators)
            {
                _context.Entry(admin).State = EntityState.Deleted;
            }

            if (model.Administrators != null)
            {
                foreach (string adminId in model.Administrators)
                {
                    EventAdministrator admin = ev.Administrators.Where(p => p.UserId == adminId).FirstOrDefault();

                    if (admin == null)
                    {
                        ev.Administrators.Add(new EventAdministrator() { UserId = adminId });
                    }
                    else
                    {
                        // Resetting to Unchanged cancels the Deleted mark, so a kept administrator
                        // is neither removed nor re-inserted.
                        _context.Entry(admin).State = EntityState.Unchanged;
                    }
                }
            }
        }

        /// <summary>
        /// Public page needing no login; external links are included for display.
        /// </summary>
        [AllowAnonymous]
        public IActionResult Details(int id)
        {
            Event item = _context
                .Events
                .Include(p=>p.ExternalLinks)
                .Where(p => p.EventId == id)
                .FirstOrDefault();
            if (item == null)
            {
                return NotFoundResult();
            }

            return View(item);
        }

        /// <summary>
        /// Reads every row of AspNetUsers from the database named by "UserDatabaseConnection". Text
        /// is the user name, and Value is the Id that ends up in EventAdministrator.UserId. This
        /// runs on every form render.
        /// </summary>
        private List<SelectListItem> GetUsers()
        {
            // The using blocks dispose the connection and command even if reading throws.
            using (NpgsqlConnection conn = new NpgsqlConnection(_configuration.GetConnectionString("UserDatabaseConnection")))
            {
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT \"Id\", \"UserName\" FROM \"AspNetUsers\";";
                    conn.Open();
                    List<SelectListItem> list = new List<SelectListItem>();
                    using (NpgsqlDataReader reader=cmd.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            // Ordinals follow the SELECT order: 0 is Id and 1 is UserName.
                            list.Add(new SelectListItem() { Text = reader.GetString(1), Value = reader.GetString(0) });
                        }
                    }

                    conn.Close();
                    return list;
                }
            }
        }

        /// <summary>
        /// Three fixed types, with the enum name as Value so the POST actions can parse it back.
        /// "Other" is preselected.
        /// </summary>
        private List<SelectListItem> GetEventTypes()
        {
            return new List<SelectListItem>()
            {
                new SelectListItem(){Value=Enum.GetName(typeof(Event.EventType), Event.EventType.Other), Text="Jiný", Selected=true},
                new SelectListItem(){Value=Enum.GetName(typeof(Event.EventType), Event.EventType.Organisational), Text="Organizační"},
                new SelectListItem(){Value=Enum.GetName(typeof(Event.EventType), Event.EventType.Walk), Text="Pochod"}
            };
        }


        /// <summary>
        /// Zpracovává požadavek na smazání externího odkazu.
        /// </summary>
        /// <param name="id">Id externího odkazu ke smazání</param>
        /// <param name="eventId">Id akce na kterou se má přesměrovat</param>
        /// <returns>Stránka pro editaci dané akce, na kterou se přesměrovává.</returns>
        [HttpPost]
        public IActionResult ExternalLinksDelete(int id=0, int eventId=0)
        {

            // The link is only found if the caller has the admin role or administers the event
            // owning the link, with both checks done in the query. Otherwise nothing is deleted.
            var originalExternalLink = _context.ExternalLinks.Include(p => p.Event).ThenInclude(p=>p.Administrators).Where(p=> p.ExternalLinkId == id && (User.IsInRole("admin") || p.Event.Administrators.Any(x=>x.UserId==UserId)))
        .FirstOrDefault();
            if (originalExternalLink != null)
            {
                _context.Entry(originalExternalLink).State = EntityState.Deleted;
                _context.SaveChanges();
            }

            // Redirects whether or not a link was deleted; eventId only chooses the redirect
            // target.
            return RedirectToAction(nameof(Edit), new { Id = eventId });
        }

        /// <summary>
        /// Zpracovává požadavek na přidání externího odkazu k dané akci.
        /// </summary>
        /// <param name="id">Id akce ke které se má externí odkaz přidat</param>
        /// <param name="url">Url externího odkazu</param>
        /// <param name="description">Popis externího odkazu</param>
        /// <returns>Stránka pro editaci dané akce, na kterou se přesměrovává.</returns>
        [HttpPost]
        public IActionResult ExternalLinksAdd(int id=0, string url=null, string description="")
        {
            // Description and URL must both be non-blank and the URL must be an absolute http or
            // https address. Otherwise the request just redirects.
            if (!string.IsNullOrWhiteSpace(description) &&!string.IsNullOrWhiteSpace(url) && IsWebUrl(url))
            {
                // Same access rule as ExternalLinksDelete, evaluated in the query.
                var @event = _context.Events.Where(p => p.EventId == id && (User.IsInRole("admin") || p.Administrators.Any(x => x.UserId == UserId))).FirstOrDefault();
                if(@event != null)
                {
                    var ex = new ExternalLink()
                    {
                        Description = description,
                        URL = url
                    };

                    // Adding to the tracked event's collection makes SaveChanges insert the link
                    // with this event as its owner.
                    @event.ExternalLinks.Add(ex);
                    _context.SaveChanges();
                }
                
            }
            return RedirectToAction(nameof(Edit), new { Id = id });
        }

        /// <summary>
        /// Vytvoří .Xlsx soubor s aktuálními registracemi na danou akci.
        /// </summary>
        /// <param name="id">Identifikační číslo akce.</param>
        /// <returns>.Xlsx soubor s list akcí.</returns>
        [HttpGet]
        public IActionResult RegistrationXlsx(int id)
        {
            // A missing event redirects to Index without the notFound flag used elsewhere.
            var @event = _context.Events.Where(p => p.EventId == id).FirstOrDefault();
            if (@event == null)
            {
                return RedirectToAction(nameof(Index));
            }
            if (!UserHasAccess(@event.EventId))
            {
                return Forbid();
            }

            // The whole workbook is built in memory before being returned.
            var stream = new MemoryStream();

            ExcelFileGenerator fileGenerator = new ExcelFileGenerator(@event, _context);
            fileGenerator.GenerateDocument(stream);
            stream.Flush();
            // Rewinds the stream; otherwise the response would be read from the end and come out
            // empty.
            stream.Seek(0,SeekOrigin.Begin);
            // The download is named after the event.
            return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", @event.Name+".xlsx");
            
        }

        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == "http" || uri.Scheme == "https");
        }

        /// <summary>
        /// Missing events lead to a redirect to Index with notFound=true instead of a 404 response.
        /// </summary>
        private IActionResult NotFoundResult()
        {
            return RedirectToAction(nameof(Index), new {notFound=true });
        }

        /// <summary>
        /// Property, které vrací právě přihlášeného uživatele.
        /// </summary>
        /// <value>Id přihlášeného uživatele</value>
        private string UserId => User.Claims.Where(p => p.Type == "sub")?.FirstOrDefault()?.Value;

        /// <summary>
        /// Metoda, zjišťující zdali konkrétní uživatel má právo na editaci konkrétně čudné akce nebo má roli administrátora.
        /// </summary>
        /// <param name="eventId">Id editované akce.</param>
        /// <returns><b>True</b> Akce je editována buď administrátorem nebo má uživatel roli administrátora.</returns>
        private bool UserHasAccess(int eventId) => User.IsInRole("admin") || _context.EventAdministrators.Any(p => p.EventId == eventId && p.UserId == UserId);
    }
}
