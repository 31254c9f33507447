/*
 * Entity for one registration. It belongs to an event, may point to a route, and owns its chosen
 * services and checkpoint passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models
{
    /// <summary>
    /// A participant's registration to an event, numbered within the event.
    /// </summary>
    public class Registration
    {
        public int EventId { get; set; }
        public Event Event { get; set; }

        public int RegistrationId { get; set; }

        /// <summary>
        /// Name and Surname are the only fields marked Required, so the other contact fields may be
        /// null.
        /// </summary>
        [Required]
        public string Name { get; set; }
        [Required]
        public string Surname { get; set; }
        public string IdentificationNumber { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public DateTime? BirthDate { get; set; }

        public DateTime RegistrationDate { get; set; }
        public DateTime? CheckInDate { get; set; }
        public decimal AmountPaid { get; set; }

        public int? RouteId { get; set; }
        public Route Route { get; set; }

        /// <summary>
        /// Both collections start as empty HashSets, so items can be added to a new registration
        /// without a null check. A HashSet also ignores an item equal to one it already holds.
        /// </summary>
        public ICollection<SelectedService> SelectedServices { get; set; } = new HashSet<SelectedService>();
        public ICollection<CheckpointPass> CheckpointPasses { get; set; } = new HashSet<CheckpointPass>();
    }
}
