/*
 * Holds form input for adding a service to a registration: the chosen option, a count of at least
 * 1, and a switch to bypass the capacity check.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SelneRix.Tools.Validators;

namespace SelneRix.Models.RegistrationViewModels
{
    public class AddServiceToRegistrationViewModel
    {
        public int EventId { get; set; }
        public int RegistrationId { get; set; }

        public int ServiceId { get; set; }
        /// <summary>
        /// Internal setter: code outside this assembly can read the name but cannot assign it.
        /// </summary>
        public string ServiceName { get; internal set; }
        public bool Countable { get; set; }

        [Display(Name = "Ignorovat kapacitu služby")]
        public bool SkipCapacityCheck { get; set; }

        [Display(Name = "Volba")]
        public int SelectedOptionId { get; set; }

        [Display(Name = "Počet")]
        [MinValue(1, ErrorMessage = "Počet musí být větší nebo roven 1")]
        public int Count { get; set; }

        public IEnumerable<SelectListItem> AvailableOptions { get; set; }
    }
}
