using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    /// <summary>
    /// Represents one checkpoint on a route.
    /// </summary>
    /// <remarks>
    /// A checkpoint may be pretty much anything, from a gas station to a promenade.
    /// </remarks>
    public class RouteCheckpoint
    {
        public int RouteId { get; set; }
        public Route Route { get; set; }

        /// <summary>
        /// Position of the checkpoint within its route; the set holding these entries is unordered,
        /// so this is the only ordering.
        /// </summary>
        public int Order { get; set; }

        [Required]
        public int CheckpointId { get; set; }
        public Checkpoint Checkpoint { get; set; }
    }
}
