/*
 * Defines one priced option of a service, with an optional capacity and the selections that use
 * it; the selections collection starts empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class ServiceOption
    {
        [Key]
        public int ServiceOptionId { get; set; }

        [Required]
        public int ServiceId { get; set; }
        public Service Service { get; set; }

        public string Name { get; set; }
        /// <summary>
        /// Price is a decimal, so money amounts avoid binary rounding.
        /// </summary>
        public decimal Price { get; set; }
        public int? Capacity { get; set; } // Optional (null for no capacity limit).

        public ICollection<SelectedService> SelectedServices { get; set; } = new HashSet<SelectedService>();
    }
}
