/*
 * Describes one selectable service option; Price and RemainingCapacity are nullable, so either may
 * be absent.
 */
namespace SelneRix.Models.API.v1._0.RegistrationViewModels
{
    public class ServiceOptionSelector
    {
        public int OptionId { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public int? RemainingCapacity { get; set; }
    }
}
