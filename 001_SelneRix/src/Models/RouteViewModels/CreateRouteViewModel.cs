/*
 * Holds form input for a new route of an event; only Name is required, while the description and
 * the nullable length are optional.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.RouteViewModels
{
    public class CreateRouteViewModel
    {
        public int EventId { get; set; }

        public string EventName { get; set; }

        [Required(ErrorMessage = "Zadejte název trasy")]
        [Display(Name = "Název")]
        public string Name { get; set; }
        [Display(Name = "Popis")]
        public string Description { get; set; }
        [Display(Name = "Délka")]
        public double? Length { get; set; }
    }
}
