/*
 * Summary of one event for lists: its id, name, description and start and end times. The details
 * model builds on it.
 */
using System;

namespace SelneRix.Models.API.v1._0.EventViewModels
{
    public class EventListViewModel
    {
        public int EventId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
