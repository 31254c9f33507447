/*
 * Pairs a service option with an integer total, Sum.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.ServiceViewModels
{
    public class ServiceOptionCntViewModel
    {

        public ServiceOption Option { get; set; }

        public int Sum { get; set; }
    }
}
