/*
 * Plain data shapes for the check-in API: compact route and service-option lists, a selected
 * option with its count, and a per-registration summary that nests its services and checkpoints.
 * They hold no logic, so any totals or lookups are filled in by the code that builds them.
 */
using System;
using System.Collections.Generic;

namespace SelneRix.Models.API.v1._0.CheckinViewModels
{
    public class RouteCompactViewModel
    {
        public int RouteId { get; set; }
        public string Name { get; set; }
        public double? Length { get; set; }
    }

    public class SelectedServiceCompactViewModel
    {
        /// <summary>
        /// Count is paired with the option id; nothing here bounds it.
        /// </summary>
        public int ServiceOptionId { get; set; }
        public int Count { get; set; }
    }

    public class ServiceOptionCompactViewModel
    {
        public int ServiceOptionId { get; set; }
        public string ServiceName { get; set; }
        public string OptionName { get; set; }
        public decimal? Price { get; set; }
    }

    public class SummaryCheckpointViewModel
    {
        public int Order { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a checkpoint can be listed without a time.
        /// </summary>
        public DateTime? Time { get; set; }
    }

    public class SummaryServiceViewModel
    {
        public string ServiceName { get; set; }
        public string OptionName { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Unlike ServiceOptionCompactViewModel.Price this is not nullable, so a summary line
        /// always carries a price, zero if never assigned.
        /// </summary>
        public decimal Price { get; set; }
    }

    public class SummaryViewModel
    {
        public int EventId { get; set; }
        public int RegistrationId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public DateTime RegistrationDate { get; set; }
        public int? RouteId { get; set; }
        public string Route { get; set; }
        public string IdentificationNumber { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public DateTime? BirthDate { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// TotalPrice, AmountPaid and AmountToPay are three independent fields; nothing here keeps
        /// them consistent.
        /// </summary>
        public decimal AmountToPay { get; set; }
        public DateTime? CheckInDate { get; set; }

        public IEnumerable<SummaryServiceViewModel> Services { get; set; }
        public IEnumerable<SummaryCheckpointViewModel> Checkpoints { get; set; }
    }
}
