/*
 * Defines a service offered by an event, with flags for required and countable. It also holds its
 * options and the selections registrations made of it; both collections start as empty HashSets.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class Service
    {
        [Key]
        public int ServiceId { get; set; }
        public int EventId { get; set; }
        public Event Event { get; set; }

        [Required]
        public string Name { get; set; }
        public string Description { get; set; }

        [Required]
        public bool Required { get; set; }
        [Required]
        public bool Countable { get; set; }

        public ICollection<ServiceOption> ServiceOptions { get; set; } = new HashSet<ServiceOption>();
        public ICollection<SelectedService> SelectedServices { get; set; } = new HashSet<SelectedService>();
    }
}
