/*
 * Stores a named checkpoint that belongs to one event, with an optional map position; EventId is
 * the foreign key and Event is the navigation to the owning event.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class Checkpoint
    {
        [Key]
        public int CheckpointId { get; set; }
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        [Required]
        public int EventId { get; set; }
        public Event Event { get; set; }
    }
}
