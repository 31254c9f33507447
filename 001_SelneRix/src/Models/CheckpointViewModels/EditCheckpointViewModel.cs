using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.CheckpointViewModels
{
    /// <summary>
    /// Represents a checkpoint that already exists and is currently being modified.
    /// </summary>
    /// <remarks>
    /// Also used to model data of the checkpoint when it's not being edited (e. g. after an edit or displaying event details, etc.).
    /// </remarks>
    public class EditCheckpointViewModel : CreateCheckpointViewModel
    {
        /// <summary>
        /// Identifies the existing checkpoint; the inherited fields hold its editable values and
        /// owning EventId.
        /// </summary>
        public int CheckpointId { get; set; }
    }
}
