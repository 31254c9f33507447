/*
 * One service a registrant can pick. It carries the required and countable flags, the options on
 * offer, and the choice made as an option id plus a count.
 */
using System.Collections.Generic;

namespace SelneRix.Models.API.v1._0.RegistrationViewModels
{
    public class ServiceSelector
    {
        public int ServiceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Countable { get; set; }
        /// <summary>
        /// Nullable, so a selection may hold no option at all.
        /// </summary>
        public int? SelectedOptionId { get; set; }
        public int SelectedCount { get; set; }
        public IEnumerable<ServiceOptionSelector> AvailableOptions { get; set; }
    }
}
