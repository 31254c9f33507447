/*
 * Records a registration's choice of one service option within an event, with the quantity in
 * Count; each id is paired with a navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class SelectedService
    {
        public int EventId { get; set; }
        public Event Event { get; set; }

        public int RegistrationId { get; set; }
        public Registration Registration { get; set; }

        public int ServiceId { get; set; }
        public Service Service { get; set; }

        public int ServiceOptionId { get; set; }
        public ServiceOption ServiceOption { get; set; }

        public int Count { get; set; }
    }
}
