/*
 * Summarizes one event for a list: id, name, start, end, and counts of registrations and
 * administrators.
 */
using System;

namespace SelneRix.Models.EventsViewModels
{
    public class ListEventsViewModel
    {
        public int EventId { get; set; }
        public string Name { get; set; }
        public int RegistrationCount { get; set; }
        public int AdministratorCount { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
