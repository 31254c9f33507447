/*
 * Extends the registration form with the check-in date, the registration's chosen services, and
 * dropdown choices of routes and services to add.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.RegistrationViewModels
{
    public class EditRegistrationViewModel : RegistrationViewModelBase
    {
        /// <summary>
        /// Nullable, so a registration can carry no check-in date.
        /// </summary>
        public DateTime? CheckInDate { get; set; }

        public ICollection<ServiceListItem> Services { get; set; }

        public ICollection<SelectListItem> AvailableRoutes { get; set; }
        public ICollection<SelectListItem> AvailableServices { get; set; }


        /// <summary>
        /// One row per chosen service: the option picked, the count, and whether the service is
        /// mandatory.
        /// </summary>
        public class ServiceListItem
        {
            public int ServiceId { get; set; }
            public string ServiceName { get; set; }
            public string SelectedOptionName { get; set; }
            public int Count { get; set; }
            public bool Required { get; set; }
        }
    }
}
