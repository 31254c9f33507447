/*
 * Carries the event id and registration id used to look up one registration; the labels call them
 * the constant and variable symbol.
 */
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.RegistrationViewModels
{
    public class FindRegistrationViewModel
    {
        [Required(ErrorMessage = "Nebylo zadáno id akce (KS).")]
        [Display(Name = "Id akce (konstantní symbol)")]
        public int EventId { get; set; }
        [Required(ErrorMessage = "Nebylo zadáno id registrace (VS)")]
        [Display(Name = "Id přihlášky (variabilní symbol)")]
        public int RegistrationId { get; set; }
    }
}
