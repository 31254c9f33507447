/*
 * Serves read-only event data under API/v1.0/Event. The single-event action projects one event
 * into a details model, answering 404 when none matches and 403 when the inherited access check
 * refuses the caller. The list action limits events to those the caller administers, or all events
 * for the admin role, optionally filtered by name, and returns one page, newest id first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SelneRix;
using Microsoft.Extensions.Configuration;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.API.v1._0.EventViewModels;
using SelneRix.Models.API.v1._0;

namespace SelneRix.Controllers.API.v1._0
{
    [Route("API/v1.0/[controller]")]
    public class EventController : ApiController
    {
        /// <summary>
        /// The context goes to ApiController, whose _context field both actions query.
        /// </summary>
        public EventController(SelneRixDbContext context) : base(context) { }

        [Route("{eventId}")]
        [Route("Index/{eventId}")]
        [HttpGet]
        public IActionResult Index(int eventId)
        {
            // Projecting inside the query reads only the mapped columns; Type is narrowed to a
            // byte.
            EventDetailsViewModel eventDetails = _context
                .Events
                .Where(p => p.EventId == eventId)
                .Select(p => new EventDetailsViewModel()
                {
                    ContactEmail = p.ContactEmail,
                    ContactName = p.ContactName,
                    ContactOther = p.ContactOther,
                    ContactPhone = p.ContactPhone,
                    Description = p.Description,
                    End = p.End,
                    EventId = p.EventId,
                    Name = p.Name,
                    Start = p.Start,
                    Type = (byte)p.Type,
                    Venue = p.Venue,
                    Webpage = p.Webpage
                })
                .FirstOrDefault();

            // Existence is checked before access, so an unknown id yields 404 rather than 403.
            if (eventDetails == null)
            {
                return NotFound("No event with specified id.");
            }
            else if (!UserHasAccessToEvent(eventDetails.EventId))
            {
                return new ObjectResult("User has no access to the selected event.") { StatusCode = 403 };
            }

            return new ObjectResult(eventDetails);
        }

        [Route("List")]
        [HttpGet]
        public IActionResult List([FromQuery]int count = 10, [FromQuery]int page = 1, [FromQuery]string searchString = null)
        {
            // Page numbers start at 1; zero or negative count or page is rejected before any query
            // runs.
            if (count < 1 || page < 1)
            {
                return BadRequest("Invalid parameter values.");
            }
            IQueryable<Event> events = _context.Events.Where(p => User.IsInRole("admin") || p.Administrators.Any(x => x.UserId == UserId));
            if (!String.IsNullOrWhiteSpace(searchString))
            {
                // Both sides are lowercased, so "Expo" matches a name containing "EXPO".
                events = events.Where(p => p.Name.ToLower().Contains(searchString.ToLower()));
            }
            // Sorting before Skip keeps pages consistent: count 10, page 3 skips 20 rows and takes
            // up to 10.
            var eventList = events
                .OrderByDescending(p => p.EventId)
                .Skip((page - 1) * count)
                .Take(count)
                .Select(p => new EventListViewModel()
                {
                    EventId = p.EventId,
                    Description = p.Description,
                    End = p.End,
                    Name = p.Name,
                    Start = p.Start
                })
                .ToList();

            return new ObjectResult(eventList);
        }
    }
}
