/*
 * Flattened check-in record for one registration. It holds the participant's personal fields,
 * dates, route and payment, and the chosen services as compact service models. BirthDate,
 * CheckInDate and RouteId are nullable, but RegistrationDate and AmountPaid always hold a value.
 */
using System;
using System.Collections.Generic;

namespace SelneRix.Models.API.v1._0.CheckinViewModels
{
    public class RegistrationCompactViewModel
    {
        public int RegistrationId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string IdentificationNumber { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public DateTime? BirthDate { get; set; }
        public DateTime RegistrationDate { get; set; }
        public DateTime? CheckInDate { get; set; }
        public int? RouteId { get; set; }
        public decimal AmountPaid { get; set; }
        public IEnumerable<SelectedServiceCompactViewModel> Services { get; set; }
    }
}
