/*
 * Serves the pages that list, create, edit and delete the checkpoints of one event, reading and
 * writing them through the injected database context. Every action gates its work on
 * UserHasAccess, which admits admin-role users outright and otherwise looks for an
 * EventAdministrators row pairing the caller's "sub" claim with the event. A missing event sends
 * the user back to the event list with notFound set. Save failures are shown on the form again as
 * model errors.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.CheckpointViewModels;
using Microsoft.AspNetCore.Authorization;

namespace SelneRix.Controllers
{
    /// <summary>
    /// Either listed role admits the caller to the controller; per-event rights are then checked
    /// inside each action.
    /// </summary>
    [Authorize(Roles = "admin,web")]
    [AutoValidateAntiforgeryToken]
    public class CheckpointController : Controller
    {
        private readonly SelneRixDbContext _context;
        public CheckpointController(SelneRixDbContext context)
        {
            _context = context;
        }

        public IActionResult Index(int eventId, bool notFound = false)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }
            // Including Checkpoints lets the view render the event and its checkpoint list from a
            // single query.
            var e = _context.Events
                .Include(p => p.Checkpoints)
                .Where(p => p.EventId == eventId).FirstOrDefault();
            if (e == null)
            {
                return RedirectToEventListNotFound();
            }
            // The flag lets the view show a message when the Edit post found no checkpoint and
            // redirected here.
            ViewBag.NotFound = notFound;
            return View(e);
        }

        private IActionResult RedirectToEventListNotFound()
        {
            return RedirectToAction(nameof(EventsController.Index), "Events", new { notFound = true });
        }


        [HttpPost]
        public IActionResult Delete(int id, int eventId)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }
            // Matching on eventId as well as id limits deletion to checkpoints of the event whose
            // access was just checked. An unmatched id simply falls through to the redirect.
            var c = _context.Checkpoints.Where(p => p.CheckpointId == id && p.EventId == eventId).FirstOrDefault();
            if (c != null)
            {
                // The entity is already tracked from the query, so marking it Deleted makes
                // SaveChanges issue the delete.
                _context.Entry(c).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
                _context.SaveChanges();
            }
            return RedirectToAction("Index", new { eventId = eventId });
        }

        [HttpGet]
        public IActionResult Create(int eventId)
        {
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }
            var e = _context.Events.Where(p => p.EventId == eventId).FirstOrDefault();
            if (e == null)
            {
                return RedirectToEventListNotFound();
            }
            var cc = new CreateCheckpointViewModel
            {
                EventId = e.EventId,
                EventName = e.Name
            };
            return View(cc);
        }

        [HttpPost]
        public IActionResult Create(int eventId, CreateCheckpointViewModel model)
        {
            // Access is checked against the posted model's EventId, not the eventId parameter,
            // because the model value is what gets stored.
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }
            if (ModelState.IsValid)
            {
                var c = new Checkpoint
                {
                    Description = model.Description,
                    EventId = model.EventId,
                    Latitude = model.Latitude,
                    Longitude = model.Longitude,
                    Name = model.Name
                };

                try
                {
                    _context.Checkpoints.Add(c);
                    _context.SaveChanges();
                    return RedirectToAction("Index", new { eventId = model.EventId });
                }
                catch (Exception ex)
                {
                    // The exception text goes back to the user as a form-level error, and the
                    // entered values are kept.
                    ModelState.AddModelError(string.Empty, ex.Message);
                    return View(model);
                }
            }
            else
            {
                return View(model);
            }
        }


        [HttpGet]
        public IActionResult Edit(int checkpointId)
        {
            // Event is included because its Name fills the view model. Access can only be checked
            // after this load, since the event id comes from the checkpoint.
            var c = _context.Checkpoints.Include(p => p.Event)
                .Where(p => p.CheckpointId == checkpointId).FirstOrDefault();
            if (c == null)
            {
                return NotFound();
            }
            if (!UserHasAccess(c.EventId))
            {
                return Forbid();
            }

            var ecvm = new EditCheckpointViewModel
            {
                CheckpointId = c.CheckpointId,
                Description = c.Description,
                EventId = c.EventId,
                EventName = c.Event.Name,
                Name = c.Name,
                Latitude = c.Latitude,
                Longitude = c.Longitude
            };
            return View(ecvm);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Edit(int checkpointId, EditCheckpointViewModel model)
        {
            // This checks the event the checkpoint is being saved under.
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }
            if (ModelState.IsValid)
            {
                var c = _context.Checkpoints
                    .Where(p => p.CheckpointId == model.CheckpointId).FirstOrDefault();
                if (c == null)
                {
                    return RedirectToAction("Index", new { eventId = model.EventId, notFound = true });
                }
                // Moving a checkpoint needs rights on both events. For example, a checkpoint in
                // event 3 posted with EventId 5 passes only if the user may manage 5 (checked
                // above) and 3 (checked here).
                if (c.EventId != model.EventId && !UserHasAccess(c.EventId))
                {
                    return Forbid();
                }
                // The queried entity is tracked, so assigning its properties is enough for
                // SaveChanges to write an update.
                c.Description = model.Description;
                c.EventId = model.EventId;
                c.Latitude = model.Latitude;
                c.Longitude = model.Longitude;
                c.Name = model.Name;
                try
                {
                    _context.SaveChanges();
                    return RedirectToAction("Index", new { eventId = model.EventId });
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError(string.Empty, ex.Message);
                    return View(model);
                }
            }
            else
            {
                return View(model);
            }
        }

        private bool UserHasAccess(int eventId)
        {
            // Admins skip the per-event lookup and may manage any event.
            if (User.IsInRole("admin")) return true;
            return _context.EventAdministrators.Any(p => p.UserId == UserId && p.EventId == eventId);
        }

        /// <summary>
        /// This takes the first "sub" claim and is null when the claim is absent.
        /// </summary>
        private string UserId => User.Claims.Where(p => p.Type == "sub").FirstOrDefault()?.Value;
    }
}
