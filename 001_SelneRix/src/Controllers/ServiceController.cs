/*
 * MVC pages for managing an event's services and each service's priced options, limited to the web
 * and admin roles, with antiforgery validation on posts. Every action first resolves the owning
 * event, either directly, through a service, or through an option's service. It then calls
 * UserHasAccess, which grants admins everything and others only the events they administer.
 * Service create and edit round-trip through view models, while option add, edit and delete always
 * redirect to the service's Edit page. That page reloads the options with the summed counts of
 * their selections.
 */
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.ServiceViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Security.Claims;

namespace SelneRix.Controllers
{
    [Authorize(Roles = "web,admin")]
    [AutoValidateAntiforgeryToken]
    public class ServiceController : Controller
    {
        private readonly SelneRixDbContext _context;

        public ServiceController(SelneRixDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Access is checked before the lookup, so a non-admin gets Forbid even for an event id
        /// that has no row, while an admin gets NotFound.
        /// </summary>
        public IActionResult Index(int eventId)
        {
            if(!UserHasAccess(eventId))
            {
                return Forbid();
            }
            // One query loads the event, its services and each service's selections.
            var eventDb = _context.Events.Include(p => p.Services)
                .ThenInclude(p => p.SelectedServices).Where(p => p.EventId == eventId).FirstOrDefault();
            if (eventDb == null)
            {
                return NotFound();
            }
            return View(eventDb);
        }

        [HttpGet]
        public IActionResult Create(int eventId)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }
            var eventDb = _context.Events.Where(p => p.EventId == eventId).FirstOrDefault();
            if (eventDb == null)
            {
                return NotFound();
            }
            // Only the event id and name are prefilled, so the form knows which event the new
            // service belongs to.
            var model = new CreateServiceViewModel()
            {
                EventId = eventDb.EventId,
                EventName = eventDb.Name
            };
            return View(model);
        }

        [HttpPost]
        public IActionResult Create(int eventId, CreateServiceViewModel model)
        {
            // Access is judged by the posted model's EventId rather than the eventId argument,
            // because that is the id written to the new service.
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }
            if (ModelState.IsValid)
            {
                var service = new Service()
                {
                    EventId = model.EventId,
                    Countable = model.Countable,
                    Description = model.Description,
                    Name = model.Name,
                    Required = model.Required
                };
                // On success this redirects to Edit with the database-generated ServiceId, where
                // options can be added. A save failure becomes a model error and the form is shown
                // again.
                try
                {
                    _context.Services.Add(service);
                    _context.SaveChanges();
                    return RedirectToAction("Edit",new { serviceId = service.ServiceId });
                }
                catch (Exception e)
                {
                    ModelState.AddModelError(string.Empty, e.Message);
                    return View(model);
                }
            }
            else
            {
                return View(model);
            }
        }

        [HttpPost]
        public IActionResult Delete(int serviceId)
        {
            // The service is loaded before the access check because the event id comes from its
            // row, so a missing service gives NotFound rather than Forbid.
            var service = _context.Services.Where(p => p.ServiceId == serviceId).FirstOrDefault();
            if (service == null)
            {
                return NotFound();
            }
            if (!UserHasAccess(service.EventId))
            {
                return Forbid();
            }

            // Marks the loaded entity as deleted; the redirect then reads EventId from the
            // in-memory entity after the save.
            _context.Entry(service).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
            _context.SaveChanges();
            return RedirectToAction("Index", new { eventId = service.EventId });
        }

        [HttpGet]
        public IActionResult Edit(int serviceId)
        {
            var service = _context.Services.Include(p => p.Event).Where(p => p.ServiceId == serviceId).FirstOrDefault();
            if (service == null)
            {
                return NotFound();
            }
            if (!UserHasAccess(service.EventId))
            {
                return Forbid();
            }
            // Each option is paired with the total Count of its SelectedServices, computed in the
            // query; for example, selections of 2 and 3 give Sum 5.
            var model = new EditServiceViewModel()
            {
                Countable = service.Countable,
                Description = service.Description,
                EventId = service.EventId,
                EventName = service.Event.Name,
                Name = service.Name,
                Required = service.Required,
                ServiceId = service.ServiceId,
                Options = _context.ServiceOptions.Where(p => p.ServiceId == service.ServiceId).Select(p => new ServiceOptionCntViewModel()
                {
                    Option = p,
                    Sum = p.SelectedServices.Sum(x => x.Count)
                }).ToList()
            };
            return View(model);
        }

        [HttpPost]
        public IActionResult Edit(int serviceId, EditServiceViewModel model)
        {
            // The service is found by model.ServiceId from the posted form, not by the serviceId
            // argument.
            var service = _context.Services.Include(p => p.Event).Include(p => p.ServiceOptions).Where(p => p.ServiceId == model.ServiceId).FirstOrDefault();
            if (service == null)
            {
                return NotFound();
            }
            // Both the current event and the posted EventId must be accessible, since EventId is
            // copied onto the service and would otherwise move it into an event the caller does
            // not administer.
            if (!UserHasAccess(service.EventId) || !UserHasAccess(model.EventId))
            {
                return Forbid();
            }
            if (ModelState.IsValid)
            {
                service.Countable = model.Countable;
                service.Description = model.Description;
                service.EventId = model.EventId;
                service.Name = model.Name;
                service.Required = model.Required;
                service.ServiceId = model.ServiceId;
                try
                {
                    // Saves the changes to the tracked service. On failure the error is recorded
                    // and execution falls through to rebuild Options for the redisplayed form.
                    _context.SaveChanges();
                    return RedirectToAction("Edit", new { serviceId = model.ServiceId });
                }
                catch (Exception e)
                {
                    ModelState.AddModelError(string.Empty, e.Message);
                }
            }
            // Options are not posted back with the form, so they are reloaded whenever the page is
            // shown again, whether validation or saving failed.
            model.Options = _context.ServiceOptions.Where(p => p.ServiceId == service.ServiceId).Select(p => new ServiceOptionCntViewModel()
            {
                Option = p,
                Sum = p.SelectedServices.Sum(x => x.Count)
            }).ToList();
            return View(model);
        }

        [HttpPost]
        public IActionResult OptionAdd(int serviceId, string name, string price, string capacity)
        {
            // Nothing is saved when access fails or when price does not parse as a decimal under
            // the current culture, but the response is still a redirect to Edit.
            if (UserHasAccessServiceId(serviceId))
            {
                if (decimal.TryParse(price, out decimal dec))
                {
                    var option = new ServiceOption()
                    {
                        Name = name,
                        Price = dec,
                        ServiceId = serviceId,
                    };
                    // A capacity that does not parse as an integer, including an empty one, stores
                    // null; for example, "25" gives 25 and "abc" gives null.
                    if (int.TryParse(capacity, out int capint))
                    {
                        option.Capacity = capint;
                    }
                    else
                    {
                        option.Capacity = null;
                    }
                    // Save exceptions are caught and discarded, so the caller sees the same
                    // redirect either way.
                    try
                    {
                        _context.ServiceOptions.Add(option);
                        _context.SaveChanges();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return RedirectToAction("Edit", new { serviceId = serviceId });
        }

        [HttpPost]
        public IActionResult OptionEdit(int serviceId, int optionId, string name, string price, string capacity)
        {
            // Matching on both optionId and serviceId keeps the option tied to the service whose
            // event access is checked.
            var option = _context.ServiceOptions.Where(p => p.ServiceOptionId == optionId && p.ServiceId == serviceId).FirstOrDefault();
            // The option is changed only if access holds, the option exists and the price parses;
            // otherwise nothing changes and the redirect still follows.
            if (UserHasAccessServiceId(serviceId) && option != null && decimal.TryParse(price, out decimal dec))
            { 
                {
                    option.Name = name;
                    option.Price = dec;
                    if (int.TryParse(capacity, out int capint))
                    {
                        option.Capacity = capint;
                    }
                    else
                    {
                        option.Capacity = null;
                    }
                    try
                    {
                        _context.SaveChanges();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return RedirectToAction("Edit", new { serviceId = serviceId });
        }

        [HttpPost]
        public IActionResult OptionDelete(int optionId, int serviceId)
        {
            var option = _context.ServiceOptions.Where(p => p.ServiceOptionId == optionId && p.ServiceId == serviceId).FirstOrDefault();
            // Deletion needs the same access and ownership checks as editing; a failed save is
            // discarded and the redirect follows.
            if (UserHasAccessServiceId(serviceId) && option != null)
            {
                _context.Entry(option).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
                try
                {
                    _context.SaveChanges();
                }
                catch (Exception)
                {

                }
            }
            return RedirectToAction("Edit", new { serviceId = serviceId });
        }

        /// <summary>
        /// An unknown serviceId counts as no access, so option actions on a missing service just
        /// redirect without changes.
        /// </summary>
        private bool UserHasAccessServiceId(int serviceId)
        {
            var service = _context.Services.Where(p => p.ServiceId == serviceId).FirstOrDefault();
            if (service == null)
            {
                return false;
            }
            return UserHasAccess(service.EventId);
        }

        /// <summary>
        /// Admins bypass the lookup; anyone else needs an EventAdministrators row matching their
        /// sub claim and this event.
        /// </summary>
        private bool UserHasAccess(int eventId)
        {
            if(User.IsInRole("admin"))
            {
                return true;
            }
            return _context.EventAdministrators.Any(p => p.UserId == UserId && p.EventId == eventId);
        }
        /// <summary>
        /// Null when the principal has no sub claim.
        /// </summary>
        private string UserId => User.Claims.Where(p => p.Type == "sub").FirstOrDefault()?.Value;
    }
}
