/*
 * Describes one checkpoint for API listings; latitude and longitude are nullable, so the position
 * may be absent.
 */
namespace SelneRix.Models.API.v1._0.CheckpointViewModels
{
    public class CheckpointListViewModel
    {
        public int CheckpointId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }
}
