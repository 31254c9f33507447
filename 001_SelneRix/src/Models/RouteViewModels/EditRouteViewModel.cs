/*
 * Extends the route form with the route id, dropdown choices of checkpoints, and the route's
 * current checkpoints with their names.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;

namespace SelneRix.Models.RouteViewModels
{
    public class EditRouteViewModel : CreateRouteViewModel
    {
        public int RouteId { get; set; }

        public IEnumerable<SelectListItem> AvailableCheckpoints { get; set; }

        public IEnumerable<RouteCheckpointName> Checkpoints { get; set; }
    }
}
