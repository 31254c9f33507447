/*
 * Summarizes one route for a list, including how many checkpoints it has.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.RouteViewModels
{
    public class ListRouteViewModel
    {
        public int RouteId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public double? Length { get; set; }
        public int CheckpointCount { get; set; }
    }
}
