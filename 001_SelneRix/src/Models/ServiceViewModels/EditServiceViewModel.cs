/*
 * Extends the service form with its id and its options, each paired with a sum.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.ServiceViewModels
{
    public class EditServiceViewModel : CreateServiceViewModel
    {
        public int ServiceId { get; set; }

        public IEnumerable<ServiceOptionCntViewModel> Options { get; set; }
    }
}
