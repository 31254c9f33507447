using System.Collections.Generic;
using SelneRix.Models.RegistrationViewModels;

namespace SelneRix.Models.API.v1._0.RegistrationViewModels
{
    /// <summary>
    /// Editing form that also carries the routes and services the registration can choose from.
    /// </summary>
    public class RegistrationForm : RegistrationViewModelBase //Not intened to use for creating new registrations, but for editing.
    {
        public bool SkipCapacityCheck { get; set; }
        public IEnumerable<EventRoute> AvailableRoutes { get; set; }
        public IEnumerable<ServiceSelector> Services { get; set; }
    }
}
