/*
 * Records that a registration passed a checkpoint at a required time. It links the registration,
 * event and checkpoint through id and navigation pairs, and declares no [Key] of its own.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class CheckpointPass
    {
        public int RegistrationId { get; set; }
        public Registration Registration { get; set; }

        public int EventId { get; set; }
        public Event Event { get; set; }

        public int CheckpointId { get; set; }
        public Checkpoint Checkpoint { get; set; }

        [Required]
        public DateTime Time { get; set; }
    }
}
