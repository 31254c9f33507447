/*
 * Holds form input for creating an event. Name, Start and End are required, the contact email and
 * phone are format-checked, and administrators are given as a collection of strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.EventsViewModels
{
    public class CreateEventViewModel
    {
        [Required(ErrorMessage = "Zadejte jméno události")]
        [Display(Name = "Název")]
        public string Name { get; set; }

        /// <summary>
        /// Type is a plain string here while Event.Type is a byte enum, so it has to be converted
        /// before it is stored.
        /// </summary>
        [Display(Name = "Typ")]
        public string Type { get; set; }

        [EmailAddress(ErrorMessage = "Neplatný formát emailové adresy")]
        [Display(Name = "E-mail")]
        public string ContactEmail { get; set; }

        [Display(Name = "Jméno")]
        public string ContactName { get; set; }

        [Phone(ErrorMessage = "Neplatný formát telefonního čísla")]
        [Display(Name = "Telefon")]
        public string ContactPhone { get; set; }

        [Display(Name = "Doplňující informace")]
        public string ContactOther { get; set; }

        [Display(Name = "Popis")]
        public string Description { get; set; }

        [Display(Name = "Místo konání")]
        public string Venue { get; set; }

        [Display(Name = "Webová stránka")]
        public string WebPage { get; set; }

        [Display(Name = "Konec")]
        [Required(ErrorMessage = "Zadejte konec akce")]
        public DateTime End { get; set; }

        [Display(Name = "Začátek")]
        [Required(ErrorMessage = "Zadejte konec akce")]
        public DateTime Start { get; set; }

        /// <summary>
        /// Administrators are plain strings; EventAdministrator stores one string UserId per link.
        /// </summary>
        [Display(Name = "Správci akce")]
        public ICollection<string> Administrators { get; set; }
    }
}
