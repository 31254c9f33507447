/*
 * Holds the registrant fields shared by registration forms such as EditRegistrationViewModel and
 * the API RegistrationForm. These are the ids, the event name, personal and contact data, and the
 * chosen route.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.RegistrationViewModels
{
    public class RegistrationViewModelBase
    {
        [Display(Name = "ID Události")]
        public int EventId { get; set; }

        [Display(Name = "ID Registrace")]
        public int RegistrationId { get; set; }

        [Display(Name = "Název události")]
        public string EventName { get; set; }

        /// <summary>
        /// Name, Surname and RegistrationDate are the only required fields here; the rest may be
        /// left empty.
        /// </summary>
        [Required(ErrorMessage = "Pole jméno je povinné")]
        [Display(Name = "Jméno")]
        public string Name { get; set; }


        [Required(ErrorMessage = "Pole příjmení je povinné")]
        [Display(Name = "Příjmení")]
        public string Surname { get; set; }


        [Required(ErrorMessage = "Datum registrace je povinné")]
        [Display(Name = "Datum registrace")]
        public DateTime RegistrationDate { get; set; }

        [Display(Name = "Identifikační číslo")]
        public string IdentificationNumber { get; set; }

        /// <summary>
        /// Email and Phone are checked only for format, so these attributes do not reject an empty
        /// value.
        /// </summary>
        [EmailAddress(ErrorMessage = "Neplatný formát emailové adresy")]
        [Display(Name = "E-mail")]
        public string Email { get; set; }

        [Phone(ErrorMessage = "Neplatný formát telefonního čísla")]
        [Display(Name = "Telefon")]
        public string Phone { get; set; }

        [Display(Name = "Adresa")]
        public string Address { get; set; }

        [Display(Name = "Datum narození")]
        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// Nullable, so a registration can exist without a chosen route.
        /// </summary>
        [Display(Name = "Zvolená trasa")]
        public int? SelectedRouteId { get; set; }
    }
}
