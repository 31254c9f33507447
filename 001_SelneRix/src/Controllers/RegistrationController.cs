/*
 * Serves the staff-facing screens for one event's registrations: a paged search list, a detail
 * view and PDF summary, a lookup that leads to recording a payment, editing personal data, and
 * adding, changing or removing the services a registration has chosen. Every action that reads or
 * writes an event's data first asks UserHasAccess, which lets admins through and otherwise needs
 * an EventAdministrators row linking the signed-in user to that event. The service actions share
 * one private routine, AddServiceUsingModel, which checks that the option belongs to the service
 * and event, enforces option capacity and then saves. That routine reports failures through two
 * private exceptions, which each action turns into a redirect flag or a form error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.RegistrationViewModels;
using SelneRix.Services;
using SelneRix.Tools;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace SelneRix.Controllers
{
    /// <summary>
    /// Only users in the admin or web role reach any action; the per-event check in UserHasAccess
    /// narrows this further for the web role. The antiforgery attribute makes every POST here need
    /// a valid token.
    /// </summary>
    [Authorize(Roles = "admin,web")]
    [AutoValidateAntiforgeryToken]
    
    public class RegistrationController : Controller
    {
        private readonly SelneRixDbContext _context;

        private readonly IViewRenderService _viewRenderService;

        public RegistrationController(SelneRixDbContext context, IViewRenderService viewRenderService)
        {
            _context = context;
            _viewRenderService = viewRenderService;
        }

        /// <summary>
        /// Filters the event's registrations by an optional case-insensitive prefix search over
        /// five fields, then returns one page of 20 rows ordered by registration id.
        /// </summary>
        public IActionResult Index(int eventId, string searchString, int page = 1)
        {
            ViewData["CurrentFilter"] = searchString;

            // A missing event gives 404 before the access check, so an unknown id reports not
            // found even to a user without rights.
            var evnt = _context.Events.Where(p => p.EventId == eventId).FirstOrDefault();

            if (evnt == null)
            {
                return NotFound();
            }

            ViewBag.EventName = evnt.Name;
            ViewBag.EventId = evnt.EventId;
            // The page number goes to the view as requested, before the clamp below; zero or
            // negative values are only corrected for the query.
            ViewBag.Page = page;

            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            if (page <= 0)
            {
                page = 1;
            }

            // Ordering by id keeps Skip/Take paging stable between requests.
            var registrations = _context.Registrations
                .OrderBy(p => p.RegistrationId)
                .Where(p => p.EventId == eventId);

            if (!string.IsNullOrWhiteSpace(searchString))
            {
                searchString = searchString.ToLower();

                // A row matches when any of identification number, name, surname, email or phone
                // starts with the lowered search text; for example "nov" matches the surname
                // "Novák".
                registrations = registrations.Where(p => p.IdentificationNumber.ToLower().StartsWith(searchString)
                    || p.Name.ToLower().StartsWith(searchString)
                    || p.Surname.ToLower().StartsWith(searchString)
                    || p.Email.ToLower().StartsWith(searchString)
                    || p.Phone.ToLower().StartsWith(searchString));
            }

            // Counted after filtering, so the page count reflects the search; 45 matches give
            // ceil(45/20) = 3 pages.
            ViewBag.MaxPage = Math.Ceiling((double)registrations.Count() / 20);

            // Page 3 with 45 matches skips 40 rows and takes the remaining 5.
            registrations = registrations.Skip((page - 1) * 20).Take(20);

            return View(registrations.ToList());
        }

        /// <summary>
        /// The two flags only steer the view: one shows the payment form, the other reports a
        /// rejected amount from AssignPayment.
        /// </summary>
        [HttpGet]
        public IActionResult Details(int eventId, int registrationId, bool assignPayment = false,
            bool invalidAmount = false)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            var registration = GetRegistrationDetails(eventId, registrationId);

            if (registration == null)
            {
                // An unknown registration sends the user back to the event's list instead of a
                // 404.
                return RedirectToAction(nameof(Index), new {eventId});
            }

            ViewBag.AssignPayment = assignPayment;
            ViewBag.InvalidAmount = invalidAmount;

            return View(registration);
        }

        /// <summary>
        /// Loads one registration of the given event with everything the detail view and the PDF
        /// use: the route and its checkpoints, the chosen services with option and service,
        /// checkpoint passes and the event. Returns null when nothing matches.
        /// </summary>
        private Registration GetRegistrationDetails(int eventId, int registrationId)
        {
            return _context.Registrations.Where(p => p.EventId == eventId && p.RegistrationId == registrationId)
                .Include(p => p.Route)
                .ThenInclude(p => p.RouteCheckpoints)
                .ThenInclude(p => p.Checkpoint)
                .Include(p => p.SelectedServices)
                .ThenInclude(p => p.ServiceOption)
                .ThenInclude(p => p.Service)
                .Include(p => p.CheckpointPasses)
                .Include(p => p.Event)
                .FirstOrDefault();
        }
        
        /// <summary>
        /// Builds the registration summary PDF in memory and sends it as a download named after the
        /// event and registration id.
        /// </summary>
        [HttpGet]
        public IActionResult SummaryPdf(int eventId, int registrationId)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }
            
            var registration = GetRegistrationDetails(eventId, registrationId);

            if (registration == null)
            {
                return NotFound();
            }

            var ms = new MemoryStream();
            var pdfGenerator = new PdfRegistrationSummaryGenerator(registration, _context);
            pdfGenerator.GeneratePdfFile(ms);
            // The generator leaves the stream positioned at its end; rewinding is needed or the
            // response would send no bytes.
            ms.Seek(0, SeekOrigin.Begin);
            return File(ms, "application/pdf", $"{registration.Event.Name}_registrace_{registration.RegistrationId}.pdf");
        }

        #region ManualAdd

        /// <summary>
        /// Shows the lookup form for manual payment entry; the three flags carry the outcome of the
        /// previous POST or of AssignPayment.
        /// </summary>
        [HttpGet]
        public IActionResult Find(bool notFound = false, bool denied = false, bool success = false)
        {
            var model = new FindRegistrationViewModel();

            ViewBag.NotFound = notFound;
            ViewBag.Denied = denied;
            ViewBag.Success = success;

            return View(model);
        }

        [HttpPost]
        public IActionResult Find(FindRegistrationViewModel model)
        {
            // Existence is checked before access, so a user sees "not found" for a missing
            // registration and "denied" only for an existing one of an event they cannot manage.
            if (ModelState.IsValid)
            {
                var exists = _context.Registrations.Any(p =>
                    p.EventId == model.EventId && p.RegistrationId == model.RegistrationId);

                if (!exists)
                {
                    ViewBag.NotFound = true;
                }
                else if (!UserHasAccess(model.EventId))
                {
                    ViewBag.Denied = true;
                }
                else
                {
                    // A found, permitted registration opens Details with the payment form shown.
                    return RedirectToAction(nameof(Details),
                        new {eventId = model.EventId, registrationId = model.RegistrationId, assignPayment = true});
                }
            }

            return View(model);
        }

        /// <summary>
        /// Adds a positive amount to a registration's paid total and returns to the lookup form.
        /// </summary>
        [HttpPost]
        public IActionResult AssignPayment(int eventId, int registrationId, decimal amount)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            // Zero or negative amounts are rejected before any database read and the user is
            // returned to the payment form with the error flag.
            if (amount <= 0)
            {
                return RedirectToAction(nameof(Details),
                    new {eventId, registrationId, assignPayment = true, invalidAmount = true});
            }

            var databaseRecord =
                _context.Registrations.Where(p => p.EventId == eventId && p.RegistrationId == registrationId)
                    .FirstOrDefault();

            if (databaseRecord == null)
            {
                return RedirectToAction(nameof(Find), new {notFound = true});
            }

            // The amount is added, not assigned: a record at 300 that receives 200 ends at 500.
            databaseRecord.AmountPaid += amount;

            _context.SaveChanges();

            return RedirectToAction(nameof(Find), new {success = true});
        }

        /// <summary>
        /// The signed-in user's id from the "sub" claim, or null when the claim is absent.
        /// </summary>
        private string UserId => User.Claims.Where(p => p.Type == "sub").FirstOrDefault()?.Value;
        
        /// <summary>
        /// Admins pass for every event; anyone else needs an EventAdministrators row pairing this
        /// event with their user id.
        /// </summary>
        private bool UserHasAccess(int eventId)
        {
            return User.IsInRole("admin") || _context.EventAdministrators.Any(p => p.EventId == eventId && p.UserId == UserId);
        }

        #endregion ManualAdd

        #region Edit

        /// <summary>
        /// Shows the edit form with the registration's data, its chosen services and the lists of
        /// routes and services that can still be picked.
        /// </summary>
        [HttpGet]
        public IActionResult Edit(int eventId, int registrationId, bool saved = false, bool noEdit = false,
            bool insufficientCapacity = false, bool notFound = false)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }


            var baseQuery = _context.Registrations.Where(p => p.EventId == eventId && p.RegistrationId == registrationId);

            // The projection reads only the fields the form needs, including the event name
            // through the navigation property.
            var model = baseQuery.Select(p => new EditRegistrationViewModel
                {
                    Address = p.Address,
                    EventId = p.EventId,
                    RegistrationDate = p.RegistrationDate,
                    BirthDate = p.BirthDate,
                    CheckInDate = p.CheckInDate,
                    Email = p.Email,
                    EventName = p.Event.Name,
                    Name = p.Name,
                    IdentificationNumber = p.IdentificationNumber,
                    Phone = p.Phone,
                    RegistrationId = p.RegistrationId,
                    SelectedRouteId = p.RouteId,
                    Surname = p.Surname
                })
                .FirstOrDefault();

            if (model == null)
            {
                return NotFound();
            }
            
            // Services must be filled before the collections are built, because the list of
            // available services leaves out those already in model.Services.
            GetRegistrationServices(baseQuery, model);

            GenerateCollectionsForEditRegistration(eventId, model);

            ViewBag.Saved = saved;
            ViewBag.NoEdit = noEdit;
            ViewBag.InsufficientCapacity = insufficientCapacity;
            ViewBag.NotFound = notFound;

            return View(model);
        }

        /// <summary>
        /// Fills data.Services with one item per service the matching registration has chosen:
        /// count, option name, service name and id, and whether it is required.
        /// </summary>
        private static void GetRegistrationServices(IQueryable<Registration> query, EditRegistrationViewModel data)
        {
            data.Services = query.Select(p => p.SelectedServices.Select(x => new EditRegistrationViewModel.ServiceListItem
                {
                    Count = x.Count,
                    SelectedOptionName = x.ServiceOption.Name,
                    ServiceName = x.Service.Name,
                    ServiceId = x.ServiceId,
                    Required = x.Service.Required
                })
                .ToList())
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds the route drop-down from the event's routes and the list of the event's services
        /// not yet chosen by this registration.
        /// </summary>
        private void GenerateCollectionsForEditRegistration(int eventId, EditRegistrationViewModel data)
        {
            data.AvailableRoutes = _context.Routes.Where(p => p.EventId == eventId)
                .Select(p => new SelectListItem
                {
                    Text = p.Name,
                    Value = p.RouteId.ToString()
                })
                .ToList();

            data.AvailableServices = _context.Services
                .Where(p => p.EventId == eventId)
                .Where(p => !data.Services
                    .Select(x => x.ServiceId)
                    .Contains(p.ServiceId))
                .Select(p => new SelectListItem
                {
                    Text = p.Name,
                    Value = p.ServiceId.ToString()
                })
                .ToList();
        }

        /// <summary>
        /// Saves edited personal data after checking that no other registration of the same event
        /// already uses the same identification number, email or phone.
        /// </summary>
        [HttpPost]
        public IActionResult Edit(int eventId, int registrationId, EditRegistrationViewModel model)
        {
            // Whitespace is stripped before the duplicate check and the save, so "123 456" and
            // "123456" compare as the same phone.
            model.Phone = model.Phone?.RemoveWhitespace();

            var baseQuery = _context.Registrations.Where(p => p.EventId == eventId && p.RegistrationId == registrationId);

            var reg = baseQuery.FirstOrDefault();

            if (reg == null)
            {
                return NotFound();
            }

            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            if (ModelState.IsValid)
            {
                // Each check skips a null field and excludes the edited registration itself.
                // Because of the else-if chain only the first duplicate found is reported.
                if (_context.Registrations.Any(p =>
                    p.EventId == reg.EventId && model.IdentificationNumber != null &&
                    p.IdentificationNumber == model.IdentificationNumber && p.RegistrationId != model.RegistrationId))
                {
                    ModelState.AddModelError(string.Empty, "Někdo se stejným identifikačním číslem už je na událost přihlášený");
                }
                else if (_context.Registrations.Any(p =>
                    p.EventId == reg.EventId && model.Email != null &&
                    p.Email == model.Email && p.RegistrationId != model.RegistrationId))
                {
                    ModelState.AddModelError(string.Empty, "Někdo se stejným emailem už je na událost přihlášený");
                }
                else if (_context.Registrations.Any(p =>
                    p.EventId == reg.EventId && model.Phone != null &&
                    p.Phone == model.Phone && p.RegistrationId != model.RegistrationId))
                {
                    ModelState.AddModelError(string.Empty, "Někdo se stejným telefonem už je na událost přihlášený");
                }
                else
                {
                    // Only the personal fields and route are copied onto the tracked entity;
                    // nothing else in the posted model is written.
                    CopyInfoToRegistration(model, reg);

                    try
                    {
                        _context.SaveChanges();
                        return RedirectToAction(nameof(Edit),
                            new {eventId = model.EventId, registrationId = model.RegistrationId, saved = true});
                    }
                    catch (Exception ex)
                    {
                        // A failed save shows the exception message on the form instead of an
                        // error page.
                        ModelState.AddModelError(string.Empty, ex.Message);
                    }
                }
            }

            // Services and drop-down lists are not posted back, so they are reloaded before the
            // form is shown again.
            GetRegistrationServices(baseQuery, model);

            GenerateCollectionsForEditRegistration(eventId, model);

            return View(model);
        }

        #region ManageServices

        /// <summary>
        /// Opens the form for adding one service to a registration. When the service is not
        /// countable and has exactly one option there is nothing to choose, so the option is added
        /// at once and the user goes straight back to Edit.
        /// </summary>
        [HttpGet]
        public IActionResult AddService(int registrationId, int eventId, int serviceId, bool ignoreCapacity = false)
        {
            if (!_context.Registrations.Any(p => p.RegistrationId == registrationId && p.EventId == eventId))
            {
                return NotFound();
            }

            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            var model = _context.Services.Where(p => p.ServiceId == serviceId)
                .Select(p => new AddServiceToRegistrationViewModel
                {
                    ServiceName = p.Name,
                    RegistrationId = registrationId,
                    EventId = eventId,
                    ServiceId = serviceId,
                    Countable = p.Countable,
                    SkipCapacityCheck = ignoreCapacity
                })
                .FirstOrDefault();

            if (model == null)
            {
                return NotFound();
            }

            model.AvailableOptions = GetAvailableServiceOption(serviceId);

            if (!model.Countable && model.AvailableOptions.Count() == 1)
            {
                model.Count = 1;
                // The option id is read back from the drop-down item's string value, which
                // GetAvailableServiceOption filled from the integer id.
                model.SelectedOptionId = int.Parse(model.AvailableOptions.ElementAt(0).Value);

                try
                {
                    AddServiceUsingModel(model);
                    return RedirectToAction(nameof(Edit), new {registrationId = model.RegistrationId, eventId = model.EventId});
                }
                catch (NotFoundException)
                {
                    return RedirectToAction(nameof(Edit), new { registrationId = model.RegistrationId, eventId = model.EventId, notFound = true });
                }
                catch (InsufficientCapacityException)
                {
                    return RedirectToAction(nameof(Edit), new { registrationId = model.RegistrationId, eventId = model.EventId, insufficientCapacity = true });
                }                
            }

            return View(model);
        }

        /// <summary>
        /// Opens the form for changing an already chosen service, preset with the selected option
        /// and count.
        /// </summary>
        public IActionResult EditService(int registrationId, int eventId, int serviceId)
        {
            if (!_context.Registrations.Any(p => p.RegistrationId == registrationId && p.EventId == eventId))
            {
                return NotFound();
            }

            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            var selector = _context.SelectedServices.Where(p =>
                p.RegistrationId == registrationId && p.EventId == eventId && p.ServiceId == serviceId).FirstOrDefault();

            // A service that the registration has not chosen cannot be edited and gives 404.
            if (selector == null)
            {
                return NotFound();
            }

            var model = _context.Services.Where(p => p.ServiceId == serviceId)
                .Select(p => new AddServiceToRegistrationViewModel
                {
                    ServiceName = p.Name,
                    RegistrationId = registrationId,
                    EventId = eventId,
                    ServiceId = serviceId,
                    Countable = p.Countable,
                    SelectedOptionId = selector.ServiceOptionId,
                    Count = selector.Count
                })
                .FirstOrDefault();

            if (model == null)
            {
                return NotFound();
            }

            model.AvailableOptions = GetAvailableServiceOption(serviceId);

            // With a single option and no count there is nothing to change, so Edit is shown with
            // the noEdit flag.
            if (!model.Countable && model.AvailableOptions.Count() == 1)
            {
                return RedirectToAction(nameof(Edit), new {noEdit = true, eventId, registrationId});
            }           

            return View(model);
        }

        /// <summary>
        /// Adds the chosen option from the form. A capacity shortfall shows the form again with an
        /// error; an option not belonging to the service and event sends the user to Edit with the
        /// notFound flag.
        /// </summary>
        [HttpPost]
        public IActionResult AddService(AddServiceToRegistrationViewModel model)
        {
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }

            // Zero is the unbound default, so it means no option was picked.
            if (model.SelectedOptionId == 0)
            {
                ModelState.AddModelError(string.Empty, "Nebyla zvolena možnost");
            }

            if (ModelState.IsValid)
            {
                if (!model.Countable)
                {
                    // Non-countable services always store a count of 1, whatever was posted.
                    model.Count = 1;
                }

                try
                {
                    AddServiceUsingModel(model);
                    return RedirectToAction(nameof(Edit), new {registrationId = model.RegistrationId, eventId = model.EventId});
                }
                catch (NotFoundException)
                {
                    return RedirectToAction(nameof(Edit), new { registrationId = model.RegistrationId, eventId = model.EventId, notFound = true });
                }
                catch (InsufficientCapacityException)
                {
                    ModelState.AddModelError(string.Empty, "Nedostatečná zbývající kapacita.");
                }
            }

            // The option list is not posted back and is reloaded before the form is shown again.
            model.AvailableOptions = GetAvailableServiceOption(model.ServiceId);

            return View(model);
        }

        /// <summary>
        /// Same flow as the AddService POST, but it calls AddServiceUsingModel in update mode so
        /// the existing selection is changed instead of a second one being added.
        /// </summary>
        [HttpPost]
        public IActionResult EditService(AddServiceToRegistrationViewModel model)
        {
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }

            if (model.SelectedOptionId == 0)
            {
                ModelState.AddModelError(string.Empty, "Nebyla zvolena možnost");
            }

            if (ModelState.IsValid)
            {
                if (!model.Countable)
                {
                    model.Count = 1;
                }

                try
                {
                    AddServiceUsingModel(model, true);
                    return RedirectToAction(nameof(Edit), new { registrationId = model.RegistrationId, eventId = model.EventId });
                }
                catch (NotFoundException)
                {
                    return RedirectToAction(nameof(Edit), new { registrationId = model.RegistrationId, eventId = model.EventId, notFound = true });
                }
                catch (InsufficientCapacityException)
                {
                    ModelState.AddModelError(string.Empty, "Nedostatečná zbývající kapacita.");
                }
            }

            model.AvailableOptions = GetAvailableServiceOption(model.ServiceId);

            return View(model);
        }

        /// <summary>
        /// Removes one chosen service from a registration; when no such selection exists nothing
        /// happens and the user still returns to Edit.
        /// </summary>
        [HttpPost]
        public IActionResult DeleteService(int eventId, int registrationId, int serviceId)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            var model = _context.SelectedServices.Where(p =>
                p.EventId == eventId && p.RegistrationId == registrationId && p.ServiceId == serviceId)
                .FirstOrDefault();
            

            if (model != null)
            {
                _context.Entry(model).State = EntityState.Deleted;
                _context.SaveChanges();
            }

            return RedirectToAction(nameof(Edit), new { eventId, registrationId });
        }

        /// <summary>
        /// Checks and stores a service selection. It throws NotFoundException when the option does
        /// not belong to the given service and event, and InsufficientCapacityException when a
        /// limited option lacks room. In update mode it changes the registration's existing
        /// selection, or adds one if none is found, and it always saves the changes.
        /// </summary>
        private void AddServiceUsingModel(AddServiceToRegistrationViewModel model, bool update = false)
        {
            // Matching option, service and event together rejects an option id taken from another
            // service or event.
            var option = _context.ServiceOptions.Where(p => p.ServiceOptionId == model.SelectedOptionId && p.ServiceId == model.ServiceId && p.Service.EventId == model.EventId)
                .FirstOrDefault();

            if (option == null)
            {
                throw new NotFoundException();
            }

            SelectedService selection = null;          

            if (update)
            {
                selection = _context.SelectedServices.Where(p =>
                    p.RegistrationId == model.RegistrationId && p.EventId == model.EventId && p.ServiceId == model.ServiceId).FirstOrDefault();
            }

            // Options without a capacity, or a request carrying SkipCapacityCheck, skip the count
            // entirely.
            if (option.Capacity != null && !model.SkipCapacityCheck)
            {
                var query = _context.SelectedServices.Where(p => p.ServiceOptionId == option.ServiceOptionId);

                if (update)
                {
                    // In update mode this registration's own use of the option is left out, so
                    // changing its count is measured only against the others.
                    query = query.Where(p => p.RegistrationId != model.RegistrationId);
                }

                // Countable services use up capacity by their summed counts, other services by one
                // per selection row.
                var currentlySelectedCount = model.Countable
                    ? query.Sum(p => p.Count)
                    : query.Count();

                var remainingCapacity = (option.Capacity - currentlySelectedCount) ?? option.Capacity;

                // With capacity 10 and 7 already taken by others, a request for 4 exceeds the
                // remaining 3 and throws; a request for 3 passes.
                if (model.Count > remainingCapacity)
                {
                    throw new InsufficientCapacityException();
                }
            }

            if (update && selection != null)
            {
                selection.Count = model.Count;
                selection.ServiceOptionId = option.ServiceOptionId;
            }
            else
            {
                _context.SelectedServices.Add(new SelectedService
                {
                    Count = model.Count,
                    RegistrationId = model.RegistrationId,
                    ServiceOptionId = option.ServiceOptionId,
                    ServiceId = model.ServiceId,
                    EventId = model.EventId
                });
            }

            _context.SaveChanges();
        }

        /// <summary>
        /// Returns the service's options as drop-down items with the option id as value, already
        /// loaded into a list so later Count and ElementAt calls do not query again.
        /// </summary>
        private IEnumerable<SelectListItem> GetAvailableServiceOption(int serviceId)
        {
            return _context.ServiceOptions.Where(p => p.ServiceId == serviceId)
                .Select(p => new SelectListItem
                {
                    Text = p.Name,
                    Value = p.ServiceOptionId.ToString()
                })
                .ToList();
        }

        #endregion

        /// <summary>
        /// Writes the editable fields onto the tracked registration. Registration date, check-in
        /// date and event are not written back even though the form shows them.
        /// </summary>
        private void CopyInfoToRegistration(EditRegistrationViewModel model, Registration reg)
        {
            reg.Address = model.Address;
            reg.BirthDate = model.BirthDate;
            reg.Name = model.Name;
            reg.Surname = model.Surname;
            reg.IdentificationNumber = model.IdentificationNumber;
            reg.Email = model.Email;
            reg.Phone = model.Phone;
            reg.RouteId = model.SelectedRouteId;
        }

        #endregion

        /// <summary>
        /// Raised by AddServiceUsingModel when an option lacks remaining capacity; the calling
        /// actions catch it and turn it into a flag or form error.
        /// </summary>
        private class InsufficientCapacityException : Exception
        {
        }

        /// <summary>
        /// Raised by AddServiceUsingModel when the option does not match the service and event; the
        /// calling actions turn it into the notFound flag on Edit.
        /// </summary>
        private class NotFoundException : Exception
        {
            
        }
    }
}
