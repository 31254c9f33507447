using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    /// <summary>
    /// Route represents a single route of the ongoing event.
    /// </summary>
    /// <remarks>
    /// A single route is a continuum of numbered checkpoint locations (without any given timing).
    /// </remarks>
    public class Route
    {
        [Key]
        public int RouteId { get; set; }
        [Required]
        public string Name { get; set; }
        public double? Length { get; set; }
        public string Description { get; set; }

        [Required]
        public int EventId { get; set; }
        public Event Event { get; set; }

        /// <summary>
        /// A HashSet keeps no order; the route sequence lives in RouteCheckpoint.Order, so sort by
        /// it when reading.
        /// </summary>
        public ICollection<RouteCheckpoint> RouteCheckpoints { get; set; } = new HashSet<RouteCheckpoint>();
    }
}
