/*
 * Carries the time of a check-in and the amount of money paid at that point.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.API.v1._0.CheckinViewModels
{
    public class CheckInViewModel
    {

        public DateTime Time { get; set; }
        public decimal MoneyPaid { get; set; }
    }
}
