/*
 * Serves an event registration API: it builds a registration form from an event's routes, services
 * and option capacities, saves new or edited registrations, and returns a stored registration as a
 * filled form. Form and the GET Registration action call GetRegistrationForm, which gathers routes
 * via AddRoutesToForm and per-service selectors via AddServicesToForm and GetAvailableOptions.
 * Register (POST) and the PUT Registration action both go through RegisterForm, which runs every
 * check and write inside one serializable transaction. GetSelectedServiceEntries turns the form's
 * service choices into SelectedService rows and enforces required services, valid options and
 * capacity. Each endpoint checks UserHasAccessToEvent for the event in the route.
 */
using SelneRix.Data;
using SelneRix.Tools;
using SelneRix.Models.API.v1._0.RegistrationViewModels;
using SelneRix.Models;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelneRix.Tools.Exceptions;
using Microsoft.AspNetCore.Authorization;

namespace SelneRix.Controllers.API.v1._0
{
    /// <summary>
    /// Every action is addressed by event id first, so registrations are looked up and numbered per
    /// event rather than globally.
    /// </summary>
    [Route("API/v1.0/[controller]")]
    public class RegistrationController : ApiController
    {
        public RegistrationController(SelneRixDbContext context) : base(context)
        {
        }

        [HttpGet, Route("{eventId}/Form")]
        public IActionResult Form(int eventId)
        {
            // Check if event exists
            Event ev = _context.Events.Where(p => p.EventId == eventId).FirstOrDefault();
            // Unlike the GET Registration action, the existence check runs before the access check
            // here, and a missing event gives 400 rather than 404.
            if (ev == null) {
                return BadRequest("Selected event does not exist."); 
            }
            if(!UserHasAccessToEvent(eventId))
            {
                return Forbid("User does not have access to the specified event");
            }
            return new ObjectResult(GetRegistrationForm(ev));
        }

        private RegistrationForm GetRegistrationForm(Event ev)
        {
            // RegistrationDate is the server's current time; a form built for an existing
            // registration later overwrites it with the stored date.
            RegistrationForm regForm = new RegistrationForm
            {
                EventId = ev.EventId,
                EventName = ev.Name,
                RegistrationDate = DateTime.Now
            };

            AddRoutesToForm(regForm);
            AddServicesToForm(regForm);
            return regForm;
        }

        /// <summary>
        /// Options are listed only for services whose EventId matches the form, and required
        /// services start with SelectedCount 1 so clients see them preselected.
        /// </summary>
        private void AddServicesToForm(RegistrationForm regForm, Registration reg = null)
        {
            var services = _context.Services.Where(p => p.EventId == regForm.EventId).ToList();
            List<ServiceSelector> servicesSelectors = new List<ServiceSelector>();
            foreach (SelneRix.Models.Service s in services)
            {
                var optSel = new ServiceSelector() {
                    Countable = s.Countable,
                    Description = s.Description,
                    Name = s.Name,
                    Required = s.Required,
                    SelectedCount = s.Required ? 1 : 0,
                    ServiceId = s.ServiceId,
                };
                optSel.AvailableOptions = GetAvailableOptions(s, reg);

                servicesSelectors.Add(optSel);
            }
            regForm.Services = servicesSelectors;
        }

        #region Query

        /* 
            Query for available options for a service.
            This includes remaining capacity.
        */
        private IEnumerable<ServiceOptionSelector> GetAvailableOptions(Service service, Registration registration)
        {
            // The anonymous projection is materialized with ToList so the capacity arithmetic runs
            // in the query; only then are the rows mapped to ServiceOptionSelector in memory.
            return _context.ServiceOptions.Where(p => p.ServiceId == service.ServiceId)
            .Select(p => new {
                p.Name, 
                p.ServiceOptionId, 
                p.Price, 
                p.Capacity, 
                RemainingCapacity = p.Capacity == null 
                    ? null : (int?)p.Capacity - (service.Countable 
                    ? (int?)p.SelectedServices.Sum(x => x.Count) 
                    : (int?)p.SelectedServices.Count)
            }).ToList()
            .Select(p => new ServiceOptionSelector() {
                Name = p.Name, OptionId = p.ServiceOptionId, Price = p.Price, RemainingCapacity = p.RemainingCapacity ?? p.Capacity
            });
        }

        private void AddRoutesToForm(RegistrationForm regForm)
        {
            regForm.AvailableRoutes = _context.Routes
                .Where(p => p.EventId == regForm.EventId)
                .Select(p => new EventRoute() {
                        RouteId = p.RouteId, Description = p.Description, Length = p.Length, Name = p.Name
                }).ToList();
        }

        #endregion

        #region Register

        [HttpPost, Route("{eventId}")]
        public IActionResult Register(int eventId, [FromBody] RegistrationForm form)
        {
            // Resetting RegistrationId to 0 means the duplicate checks' p.RegistrationId !=
            // form.RegistrationId clause excludes no registration numbered from 1 up, and the
            // new-registration branch never uses a client-supplied id.
            form.EventId = eventId;
            form.RegistrationId = 0;
            return RegisterForm(form);
        }

        private IActionResult RegisterForm(RegistrationForm form, bool update = false)
        {
            // Clean up the input
            
            form.Phone = form.Phone?.RemoveWhitespace();

            // Serializable isolation keeps the duplicate checks, the max-id lookup and the
            // capacity counts consistent with the writes made before commit. Any exception other
            // than ApiResultException leaves the using block and disposes the uncommitted
            // transaction.
            using (IDbContextTransaction transaction = _context.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {

                    // The access check is made before the null check on ev, so a caller without
                    // access gets 403 even for a nonexistent event.
                    Event ev = _context.Events.Where(p => p.EventId == form.EventId).FirstOrDefault();

                    // Save some time
                    if(!UserHasAccessToEvent(form.EventId))
                    {
                        // Validation failures are thrown as ApiResultException carrying a ready
                        // result; the outer catch rolls back and returns that result.
                        throw new ApiResultException() { ErrorResult = Forbid("User does not have access to specified event.") };
                    }
                    
                    if (ev == null)
                    {
                        throw new ApiResultException() { ErrorResult = NotFound($"Event id {form.EventId} does not exist.") };
                    }

                    // Check if someone with same identification number is already registered in this event
                    if (_context.Registrations.Any(p => p.EventId == ev.EventId && form.IdentificationNumber != null && p.IdentificationNumber == form.IdentificationNumber && p.RegistrationId != form.RegistrationId))
                    {
                        throw new ApiResultException() { ErrorResult = Conflict("Someone with same identification number is already registered to this event") };
                    }

                    // Or with same email
                    if (_context.Registrations.Any(p => p.EventId == ev.EventId && form.Email != null && p.Email == form.Email && p.RegistrationId != form.RegistrationId))
                    {
                        throw new ApiResultException() { ErrorResult = Conflict("Someone with same email is already registered to this event") };
                    }

                    // Or with same phone
                    if (_context.Registrations.Any(p => p.EventId == ev.EventId && form.Phone != null && p.Phone == form.Phone && p.RegistrationId != form.RegistrationId))
                    {
                        throw new ApiResultException() { ErrorResult = Conflict("Someone with same phone is already registered to this event") };
                    }

                    // Check validity of routeid
                    if (form.SelectedRouteId.HasValue)
                    {
                        // The route must belong to this event, not merely exist; a null
                        // SelectedRouteId is allowed and leaves the registration without a route.
                        if (!_context.Routes.Any(p => p.RouteId == form.SelectedRouteId.Value && p.EventId == form.EventId))
                        {
                            throw new ApiResultException() { ErrorResult = Conflict("Route not valid for this event.") };
                        }
                    }

                    // Check models are valid
                    TryValidateModel(form);

                    // Model validation runs after the database checks, so a conflict is reported
                    // before field errors in the same request.
                    if (!ModelState.IsValid)
                    {
                        throw new ApiResultException() { ErrorResult = BadRequest(ModelState) };
                    }

                    Registration reg = null;

                    if (update)
                    {
                        // Matching on both RegistrationId and EventId keeps a PUT from editing a
                        // registration of another event by id alone.
                        reg = _context.Registrations.Where(p => p.RegistrationId == form.RegistrationId && p.EventId == form.EventId).FirstOrDefault();
                        if (reg == null)
                        {
                            throw new ApiResultException() { ErrorResult = NotFound("Selected registration does not exist.") };
                        }
                        CopyInfoToRegistration(form, reg);
                    }
                    else
                    {
                        // Ids are numbered per event as the highest existing id plus one: ids 1, 2
                        // and 5 give 6, and no registrations give the (int?) null, so 0 then 1.
                        int currentMaxRegistrations = _context.Registrations.Where(p => p.EventId == ev.EventId).Max(p => (int?)p.RegistrationId) ?? 0;
                        currentMaxRegistrations++;
                        reg = CreateNewRegistration(form, currentMaxRegistrations);
                        _context.Registrations.Add(reg);
                        // Saving here inserts the registration before its SelectedService entries
                        // are built; the insert is still inside the transaction and is rolled back
                        // if a later check throws.
                        _context.SaveChanges();
                    }


                    // Check route
                    if (form.SelectedRouteId.HasValue && !_context.Routes.Any(p => p.RouteId == form.SelectedRouteId && p.EventId == form.EventId))
                    {
                        throw new ApiResultException() { ErrorResult = BadRequest("Invalid route id.") };
                    }

                    // Service checks can still throw ApiResultException at this point, which also
                    // undoes the registration inserted above.
                    reg.SelectedServices = GetSelectedServiceEntries(form, transaction, ev, reg, update);
                    try
                    {
                        _context.SaveChanges();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // A failed final save or commit is rolled back and reported as a server
                        // error carrying the exception message.
                        return InternalServerError(ex.Message);
                    }

                    if (update)
                    {
                        // Both branches return the event and registration ids; an update answers
                        // with an explicit 200.
                        return StatusCode(200, new {eventId = ev.EventId, registrationId = reg.RegistrationId});
                    }
                    return new ObjectResult(new { eventId = form.EventId, registrationId = reg.RegistrationId });
                }
                catch (Tools.Exceptions.ApiResultException ex)
                {
                    transaction.Rollback();
                    return ex.ErrorResult;
                }
            }
        }

        /// <summary>
        /// RegistrationDate and EventId are not copied, so an update keeps the original
        /// registration date and event.
        /// </summary>
        private void CopyInfoToRegistration(RegistrationForm form, Registration reg)
        {
            reg.Name = form.Name;
            reg.Surname = form.Surname;
            reg.IdentificationNumber = form.IdentificationNumber;
            reg.Email = form.Email;
            reg.RouteId = form.SelectedRouteId;
            reg.RegistrationId = form.RegistrationId;
            reg.Address = form.Address;
            reg.Phone = form.Phone;
            reg.BirthDate = form.BirthDate;
        }

        /// <summary>
        /// The loop runs over the event's services as stored, not over form.Services, so selectors
        /// for unknown services are ignored and a required service missing from the form is still
        /// caught. Results are returned rather than saved; RegisterForm assigns them and saves.
        /// </summary>
        private List<SelectedService> GetSelectedServiceEntries(RegistrationForm form, IDbContextTransaction transaction, Event ev, Registration reg, bool update = false)
        {
            List<SelectedService> selectedServList = new List<SelectedService>();

            // Get current services from the database
            foreach (var service in _context.Services.Where(p => p.EventId == ev.EventId).ToList())
            {
                // Select this services info from the form
                var selector = form.Services.Where(delegate (ServiceSelector p)
                    {
                        // If the form lists the same ServiceId twice, only the first selector is
                        // used.
                        return p.ServiceId == service.ServiceId;
                    }).FirstOrDefault();

                // Check if service is required
                if (service.Required)
                {
                    // Make sure user chose something
                    // Optimize for short-circuit evaluation
                    if (selector == null || selector.SelectedCount < 1 || selector.SelectedOptionId == null)
                    {
                        // A required service needs a selector with a count of at least 1 and a
                        // chosen option.
                        throw new ApiResultException()
                        {
                            ErrorResult = BadRequest($"Service {service.Name} is requred.")
                        };
                    }
                }

                // Check if service was selected
                if (selector == null || selector.SelectedCount < 1)
                {
                    // An unselected service removes any row the registration already has for it
                    // when updating; on create nothing is added.
                    if (update)
                    {
                        SelectedService selectedService = _context.SelectedServices
                            .Where(p => p.RegistrationId == reg.RegistrationId && p.ServiceId == service.ServiceId)
                            .FirstOrDefault();

                        // Delete it if it exists
                        if (selectedService != null)
                        {
                            _context.Entry(selectedService).State = EntityState.Deleted;
                        }
                    }


                    continue;
                }

                // Non countable services have a count of 1
                // Modify here so it makes more sense
                if (!service.Countable && selector.SelectedCount > 1)
                {
                    // This changes the caller's form as well, so the capacity check and the saved
                    // row both use a count of 1.
                    selector.SelectedCount = 1;

                }

                // Check if chosen option exists within this service
                ServiceOption option = _context.ServiceOptions
                    .Where(p => p.ServiceOptionId == selector.SelectedOptionId && p.ServiceId == service.ServiceId)
                    .FirstOrDefault();

                // The option must belong to this service, which stops an option id of another
                // service or event from being booked.
                if (option == null)
                {
                    throw new ApiResultException()
                    {
                        ErrorResult = BadRequest($"Wrong option provided for service {service.Name}")
                    };
                }

                SelectedService update_selectedServ = null;
                // The registration's existing row for this service is fetched so it can be updated
                // in place instead of adding a second row.
                if (update) update_selectedServ = _context.SelectedServices.Where(p => p.RegistrationId == reg.RegistrationId && p.ServiceId == service.ServiceId).FirstOrDefault();

                // Check the capacity
                if (option.Capacity != null && !form.SkipCapacityCheck)
                {
                    // Check if this service option has capacity
                    var availableCapacity = _context.SelectedServices.Where(p => p.ServiceOptionId == option.ServiceOptionId);
                    if (update)
                    {
                        // On update the registration's own current booking is excluded, so keeping
                        // or reducing a selection is not counted against itself.
                        availableCapacity = availableCapacity.Where(p => p.RegistrationId != reg.RegistrationId);
                    }



                    // With Capacity 10 and other bookings summing to 8, remainingCount is 2, so a
                    // SelectedCount of 3 is rejected while 2 is accepted.
                    var remainingCount = (option.Capacity - (service.Countable
                        ? availableCapacity.Sum(p => p.Count) : availableCapacity.Count()));

                    // A null result from the subtraction falls back to the full Capacity.
                    if (remainingCount == null) remainingCount = option.Capacity;

                    // Check if it has remaining capacity
                    if (selector.SelectedCount > remainingCount && remainingCount != null)
                    {
                        throw new ApiResultException()
                        {
                            ErrorResult = BadRequest($"Service option {option.Name} has insufficient capacity.")
                        };
                    }
                }

                // Update if required
                if (update && update_selectedServ != null)
                {
                    // Changing the option on an existing row moves the booking rather than adding
                    // a new one.
                    update_selectedServ.Count = selector.SelectedCount;
                    update_selectedServ.ServiceOptionId = option.ServiceOptionId;
                    selectedServList.Add(update_selectedServ);
                }
                else
                {
                    // Save this info to transaction
                    selectedServList.Add(new SelectedService()
                    {
                        Count = selector.SelectedCount,
                        Registration = reg,
                        RegistrationId = reg.RegistrationId,
                        ServiceOptionId = option.ServiceOptionId,
                        ServiceId = service.ServiceId
                    });
                }
            }

            return selectedServList;
        }

        private static Registration CreateNewRegistration(RegistrationForm form, int regId)
        {
            // RegistrationDate comes from the submitted form, and phone spaces are removed again
            // here even though RegisterForm already passed the phone through RemoveWhitespace.
            return new Registration()
            {
                Email = form.Email,
                IdentificationNumber = form.IdentificationNumber,
                RegistrationDate = form.RegistrationDate,
                Name = form.Name,
                EventId = form.EventId,
                RouteId = form.SelectedRouteId,
                Surname = form.Surname,
                RegistrationId = regId,
                Address = form.Address,
                Phone = form.Phone?.Replace(" ", ""),
                BirthDate = form.BirthDate
            };
        }

        #endregion

        #region GetRegistration

        [HttpGet, Route("{eventId}/{registrationId}")]
        public IActionResult Registration(int eventId, int registrationId)
        {
            // Here the access check precedes loading, and a missing event or registration gives
            // 404.
            if(!UserHasAccessToEvent(eventId))
            {
                return Forbid("User does not have access to this event");
            }
            
            Event ev = _context.Events.Where(p => p.EventId == eventId).FirstOrDefault();
            // SelectedServices is included so the form's selectors can be filled from the stored
            // choices without further queries.
            Registration reg = _context.Registrations.Include(p => p.SelectedServices).Where(p => p.EventId == eventId && p.RegistrationId == registrationId).FirstOrDefault();

            if (ev == null)
            {
                return NotFound("No such event.");
            }

            if (reg == null)
            {
                return NotFound("No such registration.");
            }

            // The form is rebuilt from the event's current routes, services and capacities, then
            // overlaid with the stored registration data.
            var regForm = GetRegistrationForm(ev);
            CopyInfoToForm(reg, regForm);

            foreach (SelectedService selected in reg.SelectedServices)
            {
                var sel = regForm.Services.Where(delegate (ServiceSelector p)
                {
                    return p.ServiceId == selected.ServiceId;
                }).FirstOrDefault();

                // A stored selection whose service is no longer among the event's services is
                // skipped.
                if (sel != null)
                {
                    sel.SelectedCount = selected.Count;
                    sel.SelectedOptionId = selected.ServiceOptionId;
                }
            }

            return new ObjectResult(regForm);

        }

        private static void CopyInfoToForm(Registration reg, RegistrationForm form)
        {
            form.Name = reg.Name;
            form.Surname = reg.Surname;
            form.RegistrationDate = reg.RegistrationDate;
            form.IdentificationNumber = reg.IdentificationNumber;
            form.Email = reg.Email;
            form.SelectedRouteId = reg.RouteId;
            form.RegistrationId = reg.RegistrationId;
            form.BirthDate = reg.BirthDate;
            form.Address = reg.Address;
            form.Phone = reg.Phone;
        }

        #endregion

        #region PUT

        [HttpPut, Route("{eventId}/{registrationId}")]
        public IActionResult Registration(int eventId, int registrationId, [FromBody] RegistrationForm form)
        {
            // The route's ids override any ids in the body, and update mode makes RegisterForm
            // edit the existing row instead of numbering a new one.
            form.EventId = eventId;
            form.RegistrationId = registrationId;
            return RegisterForm(form, true);
        }

        #endregion
        
    }
}
