/*
 * Extends the event list item with a type code, venue, webpage and contact fields, so a details
 * response also carries every field that the list shows.
 */
namespace SelneRix.Models.API.v1._0.EventViewModels
{
    public class EventDetailsViewModel : EventListViewModel
    {
        public byte Type { get; set; }
        public string Venue { get; set; }
        public string Webpage { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public string ContactOther { get; set; }
    }
}
