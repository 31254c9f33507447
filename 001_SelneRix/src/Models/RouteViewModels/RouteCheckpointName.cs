/*
 * Adds the checkpoint's name to a route checkpoint entry for display.
 */
namespace SelneRix.Models.RouteViewModels
{
    public class RouteCheckpointName : RouteCheckpoint
    {
        public string Name { get; set; }
    }
}
