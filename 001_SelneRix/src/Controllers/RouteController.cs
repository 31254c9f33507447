/*
 * Manages an event's routes and the ordered checkpoints on each route through the Entity Framework
 * context. Most actions load the route or event, check per-event rights with UserHasAccess, change
 * tracked entities, call SaveChanges and redirect to Edit. The three checkpoint actions treat each
 * route's RouteCheckpoint rows as slots with consecutive Order values. AddCheckpoint appends a
 * slot, while MoveCheckpoint and DeleteCheckpoint move CheckpointIds between existing slots.
 * UserHasAccess relies on the UserId property, which reads the "sub" claim.
 */
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using SelneRix.Data;
using SelneRix.Models;
using SelneRix.Models.RouteViewModels;
using Microsoft.AspNetCore.Authorization;
using System;

namespace SelneRix.Controllers
{
    /// <summary>
    /// Only users in the admin or web role reach these actions, and antiforgery tokens are checked
    /// on posted requests; rights for a given event are checked per action with UserHasAccess.
    /// </summary>
    [Authorize(Roles = "admin,web")]
    [AutoValidateAntiforgeryToken]
    public class RouteController : Controller
    {
        private readonly SelneRixDbContext _context;

        public RouteController(SelneRixDbContext context)
        {
            _context = context;
        }

        // GET: /<controller>/
        public IActionResult Index(int eventId, bool notFound = false)
        {
            // Rights are checked before the event is loaded. For a missing eventId a non-admin
            // gets Forbid, because no administrator row matches, while an admin gets NotFound.
            if (!UserHasAccess(eventId))
            {
                return Forbid();
            }

            var ev = _context.Events.Where(p => p.EventId == eventId).Include(p => p.Routes).FirstOrDefault();

            if (ev == null)
                return NotFound();

            ViewBag.NotFound = notFound;
            ViewBag.EventName = ev.Name;
            ViewBag.EventId = ev.EventId;

            var routes = _context.Routes.Where(p => p.EventId == ev.EventId);

            // The count is projected so the database counts RouteCheckpoints per route. ToList
            // runs the query, and the second Select builds view models in memory; a route with
            // three checkpoint rows shows CheckpointCount 3.
            var query = routes.Select(p => new { item = p, count = p.RouteCheckpoints.Count }).ToList().Select(p => new ListRouteViewModel()
            {
                Description = p.item.Description,
                Length = p.item.Length,
                Name = p.item.Name,
                RouteId = p.item.RouteId,
                CheckpointCount = p.count
            });

            return View(query);
        }

        [HttpGet]
        public IActionResult Create(int eventId)
        {
            // If the event does not exist, name is null and the form is still shown.
            var name = _context.Events.Where(p => p.EventId == eventId).Select(p => p.Name).FirstOrDefault();
            CreateRouteViewModel model = new CreateRouteViewModel()
            {
                EventId = eventId,
                EventName = name
            };

            return View(model);
        }

        [HttpPost]
        public IActionResult Create(CreateRouteViewModel model)
        {
            // Rights are checked against the EventId posted with the form, before validation.
            if (!UserHasAccess(model.EventId))
            {
                return Forbid();
            }

            if(ModelState.IsValid)
            {
                Route route = new Route()
                {
                    Description = model.Description,
                    EventId = model.EventId,
                    Length = model.Length,
                    Name = model.Name
                };

                try
                {
                    _context.Routes.Add(route);

                    // Once SaveChanges succeeds, route.RouteId holds the key assigned by the
                    // database, which the redirect to Edit uses.
                    _context.SaveChanges();

                    return RedirectToAction("Edit", new { routeId = route.RouteId });
                }
                catch (Exception e)
                {
                    // The exception message becomes a model-level error and the form is shown
                    // again with the posted values.
                    ModelState.AddModelError(string.Empty, e.Message);
                    return View(model);
                }
            }
            return View(model);
        }

        [HttpGet]
        public IActionResult Edit(int routeId, bool saved = false)
        {
            // The query is not run here. It is reused for the existence and rights check, the
            // projection below and GetCheckpointsFromQuery.
            var query = _context.Routes.Where(p => p.RouteId == routeId);

            var route = query.FirstOrDefault();

            if (route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
                return Forbid();

            var data = query.Select(p =>  new EditRouteViewModel()
            {
                RouteId = p.RouteId,
                Description = p.Description,
                EventId = p.EventId,
                Length = p.Length,
                Name = p.Name,
                EventName = p.Event.Name,

            }).FirstOrDefault();

            data.Checkpoints = GetCheckpointsFromQuery(query);

            // Offers the event's checkpoints that are not yet on this route. For example, if the
            // event has checkpoints 1, 2 and 3 and the route holds 2, the list offers 1 and 3.
            data.AvailableCheckpoints = _context.Checkpoints.Where(p => 
                p.EventId == data.EventId &&
                !data.Checkpoints.Select(x => x.CheckpointId).Contains(p.CheckpointId)
            ).Select(p => new SelectListItem()
            {
                Value = p.CheckpointId.ToString(),
                Text = p.Name
            }).ToList();

            ViewBag.Saved = saved;

            return View(data);
        }

        /// <summary>
        /// Projects the RouteCheckpoints of the first route in the query, adding each checkpoint's
        /// name. No OrderBy is applied, so rows come in the order the database returns them.
        /// </summary>
        IEnumerable<RouteCheckpointName> GetCheckpointsFromQuery(IQueryable<Route> query)
        {
            return query.Select(p =>
            p.RouteCheckpoints.Select(
                x => new RouteCheckpointName()
                {
                Checkpoint = x.Checkpoint,
                CheckpointId = x.CheckpointId,
                Order = x.Order,
                Route = x.Route,
                RouteId = x.RouteId,
                Name = x.Checkpoint.Name
                }
            ).ToList()
            ).FirstOrDefault();
        }

        [HttpPost]
        public IActionResult Edit(int routeId, EditRouteViewModel model)
        {
            var query = _context.Routes.Where(p => p.RouteId == model.RouteId);

            // Loaded as a tracked entity, so the property changes below are written by
            // SaveChanges.
            var route = _context.Routes.Where(p => p.RouteId == model.RouteId).FirstOrDefault();

            if(route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
            {
                return Forbid();
            }

            // EventId is taken from the stored route, not the posted form, so the checkpoint lists
            // below use the route's real event.
            model.EventId = route.EventId;
            
            if (ModelState.IsValid)
            {
                route.Description = model.Description;
                route.Length = model.Length;
                route.Name = model.Name;

                try
                {
                    _context.SaveChanges();
                    // The redirect carries saved=true so the Edit page can show a confirmation.
                    return RedirectToAction("Edit", new { routeId = model.RouteId, saved = true });
                }
                catch (Exception e)
                {
                    ModelState.AddModelError(string.Empty, e.Message);
                }
            }

            // Reached when validation or the save fails. The checkpoint lists are rebuilt from the
            // database so the form can be shown again.
            model.Checkpoints = GetCheckpointsFromQuery(query);

            model.AvailableCheckpoints = _context.Checkpoints.Where(p => 
                p.EventId == model.EventId &&
                model.Checkpoints.Select(x => x.CheckpointId).Contains(p.CheckpointId) == false
            ).Select(p => new SelectListItem()
            {
                Value = p.CheckpointId.ToString(),
                Text = p.Name
            }).ToList();
            

            return View(model);
        }

        [HttpGet]
        public IActionResult Details(int routeId)
        {

            var route = _context.Routes.Where(p => p.RouteId == routeId)
                .Include(p => p.RouteCheckpoints)
                .Include(p => p.Event)
                .FirstOrDefault();

            if (route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
                return Forbid();

            var model = new EditRouteViewModel()
            {
                RouteId = route.RouteId,
                Description = route.Description,
                EventId = route.EventId,
                Length = route.Length,
                Name = route.Name,
                EventName = route.Event.Name                
            };


            return View(model);
        }

        [HttpPost]
        public IActionResult Delete(int routeId)
        {
            var route = _context.Routes.Where(p => p.RouteId == routeId).FirstOrDefault();

            if(route == null)
            {
                return NotFound();
            }

            if (!UserHasAccess(route.EventId))
            {
                return Forbid();
            }

            _context.Entry(route).State = EntityState.Deleted;

            _context.SaveChanges();

            // route.EventId can still be read after the delete, because the entity object stays in
            // memory.
            return RedirectToAction("Index", new { eventId = route.EventId });
        }

        [HttpPost]
        public IActionResult AddCheckpoint(int checkpointId, int routeId)
        {

            var route = _context.Routes.Where(p => p.RouteId == routeId).Include(p => p.RouteCheckpoints).FirstOrDefault();

            if (route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
            {
                return Forbid();
            }

            // The checkpoint must exist and belong to the route's event, otherwise the result is
            // NotFound.
            if (!_context.Checkpoints.Any(p => p.CheckpointId == checkpointId && p.EventId == route.EventId))
                return NotFound();

            // Any exception from the save is discarded, and the user is redirected to Edit either
            // way.
            try
            {

                route.RouteCheckpoints.Add(new RouteCheckpoint()
                {
                    CheckpointId = checkpointId,
                    Order = (route.RouteCheckpoints.Max(p => (int?)p.Order) + 1) ?? 1,
                    RouteId = route.RouteId
                });

                _context.SaveChanges();
            }
            catch(Exception)
            {
            }

            return RedirectToAction("Edit", new { routeId = route.RouteId });
        }

        [HttpPost]
        public IActionResult MoveCheckpoint(int order, int routeId, bool up = false)
        {

            var route = _context.Routes.Where(p => p.RouteId == routeId).Include(p => p.RouteCheckpoints).FirstOrDefault();

            if (route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
            {
                return Forbid();
            }

            RouteCheckpoint first = null;
            RouteCheckpoint second = null;

            // The two slots swapped are always neighbours. With order 3, up picks orders 2 and 3,
            // and down picks 3 and 4.
            if (up)
            {
                first = route.RouteCheckpoints.Where(p => p.Order == order - 1).FirstOrDefault();
                second = route.RouteCheckpoints.Where(p => p.Order == order).FirstOrDefault();
            }
            else
            {

                first = route.RouteCheckpoints.Where(p => p.Order == order).FirstOrDefault();
                second = route.RouteCheckpoints.Where(p => p.Order == order + 1).FirstOrDefault();
            }

            // If either neighbour is missing, for example moving order 1 up, nothing changes and
            // SaveChanges has nothing to write.
            if(first != null & second != null)
            {   
                // CheckpointIds are swapped, not Order values, so each slot keeps its Order
                // number.
                var orderchkp = second.CheckpointId;
                second.CheckpointId = first.CheckpointId;
                first.CheckpointId = orderchkp;
            }

            _context.SaveChanges();

            return RedirectToAction("Edit", new { routeId = routeId });
        }

        [HttpPost]
        public IActionResult DeleteCheckpoint(int routeId, int order)
        {
            var route = _context.Routes.Where(p => p.RouteId == routeId).Include(p => p.RouteCheckpoints).FirstOrDefault();

            if (route == null)
                return NotFound();

            if (!UserHasAccess(route.EventId))
            {
                return Forbid();
            }

            RouteCheckpoint temp = null;

            // Each slot from order onward takes the checkpoint of the next slot, then the last
            // slot is deleted. With A, B, C, D at orders 1 to 4, deleting order 2 leaves A, C, D
            // at orders 1 to 3. An order past the end matches no slot, so nothing is deleted.
            foreach (var chkp in route.RouteCheckpoints.Where(p => p.Order >= order).OrderBy(p => p.Order))
            {
                if(temp != null)
                {
                    temp.CheckpointId = chkp.CheckpointId;
                }
                temp = chkp;
            }

            if(temp != null)
            {
                _context.Entry(temp).State = EntityState.Deleted;
            }

            _context.SaveChanges();

            return RedirectToAction("Edit", new { routeId = route.RouteId });
        }

        /// <summary>
        /// Admins may work on every event. Other users need an EventAdministrators row pairing
        /// their user id with the event.
        /// </summary>
        private bool UserHasAccess(int eventId)
        {
            if (User.IsInRole("admin"))
                return true;

            return _context.EventAdministrators.Any(p => p.UserId == UserId && p.EventId == eventId);
        }

        /// <summary>
        /// Taken from the "sub" claim, and null when the user has no such claim.
        /// </summary>
        private string UserId => User.Claims.Where(p => p.Type == "sub").FirstOrDefault()?.Value;
    }
}
