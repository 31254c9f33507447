/*
 * Stores an event of the data layer: its name, its required start, end and type, and its contact
 * details. It also holds collections of the checkpoints, routes, services, administrators,
 * external links and registrations that belong to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models
{
    /// <summary>
    /// Represents an event object from data layer.
    /// </summary>
    public class Event
    {
        /// <summary>
        /// Parameterless constructor with no body; the collections get their values from the
        /// initializers below.
        /// </summary>
        public Event()
        {
        }

        [Key]
        public int EventId { get; set; }
        [Required]
        public string Name { get; set; }
        [Required]
        public DateTime Start { get; set; }
        [Required]
        public DateTime End { get; set; }
        [Required]
        public EventType Type { get; set; } //enum
        public string Description { get; set; }
        public string Venue { get; set; }
        public string Webpage { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public string ContactOther { get; set; }

        //Navigation Properties
        public ICollection<Checkpoint> Checkpoints { get; set; } = new HashSet<Checkpoint>();
        /// <summary>
        /// These collections, like Checkpoints above, start as empty HashSets, so a new Event can
        /// take items without a null check.
        /// </summary>
        public ICollection<Route> Routes { get; set; } = new HashSet<Route>();
        public ICollection<Service> Services { get; set; } = new HashSet<Service>();
        public ICollection<EventAdministrator> Administrators { get; set; } = new HashSet<EventAdministrator>();
        public ICollection<ExternalLink> ExternalLinks { get; set; } = new HashSet<ExternalLink>();
        public ICollection<Registration> Registrations { get; set; } = new HashSet<Registration>();

        //EventTypes
        public enum EventType : byte
        {
            /// <summary>
            /// Walk is 0, Organisational takes 1 implicitly, and Other is fixed at 2; the enum is
            /// stored as a byte.
            /// </summary>
            Walk = 0,
            Organisational,
            Other = 2
        }
    }
}
