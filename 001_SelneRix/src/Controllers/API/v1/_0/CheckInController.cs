/*
 * Serves an event's check-in desk over HTTP. It lists an event's registrations with optional
 * filters, its service options and its routes; it records a registration's check-in with the money
 * taken; and it builds a per-registration summary of prices, payments and checkpoint times. Each
 * action asks the base class's UserHasAccessToEvent about the event and reads or writes through
 * the _context it inherits from ApiController. The list actions return queries that run only when
 * the result is written out, while CheckIn and Summary load one registration and work on it in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.API.v1;
using SelneRix.Models.API.v1._0.CheckinViewModels;
using SelneRix.Tools;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;

namespace SelneRix.Controllers.API.v1._0
{
    [Route("API/v1.0/[controller]")]
    public class CheckInController : ApiController
    {
        public CheckInController(SelneRixDbContext context) : base(context)
        {
        }

        /// <summary>
        /// Returns compact rows for the event's registrations. Every filter that is given narrows
        /// the query further, and blank or missing filters are skipped. Text filters match
        /// case-insensitively from the start of the field, so name=jo finds both Jonas and John.
        /// </summary>
        [HttpGet("{eventId}/list")]
        public IActionResult List(int eventId,
            [FromQuery] DateTime? from = null,
            [FromQuery] string name = null,
            [FromQuery] string surname = null,
            [FromQuery] string identificationNumber = null,
            [FromQuery] string email = null,
            [FromQuery] string phone = null)
        {
            // Phone is rewritten by RemoveWhitespace before anything else, so the blank check and
            // the suffix match below both use the rewritten value; a null phone stays null.
            phone = phone?.RemoveWhitespace();
            // Access is checked before existence, so a user without access gets 403 even for an
            // event id that does not exist.
            if (!UserHasAccessToEvent(eventId))
                return Forbid("User does not have access to this event");
            if (!_context.Events.Any(p => p.EventId == eventId))
                return NotFound("Selected event does not exist");
            IQueryable<Registration> registrationsQuery = _context.Registrations.Where(p => p.EventId == eventId);

            if (!string.IsNullOrWhiteSpace(name))
                registrationsQuery = registrationsQuery.Where(p => p.Name.ToLower().StartsWith(name.ToLower()));
            if (!string.IsNullOrWhiteSpace(surname))
                registrationsQuery = registrationsQuery.Where(p => p.Surname.ToLower().StartsWith(surname.ToLower()));
            if (!string.IsNullOrWhiteSpace(identificationNumber))
                registrationsQuery =
                    registrationsQuery.Where(
                        p => p.IdentificationNumber.ToLower().StartsWith(identificationNumber.ToLower()));
            if (!string.IsNullOrWhiteSpace(email))
                registrationsQuery = registrationsQuery.Where(p => p.Email.ToLower().StartsWith(email.ToLower()));
            // Phone matches on the end of the stored value instead, so a search for 123456 finds a
            // stored +420123456 whatever prefix it was saved with.
            if (!string.IsNullOrWhiteSpace(phone))
                registrationsQuery = registrationsQuery.Where(p => p.Phone.ToLower().EndsWith(phone.ToLower()));
            // The lower bound is inclusive: registrations dated exactly at from are kept.
            if (from != null)
                registrationsQuery = registrationsQuery.Where(p => p.RegistrationDate >= from);

            // All the filters build one query, and it runs only when the ObjectResult is
            // serialized.
            return new ObjectResult(GetCompactRegistrationViewModel(registrationsQuery));
        }

        /// <summary>
        /// Projects inside the query, so only the listed columns and each registration's service
        /// option ids and counts are read, not whole entities.
        /// </summary>
        static private IQueryable<RegistrationCompactViewModel> GetCompactRegistrationViewModel(IQueryable<Registration> query)
        {
            return query.Select(p => new RegistrationCompactViewModel
            {
                IdentificationNumber = p.IdentificationNumber,
                Name = p.Name,
                Surname = p.Surname,
                Email = p.Email,
                CheckInDate = p.CheckInDate,
                RegistrationDate = p.RegistrationDate,
                RegistrationId = p.RegistrationId,
                RouteId = p.RouteId,
                AmountPaid = p.AmountPaid,
                Address = p.Address,
                BirthDate = p.BirthDate,
                Phone = p.Phone,
                Services = p.SelectedServices.Select(x => new SelectedServiceCompactViewModel
                {
                    Count = x.Count,
                    ServiceOptionId = x.ServiceOptionId
                }),
            });
        }

        /// <summary>
        /// Lists every option of every service belonging to eventId, with the owning service's name
        /// flattened into each row.
        /// </summary>
        [HttpGet("{eventId}/services")]
        public IActionResult ServiceList(int eventId)
        {
            if (!UserHasAccessToEvent(eventId))
                return Forbid("User does not have access to this event");
            if (!_context.Events.Any(p => p.EventId == eventId))
                return NotFound("Selected event does not exist");
            return new ObjectResult(_context.ServiceOptions.Where(p => p.Service.EventId == eventId).Select(p => new ServiceOptionCompactViewModel
            {
                OptionName = p.Name,
                ServiceName = p.Service.Name,
                Price = p.Price,
                ServiceOptionId = p.ServiceOptionId,
            }));
        }

        /// <summary>
        /// Has no HTTP verb attribute, so this path answers any method, unlike the GET-only list
        /// and services actions.
        /// </summary>
        [Route("{eventId}/routes")]
        public IActionResult RouteList(int eventId)
        {
            if (!UserHasAccessToEvent(eventId))
                return Forbid("User does not have access to this event");
            if (!_context.Events.Any(p => p.EventId == eventId))
                return NotFound("Selected event does not exist");
            return new ObjectResult(_context.Routes.Where(p => p.EventId == eventId).Select(p => new RouteCompactViewModel
            {
                Length = p.Length,
                Name = p.Name,
                RouteId = p.RouteId,
            }));
        }

        /// <summary>
        /// Checks a registration in once. The registration must belong to eventId, and a second
        /// call for it returns 409 without changing it. The registration is looked up before access
        /// is tested on its event, so an unknown pair gives 404 before any 403.
        /// </summary>
        [Route("{eventId}/{registrationId}")]
        [HttpPost]
        public IActionResult CheckIn(int eventId, int registrationId, [FromBody]CheckInViewModel model)
        {
            if (model == null)
            {
                return BadRequest("Could not process request body.");
            }
            var reg = _context.Registrations.Where(p => p.EventId == eventId && p.RegistrationId == registrationId).FirstOrDefault();
            if (reg == null)
            {
                return NotFound("Selected event not found");
            }
            if (!UserHasAccessToEvent(reg.EventId))
            {
                return Forbid("User does no have access to this event");
            }
            if (reg.CheckInDate != null)
            {
                return Conflict("Registration already checked in");
            }
            // The time comes from the request body, not the server clock. The payment adds to what
            // was already paid: 100 paid plus a MoneyPaid of 50 gives 150.
            reg.CheckInDate = model.Time;
            reg.AmountPaid += model.MoneyPaid;
            _context.SaveChanges();
            return Ok();
        }

        [Route("Summary/{eventId}/{registrationId}")]
        [HttpGet]
        public IActionResult Summary(int eventId, int registrationId)
        {
            // One query loads the route with its checkpoints, the chosen services with their
            // options and services, and the checkpoint passes, because the summary below reads all
            // of them in memory.
            var reg = _context.Registrations.Include(p => p.Route).ThenInclude(p => p.RouteCheckpoints).ThenInclude(p => p.Checkpoint)
                .Include(p => p.SelectedServices).ThenInclude(p => p.ServiceOption).ThenInclude(p => p.Service).Include(p => p.CheckpointPasses)
                .Where(p => p.EventId == eventId && p.RegistrationId == registrationId).FirstOrDefault();
            if (reg == null)
                return NotFound("Registration not found");
            if (!UserHasAccessToEvent(reg.EventId))
                return Forbid("User does not have access to this event");
            // The total is count times option price, summed over the chosen services: 2 × 150 + 1
            // × 50 = 350. With 200 paid, AmountToPay is 150, and it goes negative when more was
            // paid than is due.
            decimal totalPrice = reg.SelectedServices.Sum(p => p.Count * p.ServiceOption.Price);
            // Without a route, Route and Checkpoints are null. With a route, checkpoints come in
            // route order, each with the time of its first matching pass, or null if it has not
            // been passed.
            SummaryViewModel summary = new SummaryViewModel()
            {
                EventId = reg.EventId,
                RegistrationId = reg.RegistrationId,
                RegistrationDate = reg.RegistrationDate,
                Name = reg.Name,
                Surname = reg.Surname,
                Route = reg.Route?.Name,
                IdentificationNumber = reg.IdentificationNumber,
                Email = reg.Email,
                CheckInDate = reg.CheckInDate,
                AmountPaid = reg.AmountPaid,
                TotalPrice = totalPrice,
                Address = reg.Address,
                BirthDate = reg.BirthDate,
                Phone = reg.Phone,
                RouteId = reg.RouteId,
                AmountToPay = totalPrice - reg.AmountPaid,
                Services = reg.SelectedServices.Select(p => new SummaryServiceViewModel
                {
                    ServiceName = p.ServiceOption.Service.Name,
                    OptionName = p.ServiceOption.Name,
                    Count = p.Count,
                    Price = p.ServiceOption.Price
                }).ToList(),
                Checkpoints = reg.Route?.RouteCheckpoints.OrderBy(p => p.Order).Select(p => new SummaryCheckpointViewModel
                {
                    Name = p.Checkpoint.Name,
                    Order = p.Order,
                    Time = reg.CheckpointPasses.Where(x => x.CheckpointId == p.CheckpointId).FirstOrDefault()?.Time
                })
            };

            return Ok(summary);
        }
    }
}
