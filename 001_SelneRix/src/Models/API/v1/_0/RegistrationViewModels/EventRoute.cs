/*
 * Describes a route a registrant can pick; Length is nullable, so it may be unknown.
 */
namespace SelneRix.Models.API.v1._0.RegistrationViewModels
{
    public class EventRoute
    {
        public int RouteId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public double? Length { get; set; }
    }
}
