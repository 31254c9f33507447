/*
 * Holds form input for a new checkpoint. EventId and EventName tie it to its event, Name is
 * required, and the coordinates are optional but range-checked.
 */
using System.ComponentModel.DataAnnotations;
using SelneRix.Tools.Validators;

namespace SelneRix.Models.CheckpointViewModels
{
    /// <summary>
    /// Represents a checkpoint that has just been added to the event.
    /// </summary>
    public class CreateCheckpointViewModel
    {
        public int EventId { get; set; }
        public string EventName { get; set; }
        [Required(ErrorMessage = "Zadejte název")]
        [Display(Name = "Název")]
        public string Name { get; set; }
        [Display(Name = "Popis")]
        public string Description { get; set; }
        /// <summary>
        /// Latitude must lie within -90 to 90, the valid range of latitude in degrees; 91.5
        /// triggers the maximum message.
        /// </summary>
        [Display(Name = "Zeměpisná šířka")]
        [MinValue(-90.0, ErrorMessage = "Minimální hodnota zeměpisné šířky je -90")]
        [MaxValue(90.0, ErrorMessage = "Maximální hodnota zeměpisné šířky je 90")]
        public double? Latitude { get; set; }
        /// <summary>
        /// Longitude uses the wider range of -180 to 180.
        /// </summary>
        [Display(Name = "Zeměpisná délka")]
        [MinValue(-180.0, ErrorMessage = "Minimální hodnota zeměpisné délky je -180")]
        [MaxValue(180.0, ErrorMessage = "Maximální hodnota zeměpisné délky je 180")]
        public double? Longitude { get; set; }
    }
}
