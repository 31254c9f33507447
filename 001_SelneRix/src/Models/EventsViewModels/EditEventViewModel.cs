/*
 * Extends the event form with the event id, its registration count and its external links for
 * editing.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.EventsViewModels
{
    public class EditEventViewModel : CreateEventViewModel
    {
        public int Id { get; set; }
        public int RegistrationsCount { get; set; }
        public ICollection<ExternalLink> ExternalLinks { get; set; }
    }
}
