/*
 * Holds form input for a new service of an event; Name is required, and two flags mark the service
 * as mandatory and as taking a quantity.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.ServiceViewModels
{
    public class CreateServiceViewModel
    {
        public int EventId { get; set; }

        public string EventName { get; set; }

        [Required(ErrorMessage = "Zadejte název služby")]
        [Display(Name = "Název")]
        public string Name { get; set; }
        [Display(Name = "Popis")]
        public string Description { get; set; }
        [Display(Name = "Služba je povinná")]
        public bool Required { get; set; }
        [Display(Name = "Volba množství")]
        public bool Countable { get; set; }
    }
}
