/*
 * Carries a checkpoint pass report: the checkpoint, the time, and an identification string that is
 * read according to IdType.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models.API.v1._0.CheckpointViewModels
{
    public class CheckpointPassViewModel
    {
        public enum IdentificationType : byte
        {
            RegistrationId,
            IdentificationNumber
        }

        [Required]
        public int CheckpointId { get; set; }

        [Required]
        public DateTime Time { get; set; }

        /// <summary>
        /// Rejects IdType values outside the enum, so a submitted 2 fails validation with this
        /// message.
        /// </summary>
        [EnumDataType(typeof(IdentificationType), ErrorMessage = "Invalid IdType.")]
        public IdentificationType IdType { get; set; }
        [Required]
        public string Identification { get; set; }
    }
}
